using System.Globalization;

namespace Keystone.Tests;

public class ScancodeMapTests
{
    [Fact]
    public void OnlyThePlainEverywhereRulesOfAProfileQualify()
    {
        var db = Temp.Db();
        var id = db.Profiles()[0].Id;
        var rules = Recipes.All.SelectMany(r => r.Build()).ToList();   // layers, tap-or-hold, mouse, shortcuts, full screen
        var off = new Rule { Trigger = new Chord(87), Action = Act.Nothing(), Enabled = false };
        var only = new Rule { Trigger = new Chord(70), Action = Act.ToKey(1), Scope = ScopeMode.Only, Apps = [new AppMatch { Exe = "a.exe" }] };
        rules.AddRange([off, only, new Rule { Trigger = new Chord(58), Action = Act.ToKey(29) }]);
        db.SaveRules(id, rules);

        Assert.Equal([new MapPair(58, 1), new MapPair(29, 56), new MapPair(56, 29), new MapPair(338, 0)],
            ScancodeMap.Eligible(db.Rules(id)));
    }

    [Fact]
    public void AMapOfRemapsExtendedKeysAndASwitchedOffKeyParsesBack()
    {
        List<MapPair> pairs = [new(58, 29), new(347, 0), new(312, 285), new(0x145, 0x45)];
        var value = ScancodeMap.Value(pairs);
        Assert.Equal([0, 0, 0, 0, 0, 0, 0, 0, 5, 0, 0, 0, 0x1D, 0, 0x3A, 0], value[..16]);
        Assert.Equal([0, 0, 0x5B, 0xE0], value[16..20]);
        Assert.Equal(pairs, ScancodeMap.Parse(value));
        Assert.Empty(ScancodeMap.Parse(null));
    }

    [Fact]
    public void TheRestartNoteFollowsTheTimeAsThePageWritesItInAnyCulture()
    {
        var was = CultureInfo.CurrentCulture;
        try
        {
            foreach (var name in new[] { "fi-FI", "th-TH", "ar-SA" })
            {
                CultureInfo.CurrentCulture = new CultureInfo(name);
                var booted = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
                Assert.True(ScancodeMap.RestartPending(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")), name);
                Assert.False(ScancodeMap.RestartPending(booted.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ssZ")), name);
            }
        }
        finally { CultureInfo.CurrentCulture = was; }
    }
}
