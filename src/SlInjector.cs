/*
 * Rewrites translated rows inside SARC string tables and stores the repacked SARCs by appending
 * them to the archive. A separate table file locates each SARC by hash, through a directory of
 * chunk offsets and a footer of 16-byte records. Run parses that table once, edits its bytes in
 * memory while handling each job, and writes it back after all jobs are done. The archive's
 * existing bytes are never rewritten, because each changed SARC goes to a new aligned offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

public static class SlInjector
{
    /// <summary>
    /// Sarc is the hash looked up in the table's footer and directory. Names lists the members of
    /// that SARC whose string tables are edited.
    /// </summary>
    public class Job { public string Arc; public uint Sarc; public List<string> Names = new List<string>(); }

    // Writes Arabic text into the string tables of every SARC listed in the jobs. Appends
    // recompressed containers to the end of the archive and patches the footer and directory
    // of the live table, so existing data never moves. Returns a one-line summary for the log.
    public static string Run(string arcPath, string origTabPath, string liveTabPath,
        List<Job> jobs, Dictionary<string, string> map, int wrapOver, int wrapAt)
    {
        // Layout: align, directory count n, then n blocks of hash, entry count and 8-byte entries,
        // each holding an unpacked chunk offset followed by that chunk's offset in the packed
        // data.
        byte[] tab = File.ReadAllBytes(liveTabPath);
        uint align = BitConverter.ToUInt32(tab, 0);
        int n = BitConverter.ToInt32(tab, 4);
        var dirPos = new Dictionary<uint, int>();
        var dirCount = new Dictionary<uint, int>();
        int p = 8;
        for (int i = 0; i < n; i++)
        {
            uint hash = BitConverter.ToUInt32(tab, p);
            int cnt = BitConverter.ToInt32(tab, p + 4);
            p += 8;
            // Points past the block header, at the block's first 8-byte entry.
            dirPos[hash] = p;
            dirCount[hash] = cnt;
            p += 8 * cnt;
        }
        var footer = new Dictionary<uint, int>();
        // Footer records follow the directory. Trailing bytes shorter than 16 are ignored, and
        // only the first record per hash is kept.
        for (int f = p; f + 16 <= tab.Length; f += 16)
        {
            uint hash = BitConverter.ToUInt32(tab, f);
            if (!footer.ContainsKey(hash)) footer[hash] = f;
        }

        int containers = 0, strings = 0, tables = 0;
        using (var fs = new FileStream(arcPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
        foreach (Job job in jobs)
        {
            // Hashes without a footer record are skipped and not counted.
            if (!footer.ContainsKey(job.Sarc)) continue;
            byte[] u = ArchiveReader.Read(origTabPath, arcPath, job.Sarc);
            bool dirty = false;
            foreach (string name in job.Names)
            {
                byte[] member = Sarc.GetEntry(u, name);
                if (member == null) continue;
                string[] rows = StringLookup.Read(member);
                int hits = 0;
                // A row is matched by its whole text. Null rows are left alone.
                for (int i = 0; i < rows.Length; i++)
                    if (rows[i] != null && map.TryGetValue(rows[i], out string ar))
                    {
                        // lines longer than wrapOver wrap at wrapAt; the original row supplies
                        // the format directives
                        rows[i] = ArabicGlyphSet.ToGameText(ar, ar.Length > wrapOver ? wrapAt : 0, rows[i]); hits++;
                    }
                if (hits == 0) continue;
                u = Sarc.ReplaceEntry(u, name, StringLookup.Rebuild(member, rows), out int _);
                dirty = true; tables++; strings += hits;
            }
            if (!dirty) continue;
            // Without a directory block, the whole SARC is one chunk starting at 0.
            uint[] offsets = { 0 };
            if (dirPos.TryGetValue(job.Sarc, out int dp))
            {
                offsets = new uint[dirCount[job.Sarc]];
                for (int i = 0; i < offsets.Length; i++) offsets[i] = BitConverter.ToUInt32(tab, dp + 8 * i);
            }
            var blob = new MemoryStream();
            var packedOffs = new uint[offsets.Length];
            // Each chunk becomes its own deflate stream. Offsets {0, 0x8000} with a 0x9000-byte
            // SARC give chunks 0–0x8000 and 0x8000–0x9000.
            for (int i = 0; i < offsets.Length; i++)
            {
                packedOffs[i] = (uint)blob.Length;
                int a = (int)offsets[i];
                int b = i + 1 < offsets.Length ? (int)offsets[i + 1] : u.Length;
                using (var z = new DeflateStream(blob, CompressionLevel.Optimal, true))
                    z.Write(u, a, b - a);
            }
            byte[] bytes = blob.ToArray();
            // Rounds the append point up to a multiple of align, which must be non-zero: align 0x800
            // and length 0x1234 give 0x1800.
            long off = (fs.Length + align - 1) / align * align;
            // Footer offsets and lengths are 32-bit, so the appended data must end within uint
            // range.
            if (off + bytes.Length > uint.MaxValue)
                throw new Exception("arc too large: " + arcPath);
            fs.SetLength(off);
            fs.Seek(off, SeekOrigin.Begin);
            fs.Write(bytes, 0, bytes.Length);
            int fp = footer[job.Sarc];
            Buffer.BlockCopy(BitConverter.GetBytes((uint)off), 0, tab, fp + 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)bytes.Length), 0, tab, fp + 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((uint)u.Length), 0, tab, fp + 12, 4);
            // Single-chunk containers are located by their footer record alone.
            if (offsets.Length > 1)
                for (int i = 0; i < offsets.Length; i++)
                    Buffer.BlockCopy(BitConverter.GetBytes(packedOffs[i]), 0, tab, dp + 8 * i + 4, 4);
            containers++;
        }
        // If an exception stops the loop, bytes already appended stay in the archive while the
        // table file keeps its old contents.
        File.WriteAllBytes(liveTabPath, tab);
        return string.Format("{0}: {1} containers, {2} tables, {3} strings", Path.GetFileName(arcPath), containers, tables, strings);
    }
}
