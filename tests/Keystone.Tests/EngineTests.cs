namespace Keystone.Tests;

/// <summary>The remapping jobs, each through an engine started over saved rules. One class, so they
/// never share Windows' stand-in at the same time.</summary>
public class EngineTests
{
    const int Caps = 58, Esc = 1, A = 30, B = 48, C = 46, J = 36, Space = 57, LCtrl = 29, LShift = 42, RShift = 54;
    static Rule R(int code, Act act, int mods = 0) => new() { Id = Recipes.TempId(), Trigger = new Chord(code, mods), Action = act };

    [Fact]
    public void AKeyBecomesAnotherKeyAShortcutOrNothing()
    {
        using var rig = new Rig(R(Caps, Act.ToKey(Esc)), R(A, Act.ToKey(C, 1)), R(338, Act.Nothing())).Start();
        Assert.True(Rig.Tap(Caps));
        Assert.Equal(["Esc ↓", "Esc ↑"], Rig.Sent());
        Assert.True(Rig.Tap(A));
        Assert.Equal(["Left Ctrl ↓", "C ↓", "C ↑", "Left Ctrl ↑"], Rig.Sent());
        Assert.True(Rig.Tap(338));
        Assert.False(Rig.Tap(B));
        Assert.Empty(Rig.Sent());
    }

    [Fact]
    public void MouseSideButtonCopiesAndCtrlWheelIsRemapped()
    {
        var rules = Recipes.All[5].Build();
        rules.Add(R(Keys.Mouse.WheelUp, Act.ToKey(329), mods: 1));
        using var rig = new Rig([.. rules]).Start();
        Assert.True(Rig.Mouse(Native.WM_XBUTTONDOWN, Native.XBUTTON1) & Rig.Mouse(Native.WM_XBUTTONUP, Native.XBUTTON1));
        Assert.Equal(["Left Ctrl ↓", "C ↓", "C ↑", "Left Ctrl ↑"], Rig.Sent());

        Assert.False(Rig.Mouse(Native.WM_MOUSEWHEEL, 120));
        Assert.False(Rig.Key(LCtrl));
        Assert.True(Rig.Mouse(Native.WM_MOUSEWHEEL, 120));
        Assert.Equal(["Left Ctrl ↑", "Page Up ↓", "Page Up ↑", "Left Ctrl ↓"], Rig.Sent());
    }

    [Fact]
    public void CapsLockIsEscTappedCtrlHeldAndCtrlWithAnotherKey()
    {
        using var rig = new Rig([.. Recipes.All[0].Build()]).Start();
        Rig.Tap(Caps);
        Assert.Equal(["Esc ↓", "Esc ↑"], Rig.Sent());

        Assert.True(Rig.Key(Caps));
        Assert.True(Rig.Within(() => Rig.Sent() is ["Left Ctrl ↓"]));
        Rig.Key(Caps, up: true);
        Assert.Equal(["Left Ctrl ↑"], Rig.Sent());

        Rig.Key(Caps);
        Assert.False(Rig.Key(A));
        Assert.Equal(["Left Ctrl ↓"], Rig.Sent());
        Rig.Key(A, up: true);
        Rig.Key(Caps, up: true);
        Assert.Equal(["Left Ctrl ↑"], Rig.Sent());
    }

    [Fact]
    public void SpaceHeldWithJIsLeftAndATapOfSpaceIsASpace()
    {
        using var rig = new Rig([.. Recipes.All[2].Build()]).Start();
        Rig.Key(Space);
        Assert.True(Rig.Tap(J));
        Rig.Key(Space, up: true);
        Assert.Equal(["Left ↓", "Left ↑"], Rig.Sent());
        Rig.Tap(Space);
        Assert.Equal(["Space ↓", "Space ↑"], Rig.Sent());
        Assert.False(Rig.Tap(J));
    }

    [Fact]
    public void DoubleTapAndHeldDownTriggers()
    {
        var twice = R(A, Act.ToKey(B));
        twice.TriggerKind = TriggerKind.DoubleTap;
        var held = R(C, Act.ToKey(Esc));
        held.TriggerKind = TriggerKind.Hold;
        held.TimingMs = 250;
        var layer = R(Space, new Act { Kind = ActKind.Layer, LayerName = "L", Tap = Act.ToKey(Space) });
        var twiceInLayer = R(A, Act.ToKey(Esc));
        twiceInLayer.TriggerKind = TriggerKind.DoubleTap;
        twiceInLayer.LayerId = layer.Id;
        using var rig = new Rig(twice, held, layer, twiceInLayer).Start();

        Assert.False(Rig.Tap(A));
        Assert.True(Rig.Tap(A));
        Assert.Equal(["B ↓", "B ↑"], Rig.Sent());
        Rig.Key(Space);
        Assert.False(Rig.Tap(A));
        Assert.True(Rig.Tap(A));
        Rig.Key(Space, up: true);
        Assert.Equal(["Esc ↓", "Esc ↑"], Rig.Sent());

        Rig.Tap(C);
        Assert.Equal(["C ↓", "C ↑"], Rig.Sent());
        Rig.Key(C);
        Assert.True(Rig.Within(() => Rig.Sent() is ["Esc ↓"]));
    }

    [Fact]
    public void AProgramsOwnRuleActsOnlyWhileThatProgramIsInFront()
    {
        var (pid, exe) = Rig.Other();
        var only = R(Caps, Act.ToKey(Esc));
        only.Scope = ScopeMode.Only;
        only.Apps = [new AppMatch { Exe = exe }];
        using var rig = new Rig(only).Start();
        Assert.False(Rig.Tap(Caps));
        Rig.Front(0x20, pid);
        Assert.True(Rig.Tap(Caps));
        Assert.Equal(["Esc ↓", "Esc ↑"], Rig.Sent());
    }

    [Fact]
    public void AProfileSwitchesByItsShortcutAndWhileItsProgramIsInFront()
    {
        var (pid, exe) = Rig.Other();
        using var rig = new Rig();
        var games = new Profile { Name = "Games", Hotkey = new Chord(34, 1) };
        rig.Db.SaveProfile(games);
        rig.Db.SaveRules(games.Id, [R(Caps, Act.ToKey(Esc))]);
        var byShortcut = new Profile { Name = "Chat", AutoApps = [new AppMatch { Exe = exe }] };
        rig.Db.SaveProfile(byShortcut);
        rig.Start();
        long picked = 0;
        var switches = new List<(string, bool)>();
        rig.Engine.ManualPicked += id => picked = id;
        rig.Engine.ProfileSwitched += (name, auto) => { lock (switches) switches.Add((name, auto)); };

        Assert.False(Rig.Tap(Caps));
        Rig.Key(LCtrl);
        Assert.True(Rig.Tap(34));
        Rig.Key(LCtrl, up: true);
        Assert.Equal(games.Id, picked);
        Assert.True(Rig.Tap(Caps));

        Rig.Front(0x30, pid);
        Assert.True(Rig.Within(() => rig.Engine.ActiveProfileName == "Chat"));
        Rig.Front(0x10, 0);
        Assert.True(Rig.Within(() => rig.Engine.ActiveProfileName == "Games"));
        lock (switches) Assert.Equal([("Games", false), ("Chat", true), ("Games", true)], switches);
    }

    [Fact]
    public void ThePauseShortcutStopsAndRestartsRemapping()
    {
        using var rig = new Rig(R(Caps, Act.ToKey(Esc)));
        var s = rig.Db.LoadSettings();
        s.PauseHotkey = new Chord(25, 3);
        rig.Db.SaveSettings(s);
        rig.Start();

        void Pause() { Rig.Key(LCtrl); Rig.Key(56); Assert.True(Rig.Tap(25)); Rig.Key(56, up: true); Rig.Key(LCtrl, up: true); }
        Pause();
        Assert.True(rig.Engine.Paused);
        Assert.False(Rig.Tap(Caps));
        Pause();
        Assert.False(rig.Engine.Paused);
        Assert.True(Rig.Tap(Caps));
    }

    [Fact]
    public void TheEmergencyCombinationLeavesEveryKeyUntouched()
    {
        using var rig = new Rig(R(Caps, Act.ToKey(Esc))).Start();
        bool raised = false;
        rig.Engine.Emergency += () => raised = true;
        Rig.Key(LShift);
        Rig.Key(RShift);
        for (int i = 0; i < 3; i++) Rig.Tap(Esc);
        Rig.Key(RShift, up: true);
        Rig.Key(LShift, up: true);
        Assert.True(Rig.Within(() => raised));
        Assert.False(Rig.Tap(Caps));
        Assert.Empty(Rig.Sent());
    }

    [Fact]
    public void OneShotActionsTypeTextPlayASequenceAndPressAMediaKey()
    {
        var steps = new List<Step> { new() { Key = new Chord(31, 1) }, new() { Kind = "wait", Ms = 10 }, new() { Kind = "text", Text = "x" } };
        using var rig = new Rig(R(59, new Act { Kind = ActKind.Text, Target = "hi" }),
            R(60, new Act { Kind = ActKind.Sequence, Steps = steps }),
            R(61, new Act { Kind = ActKind.Media, Op = "play" })).Start();
        Assert.True(Rig.Tap(59));
        Assert.Equal(["h", "i"], Rig.SentWithin(2));
        Rig.Tap(60);
        Assert.Equal(["Left Ctrl ↓", "S ↓", "S ↑", "Left Ctrl ↑", "x"], Rig.SentWithin(5));
        Rig.Tap(61);
        Assert.Equal(["vk B3 ↓", "vk B3 ↑"], Rig.Sent());
    }

    [Fact]
    public void UseCountsAreWrittenWhenCounting()
    {
        var rule = R(Caps, Act.ToKey(Esc));
        using var rig = new Rig(rule).Start();
        Rig.Tap(Caps);
        Rig.Tap(Caps);
        rig.Engine.Stop();
        Assert.Equal(2, rig.Db.Usage()[rule.Id].Total);
    }

    [Fact]
    public void TheKeyTesterReportsWhatWouldHappenAndSendsNothing()
    {
        var rules = Recipes.All[0].Build();
        rules.Add(R(338, Act.Nothing()));
        using var rig = new Rig([.. rules]);
        rig.Start(dry: true);
        Rig.Front(0x40, (uint)Environment.ProcessId);
        var lines = new List<TesterLine>();
        rig.Engine.Tested += lines.Add;

        Rig.Tap(Caps);
        Rig.Key(338);
        Rig.Key(A);
        Assert.Equal(["waiting to see: tap or hold", "Esc ↓  Esc ↑", "nothing: switched off", "unchanged"], lines.Select(l => l.Result));
        Assert.Equal("Caps Lock", lines[0].Key);
        Assert.Empty(Rig.Sent());
    }
}
