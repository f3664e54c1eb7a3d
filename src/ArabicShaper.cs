using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

// Shapes Arabic letters into their Presentation Forms-B and puts each line in visual order, since
// the game draws every string left to right and knows nothing of joining or direction.
public static class ArabicShaper
{
    // Isolated form of each letter U+0621-U+063A, then U+0641-U+064A. The final form is the
    // isolated one + 1, the initial + 2 and the medial + 3.
    static readonly int[] Isolated =
    {
        0xFE80, 0xFE81, 0xFE83, 0xFE85, 0xFE87, 0xFE89, 0xFE8D, 0xFE8F, 0xFE93, 0xFE95, 0xFE99,
        0xFE9D, 0xFEA1, 0xFEA5, 0xFEA9, 0xFEAB, 0xFEAD, 0xFEAF, 0xFEB1, 0xFEB5, 0xFEB9, 0xFEBD,
        0xFEC1, 0xFEC5, 0xFEC9, 0xFECD,
        0xFED1, 0xFED5, 0xFED9, 0xFEDD, 0xFEE1, 0xFEE5, 0xFEE9, 0xFEED, 0xFEEF, 0xFEF1
    };
    // These join only the letter before them; hamza joins neither side.
    const string RightOnly = "\u0622\u0623\u0624\u0625\u0627\u0629\u062F\u0630\u0631\u0632\u0648\u0649";
    const char Hamza = '\u0621', Lam = '\u0644';
    const string Mirrored = "()[]{}<>«»";

    // A run that keeps its own left-to-right order: Latin words, numbers (3.5, 1,000, 12:30) and
    // printf directives, with the spaces between them.
    const string LtrToken = @"(?:%%|%[-+ #0]*\d*(?:\.\d+)?[diuxXsScfgeEp]|[A-Za-z0-9]+(?:[.,:][A-Za-z0-9]+)*)";
    static readonly Regex LtrRun = new Regex(LtrToken + "(?: *" + LtrToken + ")*");

    static int IsolatedForm(char c)
    {
        if (c >= 0x0621 && c <= 0x063A) return Isolated[c - 0x0621];
        if (c >= 0x0641 && c <= 0x064A) return Isolated[c - 0x0641 + 26];
        return 0;
    }

    static bool JoinsBoth(char c) { return IsolatedForm(c) != 0 && c != Hamza && RightOnly.IndexOf(c) < 0; }

    // Lam followed by one of these alefs becomes a single ligature, isolated or final.
    static int LamAlef(char c)
    {
        return c == '\u0622' ? 0xFEF5 : c == '\u0623' ? 0xFEF7 : c == '\u0625' ? 0xFEF9 : c == '\u0627' ? 0xFEFB : 0;
    }

    static string Shape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            int iso = IsolatedForm(c);
            if (iso == 0) { sb.Append(c); continue; }
            bool before = c != Hamza && i > 0 && JoinsBoth(s[i - 1]);
            if (c == Lam && i + 1 < s.Length && LamAlef(s[i + 1]) != 0)
            {
                sb.Append((char)(LamAlef(s[i + 1]) + (before ? 1 : 0)));
                i++;
                continue;
            }
            bool after = JoinsBoth(c) && i + 1 < s.Length && IsolatedForm(s[i + 1]) != 0 && s[i + 1] != Hamza;
            sb.Append((char)(iso + (before ? (after ? 3 : 1) : (after ? 2 : 0))));
        }
        return sb.ToString();
    }

    // One line in visual order for a right-to-left paragraph: reversed as a whole, with each
    // left-to-right run put back whole and the mirrored pairs swapped outside those runs.
    static string Visual(string line)
    {
        var parts = new List<string>();
        int at = 0;
        foreach (Match m in LtrRun.Matches(line))
        {
            for (; at < m.Index; at++) parts.Add(Mirror(line[at]));
            parts.Add(m.Value);
            at = m.Index + m.Length;
        }
        for (; at < line.Length; at++) parts.Add(Mirror(line[at]));
        parts.Reverse();
        return string.Concat(parts);
    }

    static string Mirror(char c)
    {
        int k = Mirrored.IndexOf(c);
        return (k < 0 ? c : Mirrored[k ^ 1]).ToString();
    }

    // wrap 0: no wrapping. Otherwise each paragraph is broken at spaces into lines of at most wrap
    // characters (a longer word stands alone), and the lines come first line first.
    public static string VisualWrapped(string logical, int wrap)
    {
        var lines = new List<string>();
        foreach (string para in Shape(logical).Split('\n'))
        {
            if (wrap <= 0) { lines.Add(para); continue; }
            string cur = null;
            foreach (string w in para.Split(' '))
            {
                if (cur == null) cur = w;
                else if (cur.Length + 1 + w.Length <= wrap) cur += " " + w;
                else { lines.Add(cur); cur = w; }
            }
            lines.Add(cur);
        }
        return string.Join("\n", lines.Select(Visual));
    }
}
