/*
 * Patches a game's packed archives in place. Each .tab index is parsed to find a hash's entry, new
 * bytes are appended at the aligned end of the matching .arc, and the entry is repointed to them,
 * so existing data never moves. ArchiveReader pulls an entry back out and inflates deflate frames
 * when the stored and original sizes differ, while Sarc and StringLookup edit the containers found
 * inside. MmInstall drives the run: it restores earlier backups, records each .tab and .arc
 * length, rebuilds the font, translates string banks and hands per-archive work to SlInjector.
 * Restore undoes this by truncating each .arc and copying back its .tab.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Text;

// Replace a single file inside a .arc archive (game0.arc) in place.
// New data is appended at the end of the archive file, so the original
// data never has to be relocated.
public static class ArcPatcher
{
    // Add (or replace) a hash entry in a .tab and write its data into the .arc.
    public static string Put(string tabPath, string arcPath, uint hash, byte[] data)
    {
        // The .tab starts with a uint alignment and a group count; each group is a hash, a frame
        // count and that many 8-byte pairs, which the loop below skips so p lands on the first
        // 16-byte entry (hash, offset, stored size, original size).
        byte[] tab = File.ReadAllBytes(tabPath);
        uint align = BitConverter.ToUInt32(tab, 0);
        int p = 4;
        int count = BitConverter.ToInt32(tab, p); p += 4;
        for (int i = 0; i < count; i++) { p += 4; uint num = BitConverter.ToUInt32(tab, p); p += 4; p += 8 * (int)num; }
        // Linear scan of the 16-byte entries; idx stays -1 when the hash is absent, and a new
        // entry is then appended below.
        int idx = -1;
        for (int i = p; i + 16 <= tab.Length; i += 16)
            if (BitConverter.ToUInt32(tab, i) == hash) { idx = i; break; }

        long off;
        using (FileStream fs = new FileStream(arcPath, FileMode.Open, FileAccess.ReadWrite))
        {
            // Round the current end up to the next multiple of align, e.g. length 1000 with align
            // 2048 gives 2048; SetLength extends the file to that point before the write.
            off = (fs.Length + align - 1) / align * align;
            // Offsets and sizes are stored as 32-bit values, so the whole new range must end
            // within uint range.
            if (off + data.Length > uint.MaxValue)
                throw new Exception("arc too large");
            fs.SetLength(off);
            fs.Seek(off, SeekOrigin.Begin);
            fs.Write(data, 0, data.Length);
        }
        bool added = idx < 0;
        if (idx < 0)
        {
            // Grow the table by one 16-byte entry at its end and stamp the hash into it; offset
            // and sizes are filled in by the shared writes below.
            byte[] nt = new byte[tab.Length + 16];
            Buffer.BlockCopy(tab, 0, nt, 0, tab.Length);
            idx = tab.Length;
            tab = nt;
            Buffer.BlockCopy(BitConverter.GetBytes(hash), 0, tab, idx, 4);
        }
        Buffer.BlockCopy(BitConverter.GetBytes((uint)off), 0, tab, idx + 4, 4);
        // Stored and original size are both data.Length, which ArchiveReader.Read treats as
        // uncompressed and returns as is.
        Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, tab, idx + 8, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, tab, idx + 12, 4);
        // The .tab is written only after the .arc write has finished, so an exception during the
        // arc write leaves the index file as it was.
        File.WriteAllBytes(tabPath, tab);
        return string.Format("{0:X8} -> off={1} size={2}{3}", hash, off, data.Length,
            added ? " (new)" : "");
    }
    /// <summary>
    /// Same append-and-repoint as Put, but it only updates an existing entry and throws when the
    /// hash is missing; the returned text reports the entry's byte position and its previous
    /// offset.
    /// </summary>
    public static string Replace(string tabPath, string arcPath, uint hash, byte[] data)
    {
        byte[] tab = File.ReadAllBytes(tabPath);
        uint align = BitConverter.ToUInt32(tab, 0);
        // parse to locate the entry
        int p = 4;
        int count = BitConverter.ToInt32(tab, p); p += 4;
        for (int i = 0; i < count; i++)
        {
            p += 4; uint num = BitConverter.ToUInt32(tab, p); p += 4; p += 8 * (int)num;
        }
        int idx = -1;
        for (int i = p; i + 16 <= tab.Length; i += 16)
            if (BitConverter.ToUInt32(tab, i) == hash) { idx = i; break; }
        if (idx < 0) throw new Exception("hash not found in tab");

        // The aligned offset is computed from the file length read before the stream is opened.
        long old = new FileInfo(arcPath).Length;
        long off = (old + align - 1) / align * align;
        if (off > uint.MaxValue) throw new Exception("arc too large");
        using (FileStream fs = new FileStream(arcPath, FileMode.Open, FileAccess.ReadWrite))
        {
            fs.SetLength(off);
            fs.Seek(off, SeekOrigin.Begin);
            fs.Write(data, 0, data.Length);
        }
        // Capture the old offset before it is overwritten so it can be reported.
        uint oldOff = BitConverter.ToUInt32(tab, idx + 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)off), 0, tab, idx + 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, tab, idx + 8, 4);
        Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, tab, idx + 12, 4);
        File.WriteAllBytes(tabPath, tab);
        return string.Format("entry@{0} oldOff={1} newOff={2} size={3} align={4}", idx, oldOff, off, data.Length, align);
    }
}

/// <summary>
/// Looks up a hash in a .tab and returns its bytes from the .arc, inflating them when needed;
/// returns null when no entry has the hash.
/// </summary>
public static class ArchiveReader
{
    // Returns the decompressed data for a hash (handles compressed frames).
    public static byte[] Read(string tabPath, string arcPath, uint hash)
    {
        // First pass over the groups: when a group's hash matches, the second uint of each 8-byte
        // pair is kept as the start of a compressed frame within the stored bytes.
        byte[] tab = File.ReadAllBytes(tabPath);
        int p = 4;
        int count = BitConverter.ToInt32(tab, p); p += 4;
        uint[] offs = null;
        for (int i = 0; i < count; i++)
        {
            uint groupHash = BitConverter.ToUInt32(tab, p); int frameCount = BitConverter.ToInt32(tab, p + 4); p += 8;
            if (groupHash == hash)
            {
                offs = new uint[frameCount];
                for (int k = 0; k < frameCount; k++) offs[k] = BitConverter.ToUInt32(tab, p + 8 * k + 4);
            }
            p += 8 * frameCount;
        }
        // p now points at the 16-byte entries; the first one whose hash matches is read and
        // returned.
        for (; p + 16 <= tab.Length; p += 16)
        {
            if (BitConverter.ToUInt32(tab, p) != hash) continue;

            uint off = BitConverter.ToUInt32(tab, p + 4);
            uint size = BitConverter.ToUInt32(tab, p + 8);
            uint osize = BitConverter.ToUInt32(tab, p + 12);
            // The stored bytes are read in a loop because FileStream.Read may return fewer bytes
            // than asked; FileShare.ReadWrite lets the open succeed while another handle has the
            // archive open for writing.
            byte[] raw = new byte[size];
            using (FileStream fs = new FileStream(arcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(off, SeekOrigin.Begin);
                int n = 0;
                while (n < size) n += fs.Read(raw, n, (int)size - n);
            }
            // Equal stored and original sizes mean the bytes are not compressed.
            if (size == osize) return raw;
            // Without a matching group the whole blob is treated as one frame starting at 0.
            if (offs == null) offs = new uint[] { 0 };
            using (MemoryStream ms = new MemoryStream())
            {
                for (int k = 0; k < offs.Length; k++)
                {
                    // Each frame runs from its own offset to the next frame's offset, the last one
                    // to the end of the stored bytes; e.g. offs {0, 300} with size 500 gives
                    // frames 0..300 and 300..500, each inflated as raw deflate and appended in
                    // order.
                    uint end = k + 1 < offs.Length ? offs[k + 1] : size;
                    using (MemoryStream src = new MemoryStream(raw, (int)offs[k], (int)(end - offs[k])))
                    using (DeflateStream deflate = new DeflateStream(src, CompressionMode.Decompress))
                        deflate.CopyTo(ms);
                }
                byte[] res = ms.ToArray();
                // The joined output must match the original size recorded in the entry.
                if (res.Length != osize) throw new Exception("size mismatch");
                return res;
            }
        }
        return null;
    }
}

// Replace a single file inside a (little-endian) SARC archive without
// relocating anything: the new data is appended and the entry's offset /
// size are rewritten.
public static class Sarc
{
    /// <summary>
    /// Returns a new buffer with data appended after 16-byte padding and every node named name
    /// repointed to it; replaced counts the matches, and the input array is left unchanged.
    /// </summary>
    public static byte[] ReplaceEntry(byte[] sarc, string name, byte[] data, out int replaced)
    {
        // Magic is checked at bytes 4..7; the uint at byte 12 bounds the node table, which ends at
        // 16 plus that value.
        if (Encoding.ASCII.GetString(sarc, 4, 4) != "SARC")
            throw new Exception("not a SARC");
        uint dataStart = BitConverter.ToUInt32(sarc, 12);

        // work buffer: original + zero padding up to alignment + new data
        MemoryStream ms = new MemoryStream();
        ms.Write(sarc, 0, sarc.Length);
        while (ms.Length % 16 != 0) ms.WriteByte(0);
        // newOff is an absolute offset into the result, e.g. a 100-byte input is padded to 112 so
        // the new data starts at 112.
        long newOff = ms.Length;
        ms.Write(data, 0, data.Length);
        byte[] res = ms.ToArray();

        int p = 16;                     // first SFAT node
        int end = 16 + (int)dataStart;  // end of SFAT table
        replaced = 0;
        // Each node is a uint name length, that many name bytes with trailing NULs trimmed, then a
        // uint offset and a uint size; a zero length ends the walk.
        while (p + 4 < end)
        {
            int ns = (int)BitConverter.ToUInt32(res, p); p += 4;
            if (ns == 0) break;
            string n = Encoding.ASCII.GetString(res, p, ns).TrimEnd('\0'); p += ns;
            if (n == name)
            {
                // Offset and size sit right after the name; the walk continues so duplicate names
                // are all repointed.
                Buffer.BlockCopy(BitConverter.GetBytes((uint)newOff), 0, res, p, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((uint)data.Length), 0, res, p + 4, 4);
                replaced++;
            }
            p += 8;
        }
        return res;
    }

    // Read an entry's data by name.
    public static byte[] GetEntry(byte[] sarc, string name)
    {
        // Walks the same node layout as ReplaceEntry and copies out the first node whose name
        // matches and whose offset is non-zero; null if none does.
        uint dataStart = BitConverter.ToUInt32(sarc, 12);
        int p = 16;
        int end = 16 + (int)dataStart;
        while (p + 4 < end)
        {
            int ns = (int)BitConverter.ToUInt32(sarc, p); p += 4;
            if (ns == 0) break;
            string n = Encoding.ASCII.GetString(sarc, p, ns).TrimEnd('\0'); p += ns;
            uint off = BitConverter.ToUInt32(sarc, p);
            uint size = BitConverter.ToUInt32(sarc, p + 4);
            p += 8;
            if (n == name && off != 0)
            {
                byte[] d = new byte[size];
                Buffer.BlockCopy(sarc, (int)off, d, 0, (int)size);
                return d;
            }
        }
        return null;
    }
}

// Read/rebuild the string archive: null-terminated UTF-8 strings
// stored in a data pool referenced by an index (ref = byte offset in pool).
// Strings are addressed by fixed index, so the count never changes; only the
// (shared) data pool grows, and offsets in the header / other indices shift.
public static class StringLookup
{
    /// <summary>
    /// The uints at 80 and 96 hold offsets added to 80 (index table, pool start), 88 holds the
    /// string count and 104 the pool size.
    /// </summary>
    const int Inst = 80;
    public static string[] Read(byte[] b)
    {
        // Index records are 24 bytes and the uint at +4 of each is the string's byte offset in the
        // pool; each string runs to its NUL terminator.
        int idx = Inst + (int)BitConverter.ToUInt32(b, Inst);
        int cnt = (int)BitConverter.ToUInt32(b, 88);
        int pool = Inst + (int)BitConverter.ToUInt32(b, 96);
        string[] r = new string[cnt];
        for (int i = 0; i < cnt; i++)
        {
            int off = pool + (int)BitConverter.ToUInt32(b, idx + i * 24 + 4);
            int e = off; while (b[e] != 0) e++;
            r[i] = Encoding.UTF8.GetString(b, off, e - off);
        }
        return r;
    }
    // strings[i] is the new text for index i
    public static byte[] Rebuild(byte[] b, string[] strings)
    {
        // Builds a new pool from strings, splices it in place of the old pool and shifts every
        // offset that points past it by the size change.
        int idx = Inst + (int)BitConverter.ToUInt32(b, Inst);
        int cnt = (int)BitConverter.ToUInt32(b, 88);
        if (strings.Length != cnt) throw new Exception("count mismatch");
        int pool = Inst + (int)BitConverter.ToUInt32(b, 96);
        int poolSize = (int)BitConverter.ToUInt32(b, 104);
        // oldLen is where the data after the pool begins: the pool's end rounded up to 16 bytes.
        int oldLen = Align(pool + poolSize, 16);
        MemoryStream m = new MemoryStream();
        // The pool opens with a single NUL so offset 0 is the empty string, which every null or
        // empty entry points at.
        m.WriteByte(0);
        Dictionary<string, int> seen = new Dictionary<string, int>();
        int[] ofsArr = new int[cnt];
        for (int i = 0; i < cnt; i++)
        {
            string s = strings[i] ?? "";
            if (s.Length == 0) { ofsArr[i] = 0; continue; }
            int o;
            // Identical strings are written once and share one offset.
            if (!seen.TryGetValue(s, out o))
            {
                o = (int)m.Length;
                byte[] d = Encoding.UTF8.GetBytes(s);
                m.Write(d, 0, d.Length); m.WriteByte(0);
                seen[s] = o;
            }
            ofsArr[i] = o;
        }
        byte[] data = m.ToArray();
        // Example: pool at 200 with size 50 gives oldLen 256; a new 70-byte pool ends at 270,
        // newLen 272, so delta is 16, and delta is negative when the pool shrinks.
        int newLen = Align(pool + data.Length, 16);
        int delta = newLen - oldLen;

        MemoryStream w = new MemoryStream();
        // Result is the bytes before the pool, the new pool, zero padding to newLen, then
        // everything from oldLen on unchanged.
        w.Write(b, 0, pool);
        w.Write(data, 0, data.Length);
        while (w.Length < newLen) w.WriteByte(0);
        w.Write(b, oldLen, b.Length - oldLen);
        byte[] t = w.ToArray();

        // Offsets written here are relative to the pool start, as Read expects.
        for (int i = 0; i < cnt; i++) Put(t, idx + i * 24 + 4, (uint)ofsArr[i]);
        Put(t, 104, (uint)data.Length);

        // everything behind the pool moved by delta: shift the offsets pointing there
        uint pOff = BitConverter.ToUInt32(t, 112);
        // The uint at 112 is an offset (relative to 80) to pCount 24-byte records whose uint at +8
        // is moved by delta; the table is read at its shifted position and skipped when that
        // offset is zero.
        int pCount = (int)BitConverter.ToUInt32(t, 120);
        if (pOff != 0) Put(t, 112, (uint)(pOff + delta));
        int pTab = Inst + (int)(pOff + delta);
        for (int i = 0; pOff != 0 && i < pCount; i++)
        {
            uint rel = BitConverter.ToUInt32(t, pTab + 24 * i + 8);
            Put(t, pTab + 24 * i + 8, (uint)(rel + delta));
        }
        // The uint at 12 is an absolute position that also moves; the uint 12 bytes past that
        // shifted position, and the uints at 36 and 40, get the same delta.
        uint hdr = BitConverter.ToUInt32(t, 12);
        Put(t, 12, (uint)(hdr + delta));
        int hdrAbs = (int)(hdr + delta);
        Put(t, hdrAbs + 12, (uint)(BitConverter.ToUInt32(t, hdrAbs + 12) + delta));
        Put(t, 36, (uint)(BitConverter.ToUInt32(t, 36) + delta));
        Put(t, 40, (uint)(BitConverter.ToUInt32(t, 40) + delta));
        return t;
    }
    /// <summary>
    /// Rounds up to a multiple of a, e.g. Align(250, 16) = 256.
    /// </summary>
    static int Align(int v, int a) { return (v + a - 1) / a * a; }
    /// <summary>
    /// Writes v as 4 bytes in BitConverter's byte order at o.
    /// </summary>
    static void Put(byte[] b, int o, uint v) { byte[] w = BitConverter.GetBytes(v); Buffer.BlockCopy(w, 0, b, o, 4); }
}

public static class MmInstall
{
    /// <summary>
    /// Joins a slash-separated relative path onto the game folder using backslashes.
    /// </summary>
    static string Arc(string game, string rel) { return Path.Combine(game, rel.Replace('/', '\\')); }
    /// <summary>
    /// Flattens a relative archive path into one backup file name, e.g. patch_win64/game0.arc
    /// becomes patch_win64_game0.tab.
    /// </summary>
    static string BakTabName(string rel) { return rel.Replace('\\', '_').Replace('/', '_').Replace(".arc", ".tab"); }

    /// <summary>
    /// A present backup folder is taken to mean a patch is installed.
    /// </summary>
    public static bool Installed(string game)
    {
        return Directory.Exists(Path.Combine(game, "patch_win64\\arabic_backup"));
    }

    /// <summary>
    /// Each manifest line is relative arc path|original arc length; the arc is truncated to that
    /// length, which drops everything appended since, and its .tab is replaced with the backed-up
    /// copy.
    /// </summary>
    public static void Restore(string game, Action<string, bool> log)
    {
        string bak = Path.Combine(game, "patch_win64\\arabic_backup");
        string man = Path.Combine(bak, "manifest.txt");
        int restored = 0;
        if (File.Exists(man))
        {
            foreach (string line in File.ReadAllLines(man))
            {
                string[] p = line.Split('|');
                if (p.Length < 2) continue;
                string arc = Path.Combine(game, p[0]), tab = Path.ChangeExtension(arc, ".tab");
                string baktab = Path.Combine(bak, BakTabName(p[0]));
                // Lines whose backup tab or archive is missing are skipped and not counted.
                if (!File.Exists(baktab) || !File.Exists(arc)) continue;
                using (FileStream fs = new FileStream(arc, FileMode.Open, FileAccess.ReadWrite))
                    fs.SetLength(long.Parse(p[1]));
                File.Copy(baktab, tab, true);
                restored++;
            }
        }
        // The log message is written only if at least one archive was restored.
        if (restored > 0) log("أُعيدت ملفات اللعبة الأصلية.", false);
    }

    /// <summary>
    /// Restores first so the backup folder can be deleted afterwards; the result is always true.
    /// </summary>
    public static bool Remove(string game, Action<string, bool> log)
    {
        Restore(game, log);
        string bak = Path.Combine(game, "patch_win64\\arabic_backup");
        if (Directory.Exists(bak)) Directory.Delete(bak, true);
        return true;
    }

    /// <summary>
    /// Steps run in order and report progress 5, 25, 40, then up to 98 across archives, and 100;
    /// returns false when under 2 GiB is free or the font entry is missing.
    /// </summary>
    public static bool Install(string game, Dictionary<string, byte[]> files,
                               Action<string, bool> log, Action<int> prog)
    {
        string tab = Path.Combine(game, "patch_win64\\game0.tab");
        string arc = Path.Combine(game, "patch_win64\\game0.arc");
        string bak = Path.Combine(game, "patch_win64\\arabic_backup");
        string stringsBak = Path.Combine(bak, "game0.tab");
        string man = Path.Combine(bak, "manifest.txt");

        Restore(game, log);   // latest backups -> start from a clean tab

        // which archive entries the injector has to carry, grouped per .arc
        string[] idx = Encoding.UTF8.GetString(files["sl_index.txt"]).Split('\n');
        var jobs = idx.Select(l => l.Trim('\r', ' ', '\uFEFF')).Where(l => l.Length > 0)
                      .Select(l => l.Split('|')).Where(p => p.Length >= 3)
                      .Select(p => new { Arc = p[0], Sarc = p[1], Name = p[2] }).ToList();
        // game0.arc is always backed up because the font and string banks are written to it; other
        // archives follow in ordinal order.
        var need = new List<string> { "patch_win64/game0.arc" };
        need.AddRange(jobs.Select(j => j.Arc).Distinct().OrderBy(x => x, StringComparer.Ordinal));

        // Appending data grows the archives, so at least 2 GiB free on the game's drive is
        // required before anything is touched.
        long free = new DriveInfo(Path.GetPathRoot(game)).AvailableFreeSpace;
        if (free < 2L * 1024 * 1024 * 1024)
        {
            log("لا توجد مساحة كافية على قرص اللعبة (يلزم نحو 2 GB).", true);
            return false;
        }

        // fresh backup of the files we are about to patch
        if (Directory.Exists(bak)) Directory.Delete(bak, true);
        Directory.CreateDirectory(bak);
        var manifest = new List<string>();
        foreach (string rel in need)
        {
            string path = Arc(game, rel);
            File.Copy(Path.ChangeExtension(path, ".tab"), Path.Combine(bak, BakTabName(rel)), true);
            manifest.Add(rel.Replace('/', '\\') + "|" + new FileInfo(path).Length);
        }
        // An extra copy of game0.tab is kept so string banks are read from their entries as backed
        // up, even after Put has repointed them in the live tab.
        File.Copy(tab, stringsBak, true);
        File.WriteAllLines(man, manifest.ToArray());
        prog(5);

        // font -> place the Arabic glyphs into unused cells of the game font,
        // then write the modified font back into the archive.
        log("جارٍ بناء الخط العربي...", false);
        uint fontHash = Convert.ToUInt32("13A635B8", 16);
        byte[] font = ArchiveReader.Read(tab, arc, fontHash);
        if (font == null) { log("لم يُعثر على الخط: نسخة اللعبة غير مدعومة.", true); return false; }
        // Glyphs are rendered once per ArabicGlyphSet entry with the same face and size, then
        // sorted tallest first before packing.
        SdfGlyphs.Baseline = 41;
        SdfGlyphs.MeasureTatweel("Segoe UI", 37);
        var images = new List<GlyphImage>();
        foreach (ArabicGlyphSet.Entry e in ArabicGlyphSet.Entries)
            images.Add(SdfGlyphs.Make(e.Custom, ((char)e.Pres).ToString(),
                                      "Segoe UI", 37, e.JoinLeft, e.JoinRight));
        var byH = images.OrderByDescending(g => g.H).ToList();

        // The uint at 0 plus 4 locates a block whose ushort at +12 is the glyph count; 24-byte
        // glyph records start 16 bytes into it, followed by one ushort glyph index per code point
        // from 32, with 0xFFFF meaning none.
        int block = 4 + (int)BitConverter.ToUInt32(font, 0);
        int records = block + 16;
        int ct = BitConverter.ToUInt16(font, block + 12);
        int map = records + ct * 24;
        var vanilla = new List<int>();
        // Code points whose glyphs are kept; 97..122 are left out, so their cells become
        // available.
        for (int c = 32; c <= 96; c++) vanilla.Add(c);
        for (int c = 123; c <= 126; c++) vanilla.Add(c);
        vanilla.AddRange(new int[] { 160, 169, 174, 176, 215, 8211, 8212, 8216, 8217, 8220,
                                     8221, 8226, 8230, 8482, 8364, 163 });
        var keep = new HashSet<int>();
        foreach (int c in vanilla)
        {
            int g = BitConverter.ToUInt16(font, map + (c - 32) * 2);
            if (g != 0xFFFF) keep.Add(g);
        }

        // For each kept glyph the texel box comes from its first two floats scaled by 1024 and 512
        // and its width and height bytes at +16 and +17; pixels are read from offset 132 with 1024
        // bytes per row.
        int usedMax = 0;
        var cleared = new List<int>();
        for (int i = 0; i < ct; i++)
        {
            if (!keep.Contains(i)) continue;
            int b = records + i * 24;
            int gx = (int)(BitConverter.ToSingle(font, b) * 1024f);
            int gy = (int)(BitConverter.ToSingle(font, b + 4) * 512f);
            int gw = font[b + 16], gh = font[b + 17];
            bool used = false;
            for (int y = gy; y < gy + gh && !used; y++)
                for (int x = gx; x < gx + gw; x++)
                    if (font[132 + y * 1024 + x] != 0) { used = true; break; }
            // Boxes with any non-zero pixel push usedMax down to their bottom row; empty ones are
            // listed for repointing after packing.
            if (used) { if (gy + gh > usedMax) usedMax = gy + gh; }
            else cleared.Add(i);
        }
        // Cells not reachable from the kept code points go to ReuseGlyphs, with new glyphs placed
        // from two rows below the lowest used pixel.
        int[] availCells = Enumerable.Range(0, ct).Where(i => !keep.Contains(i)).ToArray();
        var patchedFont = MadMaxFont.ReuseGlyphs(font, byH, availCells, usedMax + 2, out string manReuse);

        // Each empty kept glyph gets UVs for a box of its own size at column 1000 on the bottom
        // edge, e.g. w 10, h 20 gives u 1000/1024..1010/1024 and v 492/512..1.
        foreach (int i in cleared)
        {
            int b = records + i * 24;
            int w = patchedFont[b + 16], h = patchedFont[b + 17];
            Buffer.BlockCopy(BitConverter.GetBytes(1000f / 1024), 0, patchedFont, b, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((512 - h) / 512f), 0, patchedFont, b + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((1000 + w) / 1024f), 0, patchedFont, b + 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(1f), 0, patchedFont, b + 12, 4);
        }
        // The rebuilt font is appended to game0.arc as an uncompressed entry.
        ArcPatcher.Put(tab, arc, fontHash, patchedFont);
        prog(25);

        // translations -> string banks in game0.arc
        log("جارٍ تطبيق النصوص العربية...", false);
        // translations.json is a flat object from original text to translated text; MaxJsonLength
        // is raised so a large file deserializes.
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        var d = (Dictionary<string, object>)ser.DeserializeObject(Encoding.UTF8.GetString(files["translations.json"]));
        var tr = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in d) tr[kv.Key] = (string)kv.Value;

        uint firstHash = Convert.ToUInt32("1F79A85C", 16);
        // Banks are read through the backup tab copy; this first bank is rebuilt and written even
        // when nothing in it matched.
        byte[] firstSarc = ArchiveReader.Read(stringsBak, arc, firstHash);
        string[] firstStrs = StringLookup.Read(firstSarc);
        int total = 0;
        for (int i = 0; i < firstStrs.Length; i++)
        {
            if (firstStrs[i] == null) continue;
            string ar;
            if (!tr.TryGetValue(firstStrs[i], out ar)) continue;
            // Translations over 60 characters wrap at 55 characters; the same 60 and 55 are passed to
            // SlInjector.Run.
            int wrap = ar.Length > 60 ? 55 : 0;
            firstStrs[i] = ArabicGlyphSet.ToGameText(ar, wrap, firstStrs[i]);
            total++;
        }
        ArcPatcher.Put(tab, arc, firstHash, StringLookup.Rebuild(firstSarc, firstStrs));

        // The other banks are optional: missing ones are skipped and only banks with at least one
        // match are rewritten.
        foreach (string hash in new string[] { "259C84BA", "7CF26B32",
                        "E96F1D79", "641C9448", "49EAA4E5", "A361595F", "F6828AC9" })
        {
            uint hv = Convert.ToUInt32(hash, 16);
            byte[] sarc = ArchiveReader.Read(stringsBak, arc, hv);
            if (sarc == null) continue;
            string[] strs = StringLookup.Read(sarc);
            int n = 0;
            for (int i = 0; i < strs.Length; i++)
            {
                if (string.IsNullOrEmpty(strs[i])) continue;
                string ar;
                if (!tr.TryGetValue(strs[i], out ar)) continue;
                int wrap = ar.Length > 60 ? 55 : 0;
                strs[i] = ArabicGlyphSet.ToGameText(ar, wrap, strs[i]);
                n++;
            }
            if (n > 0) { ArcPatcher.Put(tab, arc, hv, StringLookup.Rebuild(sarc, strs)); total += n; }
        }

        prog(40);
        log("جارٍ تطبيق الترجمة على المهمات (قد يستغرق عدة دقائق)...", false);
        // Jobs are grouped per archive, then per SARC hash, so SlInjector gets one job per
        // container listing its names; it reads through the backed-up tab and writes the live one.
        var byArc = jobs.GroupBy(j => j.Arc).ToList();
        int done = 0;
        foreach (var gArc in byArc)
        {
            string ap = Arc(game, gArc.Key);
            var ajList = new List<SlInjector.Job>();
            foreach (var gh in gArc.GroupBy(x => x.Sarc))
            {
                var aj = new SlInjector.Job();
                aj.Sarc = Convert.ToUInt32(gh.Key, 16);
                foreach (var j in gh) aj.Names.Add(j.Name);
                ajList.Add(aj);
            }
            string tabBak = Path.Combine(bak, BakTabName(gArc.Key));
            log("  " + SlInjector.Run(ap, tabBak, Path.ChangeExtension(ap, ".tab"), ajList, tr, 60, 55), false);
            done++;
            // Progress spans 40..98 over the archives, e.g. with 3 archives the first finishes at
            // 40 + 58/3 = 59 under integer division.
            prog(40 + done * 58 / byArc.Count);
        }
        log(string.Format("تمت ترجمة {0} نصاً.", total), false);
        prog(100);
        return true;
    }
}
