/*
 * Checks two stages of glyph work. SdfGlyphs.Make must crop each rendered glyph to its ink plus a
 * Spread margin, dropping the margin on the side where the glyph joins. MadMaxFont.ReuseGlyphs
 * must pack new images into the font's 1024×512 atlas and move them into reused cells. The font
 * bytes come from the archive of a freshly generated game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class GlyphTests
{
    /// <summary>
    /// Margin in pixels kept around the ink on non-joining sides and below the lowest ink row.
    /// </summary>
    const int Spread = 4;

    /// <summary>
    /// Pixels are row-major, W per row; a value of 128 or more counts as ink.
    /// </summary>
    static bool Ink(GlyphImage g, int x, int y) { return g.Pixels[y * g.W + x] >= 128; }

    [Fact]
    public void MakeCropsToTheInkAndReachesTheEdgeOnlyWhereItJoins()
    {
        // Baseline is static state shared by Make calls; it and MeasureTatweel must be set before
        // any Make.
        SdfGlyphs.Baseline = 41;
        SdfGlyphs.MeasureTatweel("Segoe UI", 37);
        // The tatweel, joined on both sides, gives the rows of the connecting bar: the rows inked
        // at column 0, all at or above baseline 41.
        GlyphImage bar = SdfGlyphs.Make(0, "\u0640", "Segoe UI", 37, true, true);
        var barRows = Enumerable.Range(0, bar.H).Where(y => Ink(bar, 0, y)).ToList();
        Assert.NotEmpty(barRows);
        Assert.True(barRows.Max() <= 41);
        foreach (ArabicGlyphSet.Entry e in ArabicGlyphSet.Entries)
        {
            GlyphImage g = SdfGlyphs.Make(e.Custom, ((char)e.Pres).ToString(), "Segoe UI", 37, e.JoinLeft, e.JoinRight);
            Assert.Equal(g.W * g.H, g.Pixels.Length);
            var rows = Enumerable.Range(0, g.H).Where(y => Enumerable.Range(0, g.W).Any(x => Ink(g, x, y))).ToList();
            var cols = Enumerable.Range(0, g.W).Where(x => rows.Any(y => Ink(g, x, y))).ToList();
            // The lowest ink row always sits exactly Spread rows above the bottom edge.
            Assert.Equal(g.H - 1 - Spread, rows.Max());
            // A joining side reaches the edge; a non-joining left side starts ink at column 4.
            Assert.Equal(e.JoinLeft ? 0 : Spread, cols.Min());
            Assert.Equal(e.JoinRight ? g.W - 1 : g.W - 1 - Spread, cols.Max());
            // The edge column must be inked on every bar row so the letter meets its neighbour's
            // bar.
            if (e.JoinLeft) Assert.All(barRows, y => Assert.True(Ink(g, 0, y)));
            if (e.JoinRight) Assert.All(barRows, y => Assert.True(Ink(g, g.W - 1, y)));
        }
        // Alef stands on the baseline.
        GlyphImage alef = SdfGlyphs.Make(0, "\uFE8D", "Segoe UI", 37, false, false);
        // 41 = H − 1 − 4, so alef's image is 46 rows tall with its foot on the baseline, and its
        // top-left pixel is empty.
        Assert.Equal(41, alef.H - 1 - Spread);
        Assert.Equal(0, alef.Pixels[0]);
    }

    static GlyphImage Box(int code, int w, int h)
    {
        // Every pixel holds the code's low byte, e.g. 0x701 gives 1, so each image can be told
        // apart in the atlas.
        return new GlyphImage { Code = code, W = w, H = h, Pixels = Enumerable.Repeat((byte)(code & 0xFF), w * h).ToArray() };
    }

    static byte[] StandInFont()
    {
        string game = InstallTests.NewGame();
        return ArchiveReader.Read(Path.Combine(game, "patch_win64", "game0.tab"), Path.Combine(game, "patch_win64", "game0.arc"), 0x13A635B8);
    }

    [Fact]
    public void ReuseGlyphsPacksShelvesFromTheStartRowAndFreesTheOldCodes()
    {
        byte[] font = StandInFont(), before = (byte[])font.Clone();
        // records = 4 + length field + 16; the u16 just before it is the cell count, and after
        // 24-byte cells comes a u16 cell map indexed from character 32.
        int records = 4 + (int)BitConverter.ToUInt32(font, 0) + 16, map = records + BitConverter.ToUInt16(font, records - 4) * 24;
        Func<byte[], int, int> glyphAt = (f, c) => BitConverter.ToUInt16(f, map + (c - 32) * 2);
        int[] cells = "abcd".Select(c => glyphAt(font, c)).ToArray();
        var images = new List<GlyphImage> { Box(0x701, 400, 30), Box(0x702, 400, 25), Box(0x703, 400, 20), Box(0x704, 10, 20) };
        // Start row 60; the input array is left untouched and a new array is returned.
        byte[] f2 = MadMaxFont.ReuseGlyphs(font, images, cells, 60, out string man);
        Assert.Equal(before, font);
        Assert.False(string.IsNullOrEmpty(man));
        // Shelves a pixel apart, never past column 1000; the next shelf starts under the tallest.
        var at = new[] { new[] { 0, 60 }, new[] { 401, 60 }, new[] { 0, 91 }, new[] { 401, 91 } };
        for (int k = 0; k < 4; k++)
        {
            GlyphImage g = images[k];
            int b = records + cells[k] * 24, x = at[k][0], y = at[k][1];
            Assert.Equal(cells[k], glyphAt(f2, g.Code));
            // A cell starts with four floats, x/1024, y/512, (x+W)/1024, (y+H)/512, then width and
            // height bytes at 16 and 17.
            Assert.Equal(new[] { x / 1024f, y / 512f, (x + g.W) / 1024f, (y + g.H) / 512f },
                         Enumerable.Range(0, 4).Select(i => BitConverter.ToSingle(f2, b + 4 * i)));
            Assert.Equal(new[] { (byte)g.W, (byte)g.H }, new[] { f2[b + 16], f2[b + 17] });
            // Also checks the column left, the column right and the row below each box stay zero,
            // the one-pixel gap.
            for (int r = 0; r <= g.H; r++)
                for (int c = -1; c <= g.W; c++)
                {
                    int v = f2[132 + (y + r) * 1024 + x + c];
                    Assert.Equal(r >= 0 && r < g.H && c >= 0 && c < g.W ? g.Code & 0xFF : 0, v);
                }
        }
        // Reused codes map to 0xFFFF afterwards, while other characters keep their cells.
        Assert.All("abcd", c => Assert.Equal(0xFFFF, glyphAt(f2, c)));
        Assert.Equal(glyphAt(font, 'A'), glyphAt(f2, 'A'));
        // Atlas pixels begin at byte 132; nothing above the start row changes, and columns
        // 1000–1019 of row 60 stay empty.
        Assert.Equal(before.Take(132 + 60 * 1024), f2.Take(132 + 60 * 1024));
        Assert.All(f2.Skip(132 + 60 * 1024 + 1000).Take(20), v => Assert.Equal(0, v));
    }

    [Fact]
    public void ReuseGlyphsThrowsWithoutCellsOrRoom()
    {
        byte[] font = StandInFont();
        var two = new List<GlyphImage> { Box(0x701, 10, 10), Box(0x702, 10, 10) };
        // Two images but one cell throws; so does a 30-row glyph from row 500, which would pass
        // row 512.
        Assert.Throws<Exception>(() => MadMaxFont.ReuseGlyphs(font, two, new[] { 100 }, 60, out string _));
        var tall = new List<GlyphImage> { Box(0x701, 10, 30) };
        Assert.Throws<Exception>(() => MadMaxFont.ReuseGlyphs(font, tall, new[] { 100 }, 500, out string _));
    }
}
