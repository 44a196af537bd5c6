using AiWorker.Core.Analysis;
using AiWorker.Core.Domain;

namespace AiWorker.Tests.Core;

public class RuleEngineTests
{
    [Fact]
    public void Interpret_reads_domain_and_action_and_describes_the_rule()
    {
        var d = RuleEngine.Interpret("Maile z domeny Urzad.GOV.pl to nie spam", null, null);
        Assert.Equal((RuleScope.Domain, "urzad.gov.pl", RuleAction.NotPhishing), (d.Scope, d.ScopeValue, d.Actions));
        Assert.Equal("Maile z domeny urzad.gov.pl: to nie phishing ani spam.", d.Summary);
        Assert.Equal(RuleAction.IgnoreExternal, RuleEngine.Interpret("Nie zwracaj uwagi, że mail jest z zewnątrz", "a@b.pl", null).Actions);
    }

    [Fact]
    public void Interpret_low_beats_important_and_falls_back_to_the_mail_sender()
    {
        var d = RuleEngine.Interpret("To ważne, ale w sumie nieistotne", "Jan@X.pl", "Temat");
        Assert.Equal((RuleScope.Sender, "jan@x.pl", RuleAction.MarkLow), (d.Scope, d.ScopeValue, d.Actions));
    }

    [Fact]
    public void Interpret_all_mails_wording_narrows_to_this_domain_only_with_a_sender()
    {
        var withSender = RuleEngine.Interpret("Zawsze dodawaj do kalendarza maile z tej firmy", "a@b.urzad.pl", null);
        Assert.Equal((RuleScope.Domain, "b.urzad.pl", RuleAction.AddToCalendar), (withSender.Scope, withSender.ScopeValue, withSender.Actions));
        var alone = RuleEngine.Interpret("Zawsze dodawaj do kalendarza maile z tej firmy", null, null);
        Assert.Equal((RuleScope.Global, null), (alone.Scope, alone.ScopeValue));
        Assert.Equal("Wszystkie maile: polecenie przekazywane modelowi AI jako Twoja preferencja.",
            RuleEngine.Describe(RuleScope.Global, null, RuleAction.None));
    }

    [Fact]
    public void Matches_domain_with_subdomains_and_subject_without_diacritics()
    {
        Assert.True(RuleEngine.Matches(RuleScope.Domain, "@urzad.gov.pl", "Jan@Mail.Urzad.gov.pl", null));
        Assert.False(RuleEngine.Matches(RuleScope.Domain, "urzad.gov.pl", "jan@noturzad.gov.pl", null));
        Assert.True(RuleEngine.Matches(new UserRule { Scope = RuleScope.SubjectContains, ScopeValue = "Faktura zaliczkowa" }, null, "RE: FAKTURA ZALICZKOWĄ nr 5".Replace("Ą", "A")));
        Assert.False(RuleEngine.Matches(new UserRule { Scope = RuleScope.Global, Enabled = false }, "a@b.pl", "x"));
    }

    [Fact]
    public void ParseModel_keeps_only_non_importance_keyword_actions_and_falls_back_on_bad_json()
    {
        var fallback = new RuleDraft("t", RuleScope.Sender, "a@b.pl", RuleAction.NotPhishing | RuleAction.MarkLow, "s");
        var d = RuleEngine.ParseModel("""Oto reguła: {"scope":"domain","scope_value":"@X.PL","actions":["cos_innego"],"summary":"-"}""", fallback);
        Assert.Equal((RuleScope.Domain, "x.pl", RuleAction.NotPhishing), (d.Scope, d.ScopeValue, d.Actions));
        Assert.Same(fallback, RuleEngine.ParseModel("model niedostępny", fallback));
    }

    [Fact]
    public void Apply_mark_low_after_mark_important_leaves_the_mail_low()
    {
        var r = new AnalysisResult { NeedsReply = true, Urgency = 7, Importance = "wazne" };
        RuleEngine.Apply(r, RuleAction.MarkImportant | RuleAction.MarkLow);
        Assert.Equal(("malo_istotne", false, 0), (r.Importance, r.NeedsReply, r.Urgency));
    }
}
