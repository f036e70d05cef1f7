using Microsoft.Data.Sqlite;

namespace Keystone.Tests;

public class DataTests
{
    [Fact]
    public void ProfilesAndRulesAreKeptInOrderWithLayersPointingAtTheirNewIds()
    {
        var db = Temp.Db();
        var coding = new Profile { Name = "Coding" };
        db.SaveProfile(coding);
        var rules = Recipes.All[2].Build();                  // the arrow-key layer: a layer and six rules inside it
        rules.Insert(0, new Rule { Id = Recipes.TempId(), Trigger = new Chord(58), Action = Act.ToKey(1) });
        db.SaveRules(coding.Id, rules);

        Assert.Equal(["Default", "Coding"], db.Profiles().Select(p => p.Name));
        var back = db.Rules(coding.Id);
        Assert.Equal([58, 57, 23, 36, 37, 38, 22, 24], back.Select(r => r.Trigger.Code));
        Assert.All(back, r => Assert.True(r.Id > 0));
        Assert.All(back.Skip(2), r => Assert.Equal(back[1].Id, r.LayerId));

        Assert.True(db.DeleteProfile(coding.Id));
        Assert.False(db.DeleteProfile(db.Profiles().Single().Id));
    }

    [Fact]
    public void UseCountsAddUpPerDayAndShowThisWeekAndInAll()
    {
        var file = Temp.File();
        var db = new Db(file);
        db.AddUse([(7, 2), (8, 1)]);
        db.AddUse([(7, 3)]);
        using (var c = new SqliteConnection("Data Source=" + file))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = $"INSERT INTO usage(rule_id,day,count) VALUES(7,{Fmt.Day(DateTime.Today.AddDays(-30))},10)";
            cmd.ExecuteNonQuery();
        }

        var use = db.Usage();
        Assert.Equal(new UsageRow(7, 5, 15), use[7]);
        Assert.Equal(new UsageRow(8, 1, 1), use[8]);
    }

    [Fact]
    public void ExportThenImportRenamesTakenNamesDropsTakenHotkeysAndRemapsLayers()
    {
        var db = Temp.Db();
        var work = new Profile { Name = "Work", Hotkey = new Chord(17, 1) };
        db.SaveProfile(work);
        db.SaveRules(work.Id, Recipes.All[2].Build());
        var file = Temp.File(".keystone");
        Assert.Equal(2, Portability.Export(db, file));

        Assert.Equal(["Default (2)", "Work (2)"], Portability.Import(db, file));
        var copy = db.Profiles().Single(p => p.Name == "Work (2)");
        Assert.Null(copy.Hotkey);
        var rules = db.Rules(copy.Id);
        Assert.Equal(7, rules.Count);
        Assert.All(rules.Skip(1), r => Assert.Equal(rules[0].Id, r.LayerId));
        Assert.DoesNotContain(db.Rules(work.Id), r => r.Id == rules[0].Id);

        var other = Temp.File(".keystone");
        File.WriteAllText(other, """{"Keystone":2,"Profiles":[]}""");
        Assert.Throws<InvalidDataException>(() => Portability.Import(db, other));
        File.WriteAllText(other, "not json");
        Assert.Throws<InvalidDataException>(() => Portability.Import(db, other));
    }

    [Fact]
    public void EveryRecipeIsValidAndSaves()
    {
        var db = Temp.Db();
        var id = db.Profiles()[0].Id;
        foreach (var recipe in Recipes.All)
        {
            var rules = recipe.Build();
            Assert.All(rules, r => Assert.Null(Analysis.Invalid(r)));
            var all = db.Rules(id).Concat(rules).ToList();
            db.SaveRules(id, all);
            Assert.Equal(all.Count, db.Rules(id).Count);
        }
    }
}
