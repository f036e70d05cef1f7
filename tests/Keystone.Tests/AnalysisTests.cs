namespace Keystone.Tests;

public class AnalysisTests
{
    static Rule Map(int from, int mods, Act act) => new() { Trigger = new Chord(from, mods), Action = act };

    [Theory]
    [InlineData(339, 3)]   // Ctrl+Alt+Del
    [InlineData(38, 8)]    // Win+L
    [InlineData(513, 0)]   // the left button on its own
    [InlineData(528, 0)]   // the wheel on its own
    public void RefusesWhatWindowsKeepsOrWhatWouldLeaveNoWayToClickOrScroll(int code, int mods)
        => Assert.NotNull(Analysis.Invalid(Map(code, mods, Act.ToKey(30))));

    [Fact]
    public void RefusesAnIncompleteActionOrAHeldTriggerWithModifiers()
    {
        Assert.NotNull(Analysis.Invalid(Map(30, 0, new Act { Kind = ActKind.TapHold, Tap = Act.ToKey(1) })));
        Assert.NotNull(Analysis.Invalid(new Rule { Trigger = new Chord(30, 1), TriggerKind = TriggerKind.Hold, Action = Act.ToKey(31) }));
        Assert.Null(Analysis.Invalid(Map(528, 1, Act.ToKey(13, 1))));
    }

    [Fact]
    public void WarnsAboutADuplicateInTheSamePlaceButNotInAnother()
    {
        var first = Map(58, 0, Act.ToKey(1));
        first.Id = 1;
        var again = Map(58, 0, Act.ToKey(29));
        Assert.Contains(Analysis.ForRule(again, [first]), w => w.Serious && w.Text.Contains("Another rule already uses"));

        first.Scope = ScopeMode.Only;
        first.Apps = [new AppMatch { Exe = "code.exe" }];
        again.Scope = ScopeMode.Except;
        again.Apps = [new AppMatch { Exe = "code.exe" }];
        Assert.DoesNotContain(Analysis.ForRule(again, [first]), w => w.Text.Contains("Another rule already uses"));
    }

    [Fact]
    public void WarnsWhenTheLastWayToTypeALetterGoes()
    {
        var aToB = Map(30, 0, Act.ToKey(48));
        Assert.Contains(Analysis.ForRule(aToB, []), w => w.Serious && w.Text.Contains("the letter A"));
        var bToA = Map(48, 0, Act.ToKey(30));
        Assert.DoesNotContain(Analysis.ForRule(aToB, [bToA]), w => w.Text.Contains("the letter A"));
    }

    [Fact]
    public void RiskyIsSwitchingOffALetterEverywhereNotAHarmlessRemap()
    {
        Assert.True(Analysis.Risky([], [Map(30, 0, Act.Nothing())]));
        Assert.False(Analysis.Risky([], [Map(338, 0, Act.Nothing())]));
        Assert.False(Analysis.Risky([], [Map(58, 0, Act.ToKey(1))]));
    }
}
