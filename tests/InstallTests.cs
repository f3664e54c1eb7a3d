/*
 * Runs the installer end to end on temporary game folders. It checks that every glyph gets its own
 * inked atlas cell and that text banks hold translated game text while untranslated entries keep
 * their English. It also checks that a second install leaves files byte-identical and that Remove
 * restores the original bytes. Separate tests cover ArcPatcher.Replace and failure when the font
 * entry is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class InstallTests
{
    internal static string NewGame()
    {
        // Each call makes a new uniquely named folder under the temp path; nothing deletes it.
        string game = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        StandInGame.Write(game);
        return game;
    }

    static string Game(string game, string file) { return Path.Combine(game, "patch_win64", file); }

    static Dictionary<string, byte[]> Files(string game)
    {
        // Snapshot of file name to bytes, top level of patch_win64 only.
        return Directory.GetFiles(Path.Combine(game, "patch_win64")).ToDictionary(Path.GetFileName, File.ReadAllBytes);
    }

    /// <summary>
    /// Reads an entry by hash from the .tab/.arc pair; with a member, the entry is a Sarc container
    /// and that member is extracted before decoding.
    /// </summary>
    static string[] Strings(string game, string arc, uint hash, string member = null)
    {
        byte[] b = ArchiveReader.Read(Game(game, arc + ".tab"), Game(game, arc + ".arc"), hash);
        return StringLookup.Read(member == null ? b : Sarc.GetEntry(b, member));
    }

    [Fact]
    public void InstallTranslatesTheGameTwiceAlikeAndRemoveRestoresIt()
    {
        string game = NewGame();
        var vanilla = Files(game);
        var errors = new List<string>();
        int progress = 0;
        // Only error-flagged messages are collected; the test expects none.
        Action<string, bool> log = (text, error) => { if (error) errors.Add(text); };
        Assert.True(MmInstall.Install(game, MainForm.Payload(), log, n => progress = n));
        Assert.Empty(errors);
        Assert.Equal(100, progress);
        Assert.True(MmInstall.Installed(game));

        // Every Arabic glyph has a cell of its own, its box inside the atlas and inked.
        byte[] font = ArchiveReader.Read(Game(game, "game0.tab"), Game(game, "game0.arc"), 0x13A635B8);
        int records = 4 + (int)BitConverter.ToUInt32(font, 0) + 16, ct = BitConverter.ToUInt16(font, records - 4);
        // Same layout as in GlyphTests; each custom code must map to a distinct cell below the
        // count.
        var cells = ArabicGlyphSet.Entries.Select(e => BitConverter.ToUInt16(font, records + ct * 24 + (e.Custom - 32) * 2)).ToList();
        Assert.All(cells, c => Assert.True(c < ct));
        Assert.Equal(cells.Count, cells.Distinct().Count());
        foreach (int c in cells)
        {
            // UVs are scaled back by 1024 and 512 and rounded to recover pixel positions.
            int b = records + c * 24, x = (int)Math.Round(BitConverter.ToSingle(font, b) * 1024), y = (int)Math.Round(BitConverter.ToSingle(font, b + 4) * 512);
            Assert.True(x + font[b + 16] <= 1000 && y + font[b + 17] <= 512);
            // At least one row of the box must hold a pixel of 128 or more.
            Assert.Contains(Enumerable.Range(0, font[b + 17]), r => font.Skip(132 + (y + r) * 1024 + x).Take(font[b + 16]).Any(v => v >= 128));
        }

        // Banks and mission tables hold the game text of a translation, and are unchanged elsewhere.
        string[] menu = Strings(game, "game0", 0x1F79A85C);
        Assert.Equal(ArabicGlyphSet.ToGameText("لعبة جديدة"), menu[0]);
        Assert.Equal(ArabicGlyphSet.ToGameText("اضغط \u0002A للتأكيد"), menu[5]);
        // Entries without a translation keep their English text.
        Assert.Equal("Credits", menu[3]);
        Assert.Equal("Version %s", menu[6]);
        string[] hud = Strings(game, "game0", 0x259C84BA);
        Assert.Equal(ArabicGlyphSet.ToGameText("الخردة: %d", 0, "Scrap: %d"), hud[0]);
        Assert.Contains('\n', hud[3]);
        // A bank with nothing translated comes through unchanged.
        Assert.Equal(new[] { "Build 1.0.4", "All rights reserved" }, Strings(game, "game0", 0x7CF26B32));
        Assert.Equal(new[] { ArabicGlyphSet.ToGameText("ابحث عن بئر الماء في الشمال."), "Objective updated", ArabicGlyphSet.ToGameText("اكتملت المهمة") },
                     Strings(game, "missions1", 0x5EC7A001, "text/m01_briefing.stl"));
        Assert.Equal(ArabicGlyphSet.ToGameText("دمر %d قوافل", 0, "Destroy %d convoys"), Strings(game, "missions1", 0x5EC7A001, "text/m01_objectives.stl")[0]);
        Assert.Equal(new[] { ArabicGlyphSet.ToGameText("اكتملت المهمة"), "Ambush!" }, Strings(game, "missions1", 0x5EC7A002, "text/m02_briefing.stl"));
        Assert.Equal(ArabicGlyphSet.ToGameText("اتبع القافلة."), Strings(game, "missions2", 0x5EC7B001, "text/m03_briefing.stl")[0]);

        // A second install over an installed game must produce the same file set and bytes.
        var first = Files(game);
        Assert.True(MmInstall.Install(game, MainForm.Payload(), log, n => { }));
        Assert.Equal(first.Keys.OrderBy(k => k), Files(game).Keys.OrderBy(k => k));
        foreach (var kv in Files(game)) Assert.True(kv.Value.SequenceEqual(first[kv.Key]), kv.Key);

        // Remove must restore exactly the original files, with nothing added or left changed.
        Assert.True(MmInstall.Remove(game, log));
        Assert.False(MmInstall.Installed(game));
        var now = Files(game);
        Assert.Equal(vanilla.Keys.OrderBy(k => k), now.Keys.OrderBy(k => k));
        foreach (var kv in vanilla) Assert.True(kv.Value.SequenceEqual(now[kv.Key]), kv.Key);
        Assert.Empty(errors);
    }

    [Fact]
    public void ReplaceRepointsAnExistingHashAndRefusesAnUnknownOne()
    {
        string game = NewGame(), tab = Game(game, "game0.tab"), arc = Game(game, "game0.arc");
        long length = new FileInfo(arc).Length;
        byte[] data = { 1, 2, 3, 4, 5 };
        ArcPatcher.Replace(tab, arc, 0x7CF26B32, data);
        Assert.Equal(data, ArchiveReader.Read(tab, arc, 0x7CF26B32));
        // Replace appends the data after padding the arc to a 16-byte boundary, e.g. length 100
        // becomes 112 + 5 = 117.
        Assert.Equal((length + 15) / 16 * 16 + data.Length, new FileInfo(arc).Length);

        byte[] before = File.ReadAllBytes(tab);
        // An unknown hash throws before the tab is written.
        Assert.Throws<Exception>(() => ArcPatcher.Replace(tab, arc, 0x12345678, data));
        Assert.Equal(before, File.ReadAllBytes(tab));
    }

    [Fact]
    public void InstallStopsWithAnErrorWhenTheFontIsMissing()
    {
        string game = NewGame(), tab = Game(game, "game0.tab");
        byte[] t = File.ReadAllBytes(tab);
        // Every 4-byte-aligned copy of the font hash is overwritten, so the font lookup cannot
        // find it.
        for (int i = 0; i + 4 <= t.Length; i += 4)
            if (BitConverter.ToUInt32(t, i) == 0x13A635B8) BitConverter.GetBytes(0x0BADF0A7u).CopyTo(t, i);
        File.WriteAllBytes(tab, t);
        var errors = new List<string>();
        // Install returns false, logs exactly one error and writes nothing to the tab.
        Assert.False(MmInstall.Install(game, MainForm.Payload(), (text, error) => { if (error) errors.Add(text); }, n => { }));
        Assert.Single(errors);
        Assert.Equal(t, File.ReadAllBytes(tab));
    }
}
