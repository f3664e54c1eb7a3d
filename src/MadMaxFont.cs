using System;
using System.Collections.Generic;
using System.Linq;

// Puts glyph images into free cells of the game font: the glyph block (at 4 plus the word at 0)
// has a 16-byte header with the glyph count at +12, 24-byte records with the cell's box as
// x0/1024, y0/512, x1/1024, y1/512 and its pixel width and height at +16 and +17, then one ushort
// glyph index per code point from 32 to the end. The 1024 x 512 atlas starts at 132.
public static class MadMaxFont
{
    const int Atlas = 132, AtlasW = 1024, AtlasH = 512;
    // Boxes of blank kept glyphs go to x 1000 on the bottom rows, so nothing is placed past it.
    const int MaxX = 1000;

    // Images are placed in shelves from startRow down, in the order given (tallest first), a
    // pixel apart; the atlas is cleared from startRow down first. Returns the changed copy.
    public static byte[] ReuseGlyphs(byte[] font, List<GlyphImage> images, int[] availCells,
                                     int startRow, out string manReuse)
    {
        if (availCells.Length < images.Count)
            throw new Exception(string.Format("only {0} free cells for {1} glyphs", availCells.Length, images.Count));
        byte[] f = (byte[])font.Clone();
        int records = 4 + (int)BitConverter.ToUInt32(f, 0) + 16;
        int map = records + BitConverter.ToUInt16(f, records - 4) * 24;
        Array.Clear(f, Atlas + startRow * AtlasW, (AtlasH - startRow) * AtlasW);

        // Codes that showed a reused cell show nothing now.
        var reused = new HashSet<int>(availCells.Take(images.Count));
        for (int m = map; m + 2 <= f.Length; m += 2)
            if (reused.Contains(BitConverter.ToUInt16(f, m))) { f[m] = 0xFF; f[m + 1] = 0xFF; }

        int x = 0, y = startRow, shelf = 0;
        for (int k = 0; k < images.Count; k++)
        {
            GlyphImage g = images[k];
            if (x + g.W > MaxX) { x = 0; y += shelf + 1; shelf = 0; }
            if (g.W > MaxX || y + g.H > AtlasH)
                throw new Exception(string.Format("font atlas full at glyph {0} of {1}", k + 1, images.Count));
            int cell = availCells[k], b = records + cell * 24;
            Buffer.BlockCopy(BitConverter.GetBytes(x / (float)AtlasW), 0, f, b, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(y / (float)AtlasH), 0, f, b + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((x + g.W) / (float)AtlasW), 0, f, b + 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((y + g.H) / (float)AtlasH), 0, f, b + 12, 4);
            f[b + 16] = (byte)g.W;
            f[b + 17] = (byte)g.H;
            for (int r = 0; r < g.H; r++)
                Buffer.BlockCopy(g.Pixels, r * g.W, f, Atlas + (y + r) * AtlasW + x, g.W);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)cell), 0, f, map + (g.Code - 32) * 2, 2);
            x += g.W + 1;
            shelf = Math.Max(shelf, g.H);
        }
        manReuse = string.Format("{0} glyphs into {1} free cells, atlas rows {2}-{3}", images.Count,
            availCells.Length, startRow, y + shelf);
        return f;
    }
}
