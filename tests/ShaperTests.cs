using System.Linq;
using Xunit;

public class ShaperTests
{
    [Fact]
    public void ToGameTextGivesCustomCodesInVisualOrderWithIconsDirectivesAndWraps()
    {
        // By hand from the Letters table: alef final 0x70E, beh medial 0x712, hah initial 0x723,
        // reh final 0x72E, meem initial 0x763, read from the left.
        Assert.Equal("\u070E\u0712\u0723\u072E\u0763", ArabicGlyphSet.ToGameText("مرحبا"));
        // Lam with alef madda is one ligature, coded after the other three lam-alef pairs.
        Assert.Equal("\u077B", ArabicGlyphSet.ToGameText("لآ"));
        Assert.Equal(ArabicGlyphSet.ToGameText("للتأكيد") + " \u0002A " + ArabicGlyphSet.ToGameText("اضغط"),
                     ArabicGlyphSet.ToGameText("اضغط \u0002A للتأكيد"));
        // The directives are put back in the English order, by position.
        Assert.Equal("%s " + ArabicGlyphSet.ToGameText("وقود") + " %d " + ArabicGlyphSet.ToGameText("لدى"),
                     ArabicGlyphSet.ToGameText("لدى %s وقود %d", 0, "%s has %d"));
        string text = "قد سيارتك عبر الأرض القاحلة، واجمع الخردة من الحطام، وقم بتطوير سيارتك قبل وصول العاصفة.";
        string[] lines = ArabicGlyphSet.ToGameText(text, 55).Split('\n');
        Assert.True(lines.Length == 2 && lines.All(l => l.Length <= 55));
        Assert.EndsWith(ArabicGlyphSet.ToGameText("قد سيارتك"), lines[0]);
        Assert.Equal(ArabicGlyphSet.ToGameText(text), ArabicGlyphSet.ToGameText(text, 0));
    }

    [Fact]
    public void LettersJoinByTheirNeighbours()
    {
        Assert.Equal("\uFE90\uFE92\uFE91", ArabicShaper.VisualWrapped("ببب", 0));
        // Dal joins only the letter before it; hamza joins neither side.
        Assert.Equal("\uFE8F\uFEA9", ArabicShaper.VisualWrapped("دب", 0));
        Assert.Equal("\uFEAA\uFE91", ArabicShaper.VisualWrapped("بد", 0));
        Assert.Equal("\uFE8F\uFE80\uFE8F", ArabicShaper.VisualWrapped("بءب", 0));
        Assert.Equal("\uFE8F \uFE8F", ArabicShaper.VisualWrapped("ب ب", 0));
    }

    [Fact]
    public void LamAlefBecomesOneLigature()
    {
        Assert.Equal("\uFEFB", ArabicShaper.VisualWrapped("لا", 0));
        Assert.Equal("\uFE8F\uFEF7", ArabicShaper.VisualWrapped("لأب", 0));
        Assert.Equal("\uFEFA\uFE91", ArabicShaper.VisualWrapped("بلإ", 0));
        Assert.Equal("\uFEF5", ArabicShaper.VisualWrapped("لآ", 0));
    }

    [Fact]
    public void LatinWordsNumbersAndDirectivesKeepTheirOrder()
    {
        Assert.Equal("\uFE8F Big Car 3.5 %d \uFE83", ArabicShaper.VisualWrapped("أ Big Car 3.5 %d ب", 0));
        Assert.Equal("(\uFE9D) \uFE8F", ArabicShaper.VisualWrapped("ب (ج)", 0));
        Assert.Equal("\uFE9D \uE100 \uFE8F", ArabicShaper.VisualWrapped("ب \uE100 ج", 0));
    }

    [Fact]
    public void WrapBreaksAtSpacesAndKeepsBreaks()
    {
        Assert.Equal("aa bb\ncc dd", ArabicShaper.VisualWrapped("aa bb cc dd", 5));
        Assert.Equal("aaaaaaa\nbb", ArabicShaper.VisualWrapped("aaaaaaa bb", 5));
        Assert.Equal("aa\nbb cc", ArabicShaper.VisualWrapped("aa\nbb cc", 0));
        Assert.Equal("\uFE8F\n\uFE9D", ArabicShaper.VisualWrapped("ب\nج", 0));
    }
}
