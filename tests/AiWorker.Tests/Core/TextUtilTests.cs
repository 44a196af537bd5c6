using AiWorker.Core.Analysis;

namespace AiWorker.Tests.Core;

public class TextUtilTests
{
    [Fact]
    public void Fold_lowercases_and_drops_polish_diacritics_keeping_length()
    {
        const string s = "Zażółć GĘŚLĄ jaźń, Łódź!";
        Assert.Equal("zazolc gesla jazn, lodz!", TextUtil.Fold(s));
        Assert.Equal("", TextUtil.Fold(null));
    }

    [Theory]
    [InlineData("RE: Fwd: PD: Odp:  Faktura  nr 5", "Faktura nr 5")]
    [InlineData("re[2]: FW:Spotkanie", "Spotkanie")]
    [InlineData("Refaktoryzacja: plan", "Refaktoryzacja: plan")]
    [InlineData(null, "")]
    public void NormalizeSubject_strips_repeated_reply_and_forward_prefixes(string? subject, string expected) =>
        Assert.Equal(expected, TextUtil.NormalizeSubject(subject));
}
