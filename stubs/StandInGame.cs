// STAND-IN for the game itself, a host program that is not rebuilt here. It writes a small game
// folder in the formats that the installer reads and rewrites (archives with their tables, the
// font with its atlas, string tables and SARC containers of mission tables), so that the installer
// can run on it for real. Nothing here is the game's own data.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

public static class StandInGame
{
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: mono StandInGame.exe <game folder>"); return 2; }
        Write(args[0]);
        Console.WriteLine("stand-in game written to " + args[0]);
        return 0;
    }

    public static void Write(string game)
    {
        string dir = Path.Combine(game, "patch_win64");
        Directory.CreateDirectory(dir);
        WriteArchive(Path.Combine(dir, "game0"),
            Tuple.Create(0x13A635B8u, Font(), 0x10000),
            Tuple.Create(0x1F79A85Cu, Table("New Game", "Continue", "Options", "Credits", "Quit to desktop?",
                                            "Press \u0002A to confirm", "Version %s", ""), 256),
            Tuple.Create(0x259C84BAu, Table("Scrap: %d", "Loading...", "Continue",
                "Drive across the wasteland, collect scrap from the wrecks and upgrade your car before the storm arrives."), 0),
            Tuple.Create(0x7CF26B32u, Table("Build 1.0.4", "All rights reserved"), 0));
        WriteArchive(Path.Combine(dir, "missions1"),
            Tuple.Create(0x5EC7A001u, Sarc(
                Tuple.Create("text/m01_briefing.stl", Table("Find the water well in the north.", "Objective updated", "Mission complete")),
                Tuple.Create("m01.bin", Encoding.ASCII.GetBytes("mission 1 script data")),
                Tuple.Create("text/m01_objectives.stl", Table("Destroy %d convoys", "Reach the stronghold before nightfall."))), 256),
            Tuple.Create(0x5EC7A002u, Sarc(Tuple.Create("text/m02_briefing.stl", Table("Mission complete", "Ambush!"))), 0));
        WriteArchive(Path.Combine(dir, "missions2"),
            Tuple.Create(0x5EC7B001u, Sarc(Tuple.Create("text/m03_briefing.stl", Table("Follow the convoy.", "Mission complete"))), 0));
    }

    // name.arc holds each entry deflated at a multiple of 16; name.tab is {alignment, group count,
    // groups of {hash, frame count, frames of {raw offset, stored offset}}, entries of {hash,
    // offset, stored size, raw size}}. Frame size 0: one deflate stream and no frame list.
    static void WriteArchive(string name, params Tuple<uint, byte[], int>[] entries)
    {
        const int align = 16;
        var arc = new MemoryStream();
        var groups = new List<byte[]>();
        var table = new List<byte[]>();
        foreach (var e in entries)
        {
            byte[] raw = e.Item2;
            int frame = e.Item3 > 0 ? e.Item3 : raw.Length;
            var stored = new MemoryStream();
            var frames = new List<uint>();
            for (int at = 0; at < raw.Length; at += frame)
            {
                frames.Add((uint)at);
                frames.Add((uint)stored.Length);
                using (var z = new DeflateStream(stored, CompressionLevel.Optimal, true))
                    z.Write(raw, at, Math.Min(frame, raw.Length - at));
            }
            if (e.Item3 > 0) groups.Add(Words(new[] { e.Item1, (uint)(frames.Count / 2) }.Concat(frames)));
            while (arc.Length % align != 0) arc.WriteByte(0);
            table.Add(Words(e.Item1, (uint)arc.Length, (uint)stored.Length, (uint)raw.Length));
            stored.WriteTo(arc);
        }
        File.WriteAllBytes(name + ".arc", arc.ToArray());
        File.WriteAllBytes(name + ".tab", Words(align, (uint)groups.Count).Concat(groups.SelectMany(g => g))
                                                                       .Concat(table.SelectMany(t => t)).ToArray());
    }

    static byte[] Words(params uint[] w) { return Words((IEnumerable<uint>)w); }
    static byte[] Words(IEnumerable<uint> w) { return w.SelectMany(BitConverter.GetBytes).ToArray(); }
    static void Put(byte[] b, int at, uint v) { Buffer.BlockCopy(BitConverter.GetBytes(v), 0, b, at, 4); }
    static int Align(int v) { return (v + 15) / 16 * 16; }

    // Font: 4-byte word (glyph block - 4), header to 132, the 1024 x 512 atlas, the glyph block
    // (16-byte header with the count at +12, 24-byte records), then one ushort glyph index per code
    // point from 32 to 0xFFFF. The characters the installer keeps come first, in the top rows.
    static byte[] Font()
    {
        var kept = Enumerable.Range(32, 65).Concat(Enumerable.Range(123, 4)).Concat(new[] { 160, 169, 174, 176, 215,
            8211, 8212, 8216, 8217, 8220, 8221, 8226, 8230, 8482, 8364, 163 }).ToList();
        var codes = kept.Concat(Enumerable.Range(97, 26)).Concat(Enumerable.Range(161, 95).Where(c => !kept.Contains(c)))
                        .Concat(Enumerable.Range(0x100, 0x80)).ToList();
        int block = 132 + 1024 * 512, records = block + 16, map = records + codes.Count * 24;
        byte[] f = new byte[map + (0x10000 - 32) * 2];
        Put(f, 0, (uint)(block - 4));
        Buffer.BlockCopy(BitConverter.GetBytes((ushort)codes.Count), 0, f, block + 12, 2);
        for (int m = map; m < f.Length; m++) f[m] = 0xFF;
        const int w = 12, h = 20;
        for (int i = 0; i < codes.Count; i++)
        {
            int c = codes[i], x = i % 76 * (w + 1), y = i / 76 * (h + 1), b = records + i * 24;
            Buffer.BlockCopy(new[] { x / 1024f, y / 512f, (x + w) / 1024f, (y + h) / 512f }.SelectMany(BitConverter.GetBytes).ToArray(), 0, f, b, 16);
            f[b + 16] = w;
            f[b + 17] = h;
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)i), 0, f, map + (c - 32) * 2, 2);
            // Spaces stay blank; every other cell gets a pattern of its own.
            if (c == 32 || c == 160) continue;
            for (int py = 2; py < h - 2; py++)
                for (int px = 2; px < w - 2; px++)
                    f[132 + (y + py) * 1024 + x + px] = (byte)(64 + (c * 7 + px * 3 + py * 5) % 192);
        }
        return f;
    }

    // String table: header fields at 80 + {0: index, 8: count, 16: pool, 24: pool size, 32: the
    // table behind the pool, 40: its count}, offsets relative to 80; 24-byte index records with the
    // pool offset at +4; the pool, opening with a zero byte; then, behind it, that table (field +8
    // pointing at the block, relative to 80) and a block "BLK0" that the fields at 12 (absolute),
    // 36, 40 and the block's own +12 point at or behind.
    static byte[] Table(params string[] strings)
    {
        const int idx = 128;
        int pool = idx + strings.Length * 24;
        var data = new MemoryStream();
        data.WriteByte(0);
        var offs = new List<int>();
        foreach (string s in strings)
        {
            offs.Add(s.Length == 0 ? 0 : (int)data.Length);
            if (s.Length == 0) continue;
            byte[] d = Encoding.UTF8.GetBytes(s);
            data.Write(d, 0, d.Length);
            data.WriteByte(0);
        }
        int pTab = Align(pool + (int)data.Length), blk = pTab + 48, end = blk + 16;
        byte[] t = new byte[end];
        Encoding.ASCII.GetBytes("STBL").CopyTo(t, 0);
        Put(t, 12, (uint)blk);
        Put(t, 36, (uint)pTab);
        Put(t, 40, (uint)end);
        Put(t, 80, idx - 80);
        Put(t, 88, (uint)strings.Length);
        Put(t, 96, (uint)(pool - 80));
        Put(t, 104, (uint)data.Length);
        Put(t, 112, (uint)(pTab - 80));
        Put(t, 120, 2);
        for (int i = 0; i < strings.Length; i++) { Put(t, idx + i * 24, (uint)i); Put(t, idx + i * 24 + 4, (uint)offs[i]); }
        data.ToArray().CopyTo(t, pool);
        for (int k = 0; k < 2; k++) { Put(t, pTab + k * 24, (uint)k); Put(t, pTab + k * 24 + 8, (uint)(blk - 80)); }
        Encoding.ASCII.GetBytes("BLK0").CopyTo(t, blk);
        Put(t, blk + 12, (uint)pTab);
        return t;
    }

    // SARC: a word, "SARC" at 4, the member count at 8, the node table's length at 12, the nodes
    // from 16 ({name length, zero-padded name, absolute offset, size}, ended by a zero length),
    // then the members, each at a multiple of 16.
    static byte[] Sarc(params Tuple<string, byte[]>[] members)
    {
        var nodes = new MemoryStream();
        var pad = members.Select(m => (m.Item1.Length + 4) / 4 * 4).ToList();
        int at = Align(16 + pad.Sum() + 12 * members.Length + 4);
        var data = new MemoryStream();
        for (int i = 0; i < members.Length; i++)
        {
            byte[] name = new byte[pad[i]];
            Encoding.ASCII.GetBytes(members[i].Item1).CopyTo(name, 0);
            nodes.Write(Words((uint)pad[i]), 0, 4);
            nodes.Write(name, 0, name.Length);
            nodes.Write(Words((uint)(at + data.Length), (uint)members[i].Item2.Length), 0, 8);
            data.Write(members[i].Item2, 0, members[i].Item2.Length);
            while (data.Length % 16 != 0) data.WriteByte(0);
        }
        nodes.Write(Words(0), 0, 4);
        byte[] s = new byte[at + data.Length];
        Encoding.ASCII.GetBytes("SARC").CopyTo(s, 4);
        Put(s, 8, (uint)members.Length);
        Put(s, 12, (uint)nodes.Length);
        nodes.ToArray().CopyTo(s, 16);
        data.ToArray().CopyTo(s, at);
        return s;
    }
}
