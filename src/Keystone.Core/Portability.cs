using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Keystone.Core;

/// Moving a profile between machines.
///
/// One whole setup travels in one file. Layers come whole with it, because a rule
/// pressed inside one refers to that layer's Id, and those Ids are assigned anew
/// per installation — sending the rules alone would send rules that point at
/// nothing.
public static class Portability
{
    public const string FileFilter = "Keystone profiles (*.keystone)|*.keystone|All files (*.*)|*.*";

    public static int Export(Db db, string file, IReadOnlyCollection<long>? only = null)
    {
        var root = new FileRoot { Exported = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") };

        foreach (var p in db.Profiles())
        {
            if (only != null && !only.Contains(p.Id)) continue;
            root.Profiles.Add(new FileProfile { Name = p.Name, Hotkey = p.Hotkey, AutoApps = p.AutoApps, Rules = db.Rules(p.Id) });
        }

        File.WriteAllText(file, JsonSerializer.Serialize(root, Json));
        return root.Profiles.Count;
    }
    public static List<string> Import(Db db, string file)
    {
        FileRoot? root;
        try { root = JsonSerializer.Deserialize<FileRoot>(File.ReadAllText(file)); }
        catch (JsonException) { throw new InvalidDataException("This is not a Keystone profile file."); }

        if (root == null || root.Keystone != 1 || root.Profiles.Count == 0)
            throw new InvalidDataException("This is not a Keystone profile file, or it holds no profiles.");

        var imported = new List<string>();
        var existing = db.Profiles();
        var names    = existing.Select(p => p.Name).ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        foreach (var fp in root.Profiles)
        {
            // A name already taken is not overwritten; the copy gets a name of its own.
            var name = fp.Name.Trim().Length > 0 ? fp.Name.Trim() : "Imported";
            var unique = name;
            for (int n = 2; names.Contains(unique); n++) unique = $"{name} ({n})";
            names.Add(unique);

            // A hotkey another profile already uses is left off the copy.
            var taken = fp.Hotkey != null && existing.Any(
                p => p.Hotkey is Chord c && c.Code == fp.Hotkey.Code && c.Mods == fp.Hotkey.Mods);

            var prof = new Profile
            {
                Name    = unique,
                Hotkey  = taken ? null : fp.Hotkey,
                AutoApps = fp.AutoApps.Where(a => a.Exe.Length > 0
                        && !existing.Any(p => p.AutoApps.Any(x => x.Exe == a.Exe && x.Title == a.Title))).ToList(),
            };
            db.SaveProfile(prof);
            existing.Add(prof);

            // New Ids for everything: they are only meaningful within one database,
            // and assigning here also saves the two profiles' layers from colliding.
            var map = new Dictionary<long, long>();
            var rules = new List<Rule>();
            foreach (var r in fp.Rules)
            {
                if (r.Trigger == null || r.Action == null) continue;
                var nid = Recipes.TempId();
                map[r.Id] = nid;
                r.Id = nid;
                rules.Add(r);
            }
            foreach (var r in rules)
                if (r.LayerId != 0) r.LayerId = map.GetValueOrDefault(r.LayerId, long.MinValue);

            // The same check a hand-written rule passes before it is kept. A layer's
            // rules go down with a refused layer: any rule left pointing at a layer
            // that is no longer there is dropped along with it.
            rules.RemoveAll(r => Analysis.Invalid(r) != null);
            var layers = rules.Where(r => r.Action.Kind == ActKind.Layer).Select(r => r.Id).ToHashSet();
            rules.RemoveAll(r => r.LayerId != 0 && !layers.Contains(r.LayerId));

            db.SaveRules(prof.Id, rules);

            imported.Add(unique);
        }
        return imported;
    }
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    sealed class FileRoot
    {
        public int Keystone { get; set; } = 1;
        public string Exported { get; set; } = "";
        public List<FileProfile> Profiles { get; set; } = new();
    }
    sealed class FileProfile
    {
        public string Name { get; set; } = "";
        public Chord? Hotkey { get; set; }
        public List<AppMatch> AutoApps { get; set; } = new();
        public List<Rule> Rules { get; set; } = new();
    }
}
