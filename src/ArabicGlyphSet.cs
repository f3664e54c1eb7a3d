using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class ArabicGlyphSet
{
    public class Entry
    {
        public int Pres, Custom;
        public bool JoinLeft, JoinRight;
    }

    public static readonly List<Entry> Entries = new List<Entry>();
    static readonly Dictionary<int, int> PresToCustom = new Dictionary<int, int>();

    // Presentation Forms-B letter table: {isolated, final, initial, medial}.
    static readonly int[][] Letters =
    {
        new[] {0xFE80,0,0,0}, new[] {0xFE81,0xFE82,0,0}, new[] {0xFE83,0xFE84,0,0}, new[] {0xFE85,0xFE86,0,0},
        new[] {0xFE87,0xFE88,0,0}, new[] {0xFE89,0xFE8A,0xFE8B,0xFE8C}, new[] {0xFE8D,0xFE8E,0,0},
        new[] {0xFE8F,0xFE90,0xFE91,0xFE92}, new[] {0xFE93,0xFE94,0,0}, new[] {0xFE95,0xFE96,0xFE97,0xFE98},
        new[] {0xFE99,0xFE9A,0xFE9B,0xFE9C}, new[] {0xFE9D,0xFE9E,0xFE9F,0xFEA0}, new[] {0xFEA1,0xFEA2,0xFEA3,0xFEA4},
        new[] {0xFEA5,0xFEA6,0xFEA7,0xFEA8}, new[] {0xFEA9,0xFEAA,0,0}, new[] {0xFEAB,0xFEAC,0,0},
        new[] {0xFEAD,0xFEAE,0,0}, new[] {0xFEAF,0xFEB0,0,0}, new[] {0xFEB1,0xFEB2,0xFEB3,0xFEB4},
        new[] {0xFEB5,0xFEB6,0xFEB7,0xFEB8}, new[] {0xFEB9,0xFEBA,0xFEBB,0xFEBC}, new[] {0xFEBD,0xFEBE,0xFEBF,0xFEC0},
        new[] {0xFEC1,0xFEC2,0xFEC3,0xFEC4}, new[] {0xFEC5,0xFEC6,0xFEC7,0xFEC8}, new[] {0xFEC9,0xFECA,0xFECB,0xFECC},
        new[] {0xFECD,0xFECE,0xFECF,0xFED0}, new[] {0xFED1,0xFED2,0xFED3,0xFED4}, new[] {0xFED5,0xFED6,0xFED7,0xFED8},
        new[] {0xFED9,0xFEDA,0xFEDB,0xFEDC}, new[] {0xFEDD,0xFEDE,0xFEDF,0xFEE0}, new[] {0xFEE1,0xFEE2,0xFEE3,0xFEE4},
        new[] {0xFEE5,0xFEE6,0xFEE7,0xFEE8}, new[] {0xFEE9,0xFEEA,0xFEEB,0xFEEC}, new[] {0xFEED,0xFEEE,0,0},
        new[] {0xFEEF,0xFEF0,0,0}, new[] {0xFEF1,0xFEF2,0xFEF3,0xFEF4}
    };

    static ArabicGlyphSet()
    {
        // Custom codes are handed out in table order from 0x700, so inserting or reordering a
        // Letters row shifts every later code: 0xFE80 gets 0x700, 0xFE81 0x701, 0xFE82 0x702.
        int c = 0x700;
        foreach (int[] L in Letters)
            for (int f = 0; f < 4; f++)
                if (L[f] != 0)
                    Add(L[f], c++, f == 2 || f == 3, f == 1 || f == 3);
        // Each p is an isolated form and p + 1 its final form, so each pair takes two consecutive
        // codes after the letters.
        foreach (int p in new[] { 0xFEF7, 0xFEF9, 0xFEFB, 0xFEF5 })
        {
            Add(p, c++, false, false);
            Add(p + 1, c++, false, true);
        }
    }

    static void Add(int pres, int custom, bool jl, bool jr)
    {
        Entries.Add(new Entry { Pres = pres, Custom = custom, JoinLeft = jl, JoinRight = jr });
        // A repeated presentation code keeps only its last custom code here, while Entries keeps
        // every row.
        PresToCustom[pres] = custom;
    }

    public static string ToGameText(string arabicLogical)
    {
        return ToGameText(arabicLogical, 0);
    }

    public static string ToGameText(string arabicLogical, int wrap)
    {
        // Control-code runs (0x01-0x08 + operand) are protected separately: each run is
        // swapped for a private-use placeholder before shaping and restored afterwards.
        List<string> icons = new List<string>();
        // Each whole run becomes one character, so visual reordering cannot split a control char
        // from its operand or separate adjacent icons.
        arabicLogical = IconRun.Replace(arabicLogical, m =>
        {
            icons.Add(m.Value);
            return ((char)(0xE100 + icons.Count - 1)).ToString();
        });
        string core = ToGameTextCore(arabicLogical, wrap);
        if (icons.Count == 0) return core;
        var sb = new StringBuilder(core.Length + 8);
        foreach (char c in core)
        {
            int i = c - 0xE100;
            if (i >= 0 && i < icons.Count) sb.Append(icons[i]); else sb.Append(c);
        }
        return sb.ToString();
    }

    static string ToGameTextCore(string arabicLogical, int wrap)
    {
        // Arabic comma, semicolon and question mark are replaced by their ASCII counterparts.
        string t = ArabicShaper.VisualWrapped(
            arabicLogical.Replace('،', ',').Replace('؛', ';').Replace('؟', '?'), wrap);
        var sb = new StringBuilder(t.Length);
        foreach (char c in t)
            sb.Append(PresToCustom.TryGetValue(c, out int m) ? (char)m : c);
        return sb.ToString();
    }

    // printf directives in an English source (%d, %s, %.1f, %02d, ...).
    static readonly Regex FormatSpec = new Regex(@"%[-+ #0]*\d*(?:\.\d+)?[diuxXsScfgeEp]");
    // Icon spans in the translated logical text: a 0x01-0x08 control char followed by one char.
    static readonly Regex IconRun = new Regex(@"(?:[\x01-\x08][\s\S])+");

    // Restores the arg order of the English format: when the counts match, each directive in
    // the shaped output is replaced, in order, by the English directive text verbatim.
    public static string ToGameText(string arabicLogical, int wrap, string english)
    {
        string shaped = ToGameText(arabicLogical, wrap);
        if (english == null || english.IndexOf('%') < 0) return shaped;
        var want = new List<string>();
        // Literal %% is masked first so it is not counted as a directive: "%d%%" yields one.
        foreach (Match m in FormatSpec.Matches(english.Replace("%%", "\uE000")))
            want.Add(m.Value);
        string s = shaped.Replace("%%", "\uE000");
        var got = FormatSpec.Matches(s);
        if (got.Count != want.Count || want.Count == 0) return shaped;
        int k = 0;
        // Replacement goes by position only: shaped "%d ... %s" against English "%s ... %d"
        // becomes "%s ... %d".
        return FormatSpec.Replace(s, m => want[k++]).Replace("\uE000", "%%");
    }
}
