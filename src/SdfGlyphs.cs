using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

// One glyph for the game's font atlas: W x H bytes of signed distance field, row by row.
public class GlyphImage
{
    public int Code, W, H;
    public byte[] Pixels;
}

// Draws glyphs and turns them into the 8-bit signed distance fields that the game's font atlas
// holds: 0 far outside, about 128 on the outline, rising inside.
public static class SdfGlyphs
{
    // The row of every glyph image that the baseline falls on.
    public static int Baseline;
    // How far the field reaches from the outline, and the margin kept on each cropped side.
    const int Spread = 4;
    // Blank room around the drawing, so that nothing is clipped before the crop.
    const int Pad = 16;
    // Coverage of the tatweel's bar on each image row, from MeasureTatweel.
    static byte[] bar = new byte[0];

    // Coverage (0-255) of text drawn with its baseline on canvas row Pad + Baseline; image row 0
    // is canvas row Pad.
    static byte[,] Draw(string text, string font, int size)
    {
        int w = size * 3 + 2 * Pad, h = Pad + Baseline + size;
        var cov = new byte[h, w];
        using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp))
        using (var f = new Font(font, size, GraphicsUnit.Pixel))
        {
            g.Clear(Color.Black);
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            FontFamily ff = f.FontFamily;
            float ascent = size * ff.GetCellAscent(f.Style) / (float)ff.GetEmHeight(f.Style);
            g.DrawString(text, f, Brushes.White, Pad + size / 2, Pad + Baseline - ascent, StringFormat.GenericTypographic);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    cov[y, x] = bmp.GetPixel(x, y).G;
        }
        return cov;
    }

    // Finds the columns and the lowest row of the ink (coverage 128 and up); x1 < 0 means none.
    static void Ink(byte[,] cov, out int x0, out int x1, out int y1)
    {
        x0 = cov.GetLength(1); x1 = -1; y1 = -1;
        for (int y = 0; y < cov.GetLength(0); y++)
            for (int x = 0; x < cov.GetLength(1); x++)
                if (cov[y, x] >= 128) { x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y1 = y; }
    }

    public static void MeasureTatweel(string font, int size)
    {
        byte[,] cov = Draw("\u0640", font, size);
        Ink(cov, out int x0, out int x1, out int _);
        bar = new byte[cov.GetLength(0) - Pad];
        if (x1 < 0) return;
        for (int y = 0; y < bar.Length; y++) bar[y] = cov[y + Pad, (x0 + x1) / 2];
    }

    public static GlyphImage Make(int code, string text, string font, int size, bool joinLeft, bool joinRight)
    {
        byte[,] cov = Draw(text, font, size);
        int cw = cov.GetLength(1), ch = cov.GetLength(0);
        Ink(cov, out int x0, out int x1, out int y1);
        // A joining side gets the tatweel bar from the ink out to the canvas edge, so the field
        // runs on past the crop there and joined letters drawn side by side touch.
        int mid = (x0 + x1) / 2;
        for (int r = 0; r < bar.Length && r + Pad < ch; r++)
        {
            if (bar[r] == 0) continue;
            int y = r + Pad;
            for (int x = 0; joinLeft && x < mid && cov[y, x] < 128; x++) cov[y, x] = Math.Max(cov[y, x], bar[r]);
            for (int x = cw - 1; joinRight && x > mid && cov[y, x] < 128; x--) cov[y, x] = Math.Max(cov[y, x], bar[r]);
        }
        int left = joinLeft ? x0 : x0 - Spread, right = joinRight ? x1 : x1 + Spread;
        var img = new GlyphImage { Code = code, W = right - left + 1, H = Math.Min(y1 + Spread, ch - 1) - Pad + 1 };
        img.Pixels = new byte[img.W * img.H];
        for (int y = 0; y < img.H; y++)
            for (int x = 0; x < img.W; x++)
                img.Pixels[y * img.W + x] = Field(cov, left + x, Pad + y);
        return img;
    }

    // Signed distance from the pixel's centre to the nearest pixel on the other side of the
    // outline, scaled so that Spread outside is 0 and Spread inside is 255.
    static byte Field(byte[,] cov, int cx, int cy)
    {
        bool inside = cov[cy, cx] >= 128;
        int best = (Spread + 1) * (Spread + 1);
        for (int dy = -Spread; dy <= Spread; dy++)
            for (int dx = -Spread; dx <= Spread; dx++)
            {
                int y = Math.Max(0, Math.Min(cov.GetLength(0) - 1, cy + dy));
                int x = Math.Max(0, Math.Min(cov.GetLength(1) - 1, cx + dx));
                if ((cov[y, x] >= 128) != inside && dx * dx + dy * dy < best) best = dx * dx + dy * dy;
            }
        double d = Math.Min(Math.Sqrt(best), Spread + 0.5) - 0.5;
        double v = inside ? 128 + d * 127 / Spread : 128 - d * 128 / Spread;
        return (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
    }
}
