/*
 * A SQLite store for key/value state such as settings, ordered profiles, each profile's ordered
 * rules, and per-day usage counts for each rule. Each public method takes one shared lock, opens
 * its own pooled connection and disposes it when done. Calls on one instance therefore run one at
 * a time. The constructor builds the schema and seeds a profile, so it must finish before any
 * other call. Profile extras and whole rules are stored as JSON in a data column. Id, sort and
 * profile_id live in real columns and are copied onto the objects after loads and saves.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Keystone.Core;

/// <summary>SQLite persistence: settings/state, profiles, rules, usage counts.</summary>
public sealed class Db
{
    /// <summary>
    /// Built once in the constructor; pooling keeps the open-per-call pattern below from reopening
    /// the file each time.
    /// </summary>
    private readonly string _conn;
    /// <summary>
    /// Only serialises calls on this instance, not other Db objects or processes using the same
    /// file.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Drops null properties when writing, so a profile without a hotkey stores no Hotkey key; the
    /// reads below deserialize with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public Db(string? file = null)
    {
        Paths.EnsureDataDir();
        // A null file falls back to Paths.DbFile.
        _conn = new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile, Pooling = true }.ToString();
        using var c = Open();
        Exec(c, "PRAGMA journal_mode=WAL");
        Exec(c, """
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY, name TEXT NOT NULL, sort INTEGER NOT NULL DEFAULT 0, data TEXT NOT NULL DEFAULT '{}');
            CREATE TABLE IF NOT EXISTS rules (id INTEGER PRIMARY KEY, profile_id INTEGER NOT NULL, sort INTEGER NOT NULL DEFAULT 0, data TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS rules_profile ON rules(profile_id);
            CREATE TABLE IF NOT EXISTS usage (rule_id INTEGER NOT NULL, day INTEGER NOT NULL, count INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (rule_id, day));
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
        // Seeds a profile only into an empty table; with DeleteProfile's guard, at least one
        // profile stays after construction.
        if (Scalar(c, "SELECT COUNT(*) FROM profiles") == 0)
            Exec(c, "INSERT INTO profiles(name,sort,data) VALUES('Default',1,'{}')");
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_conn);
        c.Open();
        return c;
    }

    private static void Exec(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // Null arguments are bound as DBNull.Value so they reach SQLite as NULL.
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection c, string sql, params (string, object?)[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        var r = cmd.ExecuteScalar();
        // A query with no row or a NULL result reads as 0.
        return r == null || r is DBNull ? 0 : Convert.ToInt64(r);
    }

    // ---- state ----

    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT value FROM state WHERE key=$k";
            cmd.Parameters.AddWithValue("$k", key);
            // A missing key gives null, which LoadSettings turns into a fresh Settings.
            if (cmd.ExecuteScalar() is not string s) return null;
            return JsonSerializer.Deserialize<T>(s);
        }
    }

    public void SetState<T>(string key, T value)
    {
        lock (_gate)
        {
            using var c = Open();
            // Upsert: inserts the key or overwrites its value, so one row exists per key.
            Exec(c, "INSERT INTO state(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v",
                ("$k", key), ("$v", JsonSerializer.Serialize(value, Json)));
        }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- profiles ----

    public List<Profile> Profiles()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id,name,sort,data FROM profiles ORDER BY sort,id";
            using var r = cmd.ExecuteReader();
            var list = new List<Profile>();
            while (r.Read())
            {
                // A stored JSON null gives null here and is replaced by empty defaults.
                var extra = JsonSerializer.Deserialize<ProfileData>(r.GetString(3)) ?? new ProfileData();
                list.Add(new Profile
                {
                    Id = r.GetInt64(0), Name = r.GetString(1), Sort = r.GetInt32(2),
                    Hotkey = extra.Hotkey, AutoApps = extra.AutoApps,
                });
            }
            return list;
        }
    }

    public void SaveProfile(Profile p)
    {
        lock (_gate)
        {
            using var c = Open();
            // Only the hotkey and auto-app list go to JSON; name and sort are real columns.
            var data = JsonSerializer.Serialize(new ProfileData { Hotkey = p.Hotkey, AutoApps = p.AutoApps }, Json);
            if (p.Id == 0)
            {
                // A new profile goes last: with existing sorts 1 and 3 it gets 4. Sort and Id are
                // written back onto p for the caller.
                p.Sort = (int)Scalar(c, "SELECT COALESCE(MAX(sort),0)+1 FROM profiles");
                Exec(c, "INSERT INTO profiles(name,sort,data) VALUES($n,$s,$d)",
                    ("$n", p.Name), ("$s", p.Sort), ("$d", data));
                // Read on the same connection, so it returns the id of the insert just made.
                p.Id = Scalar(c, "SELECT last_insert_rowid()");
            }
            else
            {
                Exec(c, "UPDATE profiles SET name=$n, sort=$s, data=$d WHERE id=$id",
                    ("$n", p.Name), ("$s", p.Sort), ("$d", data), ("$id", p.Id));
            }
        }
    }

    public bool DeleteProfile(long id)
    {
        lock (_gate)
        {
            using var c = Open();
            // Returns true whenever more than one profile exists, even if no row matches id.
            if (Scalar(c, "SELECT COUNT(*) FROM profiles") <= 1) return false;   // keep at least one
            using var tx = c.BeginTransaction();
            // Usage is removed first because the subquery finds the profile's rules, which the
            // next statement deletes.
            Exec(c, "DELETE FROM usage WHERE rule_id IN (SELECT id FROM rules WHERE profile_id=$id)", ("$id", id));
            Exec(c, "DELETE FROM rules WHERE profile_id=$id", ("$id", id));
            Exec(c, "DELETE FROM profiles WHERE id=$id", ("$id", id));
            tx.Commit();
            return true;
        }
    }

    // ---- rules ----

    public List<Rule> Rules(long profileId)
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT id,profile_id,sort,data FROM rules WHERE profile_id=$p ORDER BY sort,id";
            cmd.Parameters.AddWithValue("$p", profileId);
            using var r = cmd.ExecuteReader();
            var list = new List<Rule>();
            while (r.Read())
            {
                // Rows holding JSON null are skipped; the column values then override any id,
                // profile or sort found in the JSON.
                var rule = JsonSerializer.Deserialize<Rule>(r.GetString(3));
                if (rule == null) continue;
                rule.Id = r.GetInt64(0);
                rule.ProfileId = r.GetInt64(1);
                rule.Sort = r.GetInt32(2);
                list.Add(rule);
            }
            return list;
        }
    }

    /// <summary>
    /// Makes the stored rules of the profile match the list, in its order, and mutates the list
    /// items. Ids above 0 are existing rows, 0 is new, and negative ids are placeholders that other
    /// rules' LayerId may point at.
    /// </summary>
    public void SaveRules(long profileId, List<Rule> rules)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // A positive id owned by another profile is not in existing, so it is not deleted
            // here, and the update loop moves it to this profile.
            var keep = rules.Where(r => r.Id > 0).Select(r => r.Id).ToHashSet();
            var existing = new List<long>();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM rules WHERE profile_id=$p";
                cmd.Parameters.AddWithValue("$p", profileId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) existing.Add(r.GetInt64(0));
            }
            // delete removed
            foreach (var id in existing.Where(id => !keep.Contains(id)))
            {
                Exec(c, "DELETE FROM usage WHERE rule_id=$id", ("$id", id));
                Exec(c, "DELETE FROM rules WHERE id=$id", ("$id", id));
            }

            // insert new ones first, so layered twins can reference their new id
            var temp = new Dictionary<long, long>();              // negative placeholder id -> real id
            foreach (var r in rules.Where(r => r.Id <= 0))
            {
                // Inserts a blank row only to obtain an id; the update loop writes the real data
                // and sort.
                Exec(c, "INSERT INTO rules(profile_id,sort,data) VALUES($p,0,'{}')", ("$p", profileId));
                var id = Scalar(c, "SELECT last_insert_rowid()");
                if (r.Id < 0) temp[r.Id] = id;
                r.Id = id;
            }

            int i = 0;
            foreach (var r in rules)
            {
                // Example: rule A has Id -1 and rule B has LayerId -1. If A is inserted as 12,
                // temp maps -1 to 12 and B is saved with LayerId 12. A placeholder with no match
                // stays negative.
                if (r.LayerId < 0 && temp.TryGetValue(r.LayerId, out var real)) r.LayerId = real;
                r.ProfileId = profileId;
                // Sort becomes the 1-based list position and replaces any earlier value.
                r.Sort = ++i;
                Exec(c, "UPDATE rules SET profile_id=$p, sort=$s, data=$d WHERE id=$id",
                    ("$p", profileId), ("$s", r.Sort), ("$d", JsonSerializer.Serialize(r, Json)), ("$id", r.Id));
            }
            tx.Commit();
        }
    }

    // ---- usage ----

    /// <summary>ruleId -> count to add for today.</summary>
    public void AddUse(IEnumerable<(long ruleId, int count)> counts)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // The day key comes from local time; repeated ids in counts add up through the
            // conflict clause.
            int day = Fmt.Day(DateTime.Now);
            foreach (var (id, n) in counts)
                Exec(c, "INSERT INTO usage(rule_id,day,count) VALUES($r,$d,$n) " +
                        "ON CONFLICT(rule_id,day) DO UPDATE SET count=count+$n",
                    ("$r", id), ("$d", day), ("$n", n));
            tx.Commit();
        }
    }

    /// <summary>rule id -> (week, total).</summary>
    public Dictionary<long, UsageRow> Usage()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // The week column sums rows whose day is at least Fmt.Day of six days before today;
            // the total sums all rows.
            cmd.CommandText = "SELECT rule_id, SUM(CASE WHEN day>=$w THEN count ELSE 0 END), SUM(count) FROM usage GROUP BY rule_id";
            cmd.Parameters.AddWithValue("$w", Fmt.Day(DateTime.Today.AddDays(-6)));
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, UsageRow>();
            while (r.Read())
                map[r.GetInt64(0)] = new UsageRow(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2));
            return map;
        }
    }

    /// <summary>
    /// Clears counts for every rule in every profile.
    /// </summary>
    public void ClearUsage() { lock (_gate) { using var c = Open(); Exec(c, "DELETE FROM usage"); } }

    /// <summary>
    /// Shape of the profiles.data JSON column.
    /// </summary>
    private sealed class ProfileData
    {
        public Chord? Hotkey { get; set; }
        public List<AppMatch> AutoApps { get; set; } = [];
    }
}
