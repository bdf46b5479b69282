/*
 * Tells the grouper where a release's definitions and hospital lists live, and keeps hospital
 * lists added in code. The With methods store settings and return the same instance, so calls
 * chain. FindDefinition and FindSpitallisten read those settings only when called, so a change
 * affects only later lookups. FindDefinition loads one JSON file and links every SPLG, rule, group
 * and code to its name and parent. FindSpitallisten merges the folder's CSV files with the added
 * lists whose key starts with the same letter and year.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace splg
{
/// <summary>
/// Where the grouper finds the definitions and hospital lists of a release, and the hospital lists
/// added by the caller.
/// </summary>
public class Configurator
{
    private string? definitionsDir;
    private string? spitallistenDir;

    /// <summary>
    /// The added lists, keyed letter_year_burnr_plz_location_canton_reference, for example
    /// "A_2024_10000001_8000__ZH_1".
    /// </summary>
    public Dictionary<string, List<LA>> sls = new Dictionary<string, List<LA>>();

    /// <summary>
    /// IncludeFields lets the serializer fill public fields as well as properties, and the
    /// converter reads enum values written as their names.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions
    {
        IncludeFields = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static Configurator Create()
    {
        return new Configurator();
    }

    public Configurator WithDefinitionsDir(string dir)
    {
        definitionsDir = dir;
        return this;
    }

    public Configurator WithSpitallistenDir(string dir)
    {
        spitallistenDir = dir;
        return this;
    }

    public Configurator WithSpitalliste(Bereich bereich, int year, string burnr, string plz, string location, bool reference, string canton, params string[] splgs)
    {
        // Each code is valid for the whole year: year 2024 and "BP" give LA("BP", 01.01.2024,
        // 31.12.2024).
        var las = splgs.Select(s => new LA(s, new DateOnly(year, 1, 1), new DateOnly(year, 12, 31))).ToList();
        return WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, las);
    }

    public Configurator WithSpitalliste(Bereich bereich, int year, string burnr, string plz, string location, bool reference, string canton, List<LA> las)
    {
        // The key puts canton before the reference flag, the reverse of the parameter order.
        // FindSpitallisten splits the key on "_" and reads the parts by position. Adding the same
        // letter, year and hospital again replaces the earlier list.
        sls[string.Join("_", Letter(bereich), year, burnr, plz, location, canton, reference ? "1" : "0")] = las;
        return this;
    }

    public void ClearDefinitions()
    {
        definitionsDir = null;
    }

    public void ClearSpitallisten()
    {
        spitallistenDir = null;
        // Also drops the added lists, whereas ClearDefinitions only forgets the folder.
        sls.Clear();
    }

    /// <summary>
    /// Reads letter_year.json, or letter_year_name.json, from the definitions folder. Null without
    /// folder or file.
    /// </summary>
    public SplgDefinition? FindDefinition(Bereich bereich, int year, string name)
    {
        if (definitionsDir == null)
            return null;
        // Akutsomatik, 2024 and "" give "A_2024.json"; name "x" gives "A_2024_x.json".
        var file = Path.Combine(definitionsDir, Letter(bereich) + "_" + year + (name == "" ? "" : "_" + name) + ".json");
        if (!File.Exists(file))
            return null;

        // A file holding JSON null yields an empty definition instead of null.
        var def = JsonSerializer.Deserialize<SplgDefinition>(File.ReadAllText(file), jsonOptions) ?? new SplgDefinition();
        // Names come from the dictionary keys rather than from the JSON bodies. Each child gets a
        // reference to its parent, so a code can be followed up to its SPLG. An empty display
        // falls back to the name.
        foreach (var (splgName, splg) in def.splgs)
        {
            splg.name = splgName;
            if (splg.display == "")
                splg.display = splgName;
            foreach (var (ruleName, rule) in splg.rules)
            {
                rule.name = ruleName;
                rule.splg = splg;
                foreach (var (groupName, group) in rule.groups)
                {
                    group.name = groupName;
                    group.rule = rule;
                    foreach (var (codeName, code) in group.codes)
                    {
                        code.name = codeName;
                        code.group = group;
                    }
                }
            }
        }
        return def;
    }

    /// <summary>
    /// Reads every letter_year*.csv of the list folder in name order, and adds the lists added for
    /// that letter and year. Null when a list folder is set that does not exist.
    /// </summary>
    public Spitalliste? FindSpitallisten(Bereich bereich, int year, string name)
    {
        var prefix = Letter(bereich) + "_" + year;
        var sl = new Spitalliste();
        if (spitallistenDir != null)
        {
            // A missing folder returns null, which callers can tell apart from an empty list. With
            // no folder set, only the added lists are returned.
            if (!Directory.Exists(spitallistenDir))
                return null;
            // Ordinal order makes the read order independent of file system and culture, e.g.
            // A_2024_SG.csv before A_2024_ZH.csv.
            foreach (var file in Directory.GetFiles(spitallistenDir, prefix + "*.csv").Order(StringComparer.Ordinal))
            {
                sl.filenames.Add(Path.GetFileName(file));
                ReadSpitalliste(file, sl);
            }
        }
        // Added lists are applied after the files. The key "A_2024_10000001_8000__ZH_1" gives
        // burnr 10000001, plz 8000, an empty location, canton ZH and reference true.
        foreach (var (key, las) in sls)
        {
            var k = key.Split('_');
            if (k[0] + "_" + k[1] == prefix)
                sl.Add(k[2], k[3], k[4], k[6] == "1", k[5], las);
        }
        return sl;
    }

    /// <summary>
    /// One hospital a line: burnr,plz,standort,referenz,kanton,jahr,LA,... where an LA is SPLG,
    /// SPLG:ddMM, SPLG:ddMM:ddMM or SPLG::ddMM. Empty lines and lines starting with # are skipped.
    /// </summary>
    private static void ReadSpitalliste(string file, Spitalliste sl)
    {
        var lines = File.ReadAllLines(file);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line == "" || line.StartsWith("#"))
                continue;
            try
            {
                var parts = line.Split(',');
                var jahr = parts[5];
                var las = new List<LA>();
                foreach (var part in parts.Skip(6))
                {
                    var kv = part.Split(':');
                    // Missing dates default to the year bounds, and the year column is appended to
                    // them. For 2024, "BP:0107" gives 01.07.2024 to 31.12.2024, and "BP::3006"
                    // gives 01.01.2024 to 30.06.2024.
                    var from = kv.Length > 1 && kv[1] != "" ? kv[1] : "0101";
                    var to = kv.Length > 2 && kv[2] != "" ? kv[2] : "3112";
                    las.Add(new LA(kv[0], ParseDate(from + jahr), ParseDate(to + jahr)));
                }
                sl.Add(parts[0], parts[1], parts[2], parts[3] == "1", parts[4], las);
            }
            catch (Exception)
            {
                // Any failure, such as fewer than six columns or a bad date, is reported with the
                // file, the 1-based line number and the raw line; the caught exception is not
                // attached.
                throw new Exception("Invalid line in " + file + " line " + (i + 1) + ": " + lines[i]);
            }
        }
    }

    private static DateOnly ParseDate(string ddMMyyyy)
    {
        return DateOnly.ParseExact(ddMMyyyy, "ddMMyyyy", CultureInfo.InvariantCulture);
    }

    private static string Letter(Bereich bereich)
    {
        // Every Bereich other than Akutsomatik and Rehabilitation maps to "P".
        return bereich == Bereich.Akutsomatik ? "A" : bereich == Bereich.Rehabilitation ? "R" : "P";
    }
}
}
