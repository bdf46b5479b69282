/*
 * Assigns a hospital case to SPLGs under the loaded definition and then checks whether the case's
 * hospital list holds mandates for them. SetRelease or SetConfig must run before Group, because
 * they set `def` and `las`, rebuild the lookups `codes` and `adcodes` through InitCodesMap, and
 * run the licence check. Group builds a separate rule tree for each pass through
 * CollectCodesGroupsRules and ProcessCode, and filters it with GetTriggeredRules. The passes run
 * in a fixed order: CalculateLGs, CalculateMFZS, CalculateMFZO, then CalculateLC, and all of them
 * write into one Result. Each pass also appends to the shared `log` and reads the `kanton` field,
 * so these hold the state of the case most recently grouped.
 */
using System.Reflection;
using System.Text;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace splg
{
    public class Grouper
    {
        /// <summary>
        /// Null until SetRelease or SetConfig assigns it. While it is null, Group throws and
        /// InitCodesMap leaves both code lookups empty, so no rule can trigger.
        /// </summary>
        private SplgDefinition? def = null;
        /// <summary>
        /// The hospital list that every status and mandate lookup reads. SetRelease replaces it
        /// with the cached or newly found list for the release, and SetConfig replaces it with the
        /// caller's instance.
        /// </summary>
        public Spitalliste las = new Spitalliste();
        /// <summary>
        /// Checked on every release switch, on every SetConfig, and again at the start of every
        /// Group call, each time with the major version, the current Bereich and the current
        /// definition.
        /// </summary>
        private GrouperLicense lic;
        /// <summary>
        /// Supplies definitions and lists by Bereich, year and name. It also receives the lists
        /// given through AddSpitalliste, and GetCustomSls reads its `sls` dictionary back to write
        /// them into test cases.
        /// </summary>
        private Configurator configurator;
        /// <summary>
        /// Set by SetRelease and SetConfig, and also overwritten by both AddSpitalliste overloads.
        /// It decides the "BP" or "NONE" fallback SPLG and whether the age check for children runs,
        /// so the last of these calls to run is the one that counts.
        /// </summary>
        private Bereich bereich;
        /// <summary>
        /// The year parsed from the second part of a release string. SetRelease and AddSpitalliste
        /// assign it, and SetConfig leaves it unchanged.
        /// </summary>
        private int year;
        /// <summary>
        /// An empty string means no override. Any other value replaces the patient's canton of
        /// residence in list lookups and in test-case output.
        /// </summary>
        private string kantonOverride = "";
        /// <summary>
        /// The canton in effect for the current case. Group sets it through GetKanton before
        /// anything reads it, and HasLA, IsBPE and CalculateLC depend on that, so these give wrong
        /// lookups if called outside a Group call.
        /// </summary>
        private string kanton = "";
        /// <summary>
        /// The full release string exactly as it was passed to SetRelease. It serves as the cache
        /// key and as the {release} placeholder, is written into test cases, and its first
        /// character filters the custom lists. It stays empty until SetRelease runs, and SetConfig
        /// does not change it.
        /// </summary>
        private string release = "";


        /// <summary>
        /// Builds a grouper whose licence is a GrouperLicense made from the given file name, with a
        /// new Configurator obtained from Configurator.Create.
        /// </summary>
        public static Grouper Create(string licfile)
        {
            return new Grouper(licfile);
        }

        /// <summary>
        /// Uses the given licence and configurator unchanged, so any directories and added lists
        /// already configured on that configurator are used.
        /// </summary>
        public static Grouper Create(GrouperLicense lic, Configurator configurator)
        {
            return new Grouper(lic, configurator);
        }

        /// <summary>
        /// Keyed by the full release string. "A_2023" and "A_2023_x" therefore get separate
        /// entries, although both share Bereich and year and differ only in the name passed to
        /// FindDefinition.
        /// </summary>
        private Dictionary<string, SplgDefinition> defCache = new Dictionary<string, SplgDefinition>();
        /// <summary>
        /// Keyed like defCache, by the full release string. An entry is stored only after
        /// FindSpitallisten returned a list.
        /// </summary>
        private Dictionary<string, Spitalliste> slCache = new Dictionary<string, Spitalliste>();

        /// <summary>
        /// Clears only the grouper's two caches. The configurator keeps everything it loaded, and
        /// the current `def`, `las` and lookups stay in use until the next SetRelease.
        /// </summary>
        public void ClearCache()
        {
            defCache.Clear();
            slCache.Clear();
        }

        /// <summary>
        /// Unlike ClearCache, this also tells the configurator to drop its definitions. Cached
        /// lists stay, so the next SetRelease reloads only the definition.
        /// </summary>
        public void ClearDefinitions()
        {
            defCache.Clear();
            configurator.ClearDefinitions();
        }

        /// <summary>
        /// Counterpart of ClearDefinitions for lists: it clears `slCache` and the configurator's
        /// lists but keeps cached definitions.
        /// </summary>
        public void ClearSpitallisten()
        {
            slCache.Clear();
            configurator.ClearSpitallisten();
        }

        /// <summary>
        /// Affects only releases not yet in `defCache`. A release already cached keeps its old
        /// definition until ClearCache or ClearDefinitions removes it.
        /// </summary>
        public void SetDefdir(string defdir)
        {
            configurator.WithDefinitionsDir(defdir);
        }

        /// <summary>
        /// Like SetDefdir, a new directory is seen only for releases whose list is not already held
        /// in `slCache`.
        /// </summary>
        public void SetSldir(string sldir)
        {
            configurator.WithSpitallistenDir(sldir);
        }
        
        /// <summary>
        /// Only the Bereich letter and year of the release are used here; any name part is ignored.
        /// </summary>
        public void AddSpitalliste(string release, string burnr, string plz, string location, bool reference, string canton, params string[] splgs)
        {

            // A release without an underscore, such as "A", yields a single part. Reading parts[1]
            // then throws inside the try below, and the result is the same invalid-release error.
            var parts = release.Split('_');
            // The comparison is exact and case-sensitive, so "a_2023" is rejected while "A_2023"
            // selects Akutsomatik.
            if (parts[0] == "A")
            {
                bereich = Bereich.Akutsomatik;
            }
            else if (parts[0] == "P")
            {
                bereich = Bereich.Psychiatrie;
            }
            else if (parts[0] == "R")
            {
                bereich = Bereich.Rehabilitation;
            }
            else
            {
                throw new Exception("Invalid release " + release);
            }
            try
            {
                // For "R_2024" this gives 2024. A non-numeric part such as "R_x" makes Int32.Parse
                // throw, and the catch rethrows that as an invalid release without the inner
                // exception.
                year = Int32.Parse(parts[1]);
            }
            catch(Exception e)
            {
                throw new Exception("Invalid release " + release);
            }

            // This changes neither `las`, `slCache` nor the definition in use. The current
            // grouping state only sees the result of a later SetRelease or SetConfig.
            configurator.WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, splgs);

        }

        /// <summary>
        /// Same release parsing and errors as the overload above, but it takes LA entries instead
        /// of bare SPLG names. A change to the accepted release format has to be made in both
        /// overloads and in SetRelease.
        /// </summary>
        public void AddSpitalliste(string release, string burnr, string plz, string location, bool reference, string canton, List<LA> las)
        {

            var parts = release.Split('_');
            if (parts[0] == "A")
            {
                bereich = Bereich.Akutsomatik;
            }
            else if (parts[0] == "P")
            {
                bereich = Bereich.Psychiatrie;
            }
            else if (parts[0] == "R")
            {
                bereich = Bereich.Rehabilitation;
            }
            else
            {
                throw new Exception("Invalid release " + release);
            }
            try
            {
                year = Int32.Parse(parts[1]);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid release " + release);
            }

            // As in the other overload, only the configurator is told about the list. The
            // grouper's loaded list and caches stay unchanged.
            configurator.WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, las);

        }

        /// <summary>
        /// Passing "" turns the override off again. The value takes effect from the next Group call
        /// or test-case export, because GetKanton and the test-case methods read it each time.
        /// </summary>
        public void SetKantonOverride(string kantonOverride)
        {
            this.kantonOverride = kantonOverride;
        }

        /// <summary>
        /// The release has the form Bereich letter (A, P or R), then _year, then an optional _name,
        /// as in "A_2023". Definitions and lists are cached per full release string, so changes on
        /// disk are not seen until ClearCache. The licence is checked on every switch.
        /// </summary>
        public void SetRelease(string release)
        {
            // Fields change while parsing goes on. If an exception follows, `release`, and perhaps
            // `bereich` and `year`, hold the new values while `def`, `las` and the lookups keep
            // the previous release.
            this.release = release;

            // Split on "_" gives the Bereich letter, the year, and optionally a name. For "P_2023"
            // that is ["P", "2023"].
            var rel = release.Split("_");
            if (rel[0] == "A")
            {
                bereich = Bereich.Akutsomatik;
            }
            else if (rel[0] == "P")
            {
                bereich = Bereich.Psychiatrie;
            }
            else if (rel[0] == "R")
            {
                bereich = Bereich.Rehabilitation;
            }
            else
            {
                throw new Exception("Invalid release " + release);
            }
            try
            {
                year = Int32.Parse(rel[1]);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid release " + release);
            }

            // Only the third part is used as the name, so in "A_2023_x_y" the name is "x". Without
            // a third part the name passed on is "".
            var name = "";
            if (rel.Length > 2)
            {
                name = rel[2];
            }

            // load def
            if (defCache.ContainsKey(release))
            {
                def = defCache[release];
            }
            else
            {
                // A null result stops the switch with an exception before any list lookup, so
                // `las` still belongs to the previous release.
                var d = configurator.FindDefinition(bereich, year, name);

                if (d == null)
                {
                    throw new Exception("Invalid release " + release + ", no def found");
                }
                else
                {
                    def = d;
                    // Cached only on success, so a release that failed is looked up again on the
                    // next attempt.
                    defCache[release] = def;
                }
            }

            // load sl
            if (slCache.ContainsKey(release))
            {
                las = slCache[release];
            }
            else
            {
                // Uses the same Bereich, year and name as the definition lookup. The list is
                // cached separately, so a definition can be cached while its list failed to load.
                var sl = configurator.FindSpitallisten(bereich, year, name);
                if (sl == null)
                {
                    throw new Exception("Invalid release " + release + ", cannot load sl");
                }
                else
                {
                    las = sl;
                    slCache[release] = las;
                }
            }

            // Must run after `def` is assigned. Otherwise `codes` and `adcodes` would still map
            // codes to the previous release's definition entries, and every grouping pass would
            // read them.
            InitCodesMap();
            lic.Check(Version.GetMajor(), bereich, def);
        }

        /// <summary>
        /// Skips the configurator and both caches completely. `release` and `year` keep their last
        /// values, so test cases and the {release} placeholder still show the release last set by
        /// SetRelease.
        /// </summary>
        public void SetConfig(Bereich bereich, SplgDefinition def, Spitalliste las)
        {
            this.bereich = bereich;
            this.def = def;
            this.las = las;
            InitCodesMap();
            lic.Check(Version.GetMajor(), bereich, def);
        }

        /// <summary>
        /// Convenience chain: the licence is built from the file name and the configurator comes
        /// from Configurator.Create.
        /// </summary>
        Grouper(string licfile) : this(new GrouperLicense(licfile), Configurator.Create())
        { }

        Grouper(GrouperLicense lic, Configurator configurator)
        {
            this.lic = lic;
            this.configurator = configurator;
            kantonOverride = "";
        }

        /// <summary>
        /// Maps "CatalogType_name" to every definition entry with that key. One catalogue code can
        /// sit in several groups, rules and SPLGs, so each key holds a list. Every code lookup in
        /// grouping and in the mandate checks goes through this map.
        /// </summary>
        private SortedDictionary<string, List<Code>> codes = new SortedDictionary<string, List<Code>>();
        /// <summary>
        /// Holds AD entries by their bare name, with no "AD_" prefix, and only one entry per name.
        /// Its keys drive every AD loop, and the full set of entries for a name is then fetched
        /// from `codes` under "AD_" plus the name.
        /// </summary>
        private SortedDictionary<string, Code> adcodes = new SortedDictionary<string, Code>();

        /// <summary>
        /// Decides per definition entry whether ProcessCode leaves it out. This lets the SPLG,
        /// hospital-count, operator-count and mandate passes each build a rule tree from their own
        /// subset of the same entries.
        /// </summary>
        private interface CodeFilter
        {
            bool skip(Code code);
        }

        /// <summary>
        /// Used for the primary SPLG pass: entries flagged `lc` are left out of that tree.
        /// </summary>
        private class CodeFilterLC : CodeFilter
        {
            public bool skip(Code code)
            {
                return code.lc;
            }
        }

        /// <summary>
        /// Used for the hospital minimum-count pass: only entries flagged `mfzs` are kept.
        /// </summary>
        private class CodeFilterMFZS : CodeFilter
        {
            public bool skip(Code code)
            {
                return !code.mfzs;
            }
        }

        /// <summary>
        /// Used for the operator minimum-count pass: only entries flagged `mfzo` are kept.
        /// </summary>
        private class CodeFilterMFZO : CodeFilter
        {
            public bool skip(Code code)
            {
                return !code.mfzo;
            }
        }

        /// <summary>
        /// Used by the mandate check, which needs the tree built from every entry whatever its
        /// flags.
        /// </summary>
        private class CodeFilterAll : CodeFilter
        {
            public bool skip(Code code)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the lookup from catalogue_code (for example "ICD_" plus the code) to every
        /// definition entry using it. It must run after each change of def. Among AD entries
        /// sharing a name, the last one seen is the one kept in `adcodes`.
        /// </summary>
        void InitCodesMap()
        {
            // Both maps are cleared before the null check, so switching to a null definition
            // leaves empty lookups instead of stale ones from the previous release.
            codes.Clear();
            adcodes.Clear();

            if (def == null) return;

            // Walks SPLG, rule, group, code. Each entry carries back references
            // (code.group.rule.splg) that the later lookups follow to find the SPLG of a matched
            // code.
            foreach (var q in def.GetAllSPLGs())
            {
                foreach (var r in q.rules.Values)
                {
                    foreach (var s in r.groups.Values)
                    {
                        foreach (var c in s.codes.Values)
                        {
                            // ProcessCode and the GetSPLGsForCode methods build this same
                            // "CatalogType_name" key, so the three must agree, for example "CHOP_"
                            // plus the treatment code.
                            var code = c.catalogType.ToString() + "_" + c.name;
                            if (!codes.ContainsKey(code))
                            {
                                codes[code] = new List<Code>();
                            }
                            codes[code].Add(c);

                            if (c.catalogType == CatalogType.AD)
                            {
                                adcodes[c.name] = c;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload that passes no grouping result.
        /// </summary>
        public string GetTestcase(Falldaten fall)
        {
            return GetTestcase(fall, null);
        }

        /// <summary>
        /// Any failure yields an empty string, so a written test case file may be empty.
        /// </summary>
        public string GetTestcase(Falldaten fall, Result result)
        {
            try
            {
                // Resolves the canton like GetKanton but in a local variable, so building a test
                // case does not change the `kanton` field that Group set.
                var kanton = fall.wohnkanton;
                if (kantonOverride != "")
                {
                    kanton = kantonOverride;
                }

                // This local `las` shadows the field. It holds the list entries found for the
                // case's hospital number, postcode, site and canton, and an exception thrown here
                // is caught below like any other failure.
                var las = this.las.GetList(fall.burnr, fall.plz, fall.standort, kanton);
                // Passes null where GetTestcaseWithLog passes the current log, so the two variants
                // differ only in that argument.
                return Testcase.GetInfos(fall, result, release, kantonOverride, GetCustomSls(), las, null);
            }
            catch(Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Like GetTestcase, but it adds the current `log`. That log belongs to the most recent
        /// Group call, which is not necessarily the call that produced this case or result.
        /// </summary>
        public string GetTestcaseWithLog(Falldaten fall, Result result)
        {
            try
            {
                var kanton = fall.wohnkanton;
                if (kantonOverride != "")
                {
                    kanton = kantonOverride;
                }

                var las = this.las.GetList(fall.burnr, fall.plz, fall.standort, kanton);
                return Testcase.GetInfos(fall, result, release, kantonOverride, GetCustomSls(), las, this.log);
            }
            catch (Exception e)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes each custom list as burnr,plz,location,key[6],key[5],canton followed by SPLG
        /// entries. Keys are split on "_", and only those starting with the same letter as the
        /// release are used. A validity that is not the whole year is appended as :ddMM for the
        /// start and :ddMM for the end. BPN entries are omitted.
        /// </summary>
        List<string> GetCustomSls()
        {
            // One line per custom list of the current Bereich letter, handed to Testcase.GetInfos.
            var result = new List<string>();

            // Each key is an underscore-joined string with at least seven parts. A shorter key
            // makes an index throw here, which the calling GetTestcase turns into an empty test
            // case.
            foreach(var k in configurator.sls.Keys)
            {
                var key = k.Split("_");
                var builder = new StringBuilder();
                // Compares only the first character of the key and of the release. The release
                // must therefore be non-empty, which holds only after SetRelease has run.
                if (k[0] != this.release[0]) continue;
                // The fields are reordered: key parts p0 to p6 come out as "p2,p3,p4,p6,p5,p1",
                // and p0 serves only for the letter filter.
                builder.Append(key[2] + ",");
                builder.Append(key[3] + ",");
                builder.Append(key[4] + ",");
                builder.Append(key[6] + ",");
                builder.Append(key[5] + ",");
                builder.Append(key[1]);

                // The entries of one custom list, each with an SPLG name and a validity window.
                var las = configurator.sls[k];

                foreach (var l in las)
                {
                    // BPN entries are left out of the line completely, including any validity
                    // suffix.
                    if (l.splg == "BPN") continue;

                    builder.Append(","+l.splg);
                    // "ddMM" puts the day first, so 1 July gives "0107" and 31 December gives
                    // "3112".
                    var valid = l.validFrom.ToString("ddMM");
                    var invalid = l.validTo.ToString("ddMM");
                    // The whole year, 0101 to 3112, needs no suffix.
                    if (valid == "0101" && invalid == "3112") continue;
                    // Traced: valid from 1 July to year end gives "X:0107". Valid from year start
                    // to 30 June gives "X::3006". Both bounds restricted gives "X:0107:3006".
                    builder.Append(':');
                    if (valid != "0101")
                    {
                        builder.Append(valid);
                    }
                    if (invalid != "3112")
                    {
                        builder.Append(':'); builder.Append(invalid);
                    }
                }

                result.Add(builder.ToString());
            }

            return result;
        }

        /// <summary>
        /// Convenience overload that writes the test case without a grouping result.
        /// </summary>
        public void WriteTestcase(Falldaten fall, string destfile)
        {
            WriteTestcase(fall, null, destfile);
        }

        /// <summary>
        /// The placeholders {burnr}, {plz}, {standort}, {fallid} and {release} in the path are
        /// replaced with the case values. An existing file is overwritten.
        /// </summary>
        public void WriteTestcase(Falldaten fall, Result result, string destfile)
        {
            // String.Replace is literal and case-sensitive, so "{BURNR}" is left as it is. A null
            // case field removes its placeholder, because Replace treats a null replacement as
            // empty.
            destfile = destfile.Replace("{burnr}", fall.burnr);
            destfile = destfile.Replace("{plz}", fall.plz);
            destfile = destfile.Replace("{standort}", fall.standort);
            destfile = destfile.Replace("{fallid}", fall.fallid);
            destfile = destfile.Replace("{release}", release);
            // StreamWriter creates or truncates the file but not its directory, so the directory
            // of the expanded path must already exist.
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(destfile))
            {
                writer.Write(GetTestcase(fall, result));
            }
        }

        /// <summary>
        /// Same path expansion as WriteTestcase, but it writes the version with the log. That log
        /// comes from the most recent Group call.
        /// </summary>
        public void WriteTestcaseWithLog(Falldaten fall, Result result, string destfile)
        {
            destfile = destfile.Replace("{burnr}", fall.burnr);
            destfile = destfile.Replace("{plz}", fall.plz);
            destfile = destfile.Replace("{standort}", fall.standort);
            destfile = destfile.Replace("{fallid}", fall.fallid);
            destfile = destfile.Replace("{release}", release);
            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(destfile))
            {
                writer.Write(GetTestcaseWithLog(fall, result));
            }
        }

        /// <summary>
        /// Returns a copy, so the next Group call does not alter it.
        /// </summary>
        public List<string> GetDetailsLog()
        {
            return new List<string>(log);
        }

        /// <summary>
        /// Shared by every method that writes log lines. Group clears it at the start, and it then
        /// gets the sections "SPLG", "MFZS", "MFZO" (only for qualifying definitions) and "LACTRL",
        /// each followed by its selection lines.
        /// </summary>
        public List<string> log = new List<string>();
        /// <summary>
        /// Groups one case. The order matters: the SPLG is chosen first because the minimum-count
        /// steps and the mandate check read result.splg, result.splg_raw and result.quer. The log
        /// is cleared at the start, so it only ever describes the most recent case.
        /// </summary>
        public Result Group(Falldaten fall)
        {
            // This check comes before the log is cleared, so a failing call keeps the previous
            // case's log.
            if (def == null) throw new Exception("No definition specified");

            log.Clear();

            // Must come before the checks, because HasLA, IsBPE and CalculateLC read the `kanton`
            // field instead of taking the canton as an argument.
            kanton = GetKanton(fall);

            // The licence is checked on every case, not only when the configuration changes.
            lic.Check(Version.GetMajor(), bereich, def);
            // This status uses the overload without site, while CalculateLC later refines
            // result.slst with the site-aware lookup.
            int listState = (int) las.GetStatus(fall.burnr, fall.plz, kanton);
            // The result starts with this site-less status. CalculateLC later overwrites it as
            // `slst`, after trying the more specific lookups.
            Result result = new Result(fall.fallid, listState);
            // Records which definition version and which list files produced the result.
            result.defversion = def.defVersion;
            result.spitallisten = las.filenames;
            result.zusatz = fall.zusatz;

            // A case with no usable first diagnosis and no usable first treatment stops here with
            // error 1001, lactrl 99 and the fallback SPLG.
            if((fall.diagnosen.Count == 0 || fall.diagnosen[0].code=="") && (fall.behandlungen.Count == 0 || fall.behandlungen[0].code == ""))
            {
                // Recorded as error "e" 1001. The SPLG and mandate passes are skipped, so `lgs`,
                // `quer`, `mfzs`, `mfzo` and `points` stay empty.
                result.errorcode.Add(new ErrorCode("e", 1001));
                result.lactrl = 99;
                // As in CalculateLGs, only Akutsomatik falls back to "BP", and every other Bereich
                // gets "NONE".
                if(bereich == Bereich.Akutsomatik)
                {
                    result.splg = "BP";
                    result.splg_raw = "BP";
                }
                else
                {
                    result.splg = "NONE";
                    result.splg_raw = "NONE";
                }
                // The empty line keeps this log in the same layout as the sections a full grouping
                // run writes.
                log.Add("");
                log.Add("99 No diagnoses and no treatments found");
                return result;
            }

            // Ages are parsed once here for the rule age checks in every pass. The AD matching and
            // the mandate checks parse the case values again from `fall` wherever they need them.
            var agey = ParseAgeY(fall, result);
            var aged = ParseAgeD(fall, result);

            // Each Calculate pass builds its own rule tree with its own CodeFilter, so a code can
            // count for the primary SPLG and not for the minimum counts, or the other way round.
            CalculateLGs(fall, agey, aged, result);
            CalculateMFZS(fall, agey, aged, result);
            CalculateMFZO(fall, agey, aged, result);
            CalculateLC(fall, agey, aged, result);

            return result;
        }

        /// <summary>
        /// Sets the primary SPLG to the highest-priority triggered one. If there is none, or it is
        /// quer or avs, it falls back to "BP" for Akutsomatik and "NONE" elsewhere. The remaining
        /// non-quer SPLGs go to `lgs` and the quer SPLGs to `quer`, skipping any whose excludes
        /// contain the primary SPLG.
        /// </summary>
        private void CalculateLGs(Falldaten fall, int agey, int aged, Result result)
        {
            // CodeFilterLC drops entries flagged `lc`, so those codes cannot help choose the
            // primary SPLG.
            var rulesMap = CollectCodesGroupsRules(fall, result, new CodeFilterLC());
            // Warning 32 means no code of the case belongs to any SPLG.
            if (rulesMap.Count == 0) result.errorcode.Add(new ErrorCode("w", 32));
            // The triggered rules are keyed "splg_rule". Several rules of the same SPLG can fire,
            // and GetLGs reduces them to one SPLG name.
            var triggeredRules = GetTriggeredRules(rulesMap, agey, aged);

            // Logs every collected rule with its groups and codes before any selection, marked
            // "++" or "--" by whether it fired.
            VisualizeRules("SPLG", rulesMap.Values, triggeredRules.Values);

            // GetLGs returns SPLG names sorted by ascending priority value, so index 0 is the
            // candidate for the primary SPLG.
            var triggeredlgs = new List<string>(GetLGs(triggeredRules));

            if (triggeredlgs.Count == 0)
            {
                if(bereich == Bereich.Akutsomatik)
                {
                    result.splg = "BP";
                    result.splg_raw = "BP";
                }
                else
                {
                    result.splg = "NONE";
                    result.splg_raw = "NONE";
                }
            }
            else
            { 
                // A name the definition does not know gives null and takes the same fallback as a
                // quer or avs SPLG.
                var splg = def?.GetSPLG(triggeredlgs[0]);
                if(splg != null && !splg.quer && !splg.avs)
                {
                    // `splg` holds the display name shown to users. `splg_raw` keeps the
                    // definition name, which the mandate checks compare with definition entries.
                    result.splg = splg.display;
                    result.splg_raw = splg.name;
                }
                else
                {
                    if (bereich == Bereich.Akutsomatik)
                    {
                        result.splg = "BP";
                        result.splg_raw = "BP";
                    }
                    else
                    {
                        result.splg = "NONE";
                        result.splg_raw = "NONE";
                    }
                }
            }

            // The primary SPLG itself passes this loop too, so it also appears in `lgs` unless it
            // is quer or avs.
            foreach (var spname in triggeredlgs)
            {
                var splg = def?.GetSPLG(spname);
                if (splg == null)
                {
                    continue;
                }

                if (splg.quer)
                {
                    continue;
                }

                if (splg.avs)
                {
                    continue;
                }

                // The exclusion list is compared with the display name of the primary SPLG. For
                // example, with primary "X", any triggered SPLG listing "X" in its excludes is
                // left out.
                if (splg.excludes.Contains(result.splg))
                {
                    continue;
                }

                if (result.lgs.Contains(spname))
                {
                    continue;
                }
                result.lgs.Add(splg.display);
            }

            // `lgs` is never empty; it holds at least "BP", whatever the Bereich.
            if (result.lgs.Count == 0) result.lgs.Add("BP");

            // Second pass for the quer SPLGs, applying the same exclusion by the primary SPLG.
            // Quer SPLGs never become primary but are still reported here.
            foreach (var spname in triggeredlgs)
            {
                var splg = def?.GetSPLG(spname);
                if (splg == null)
                {
                    continue;
                }

                if (!splg.quer)
                {
                    continue;
                }

                if (splg.excludes.Contains(result.splg))
                {
                    continue;
                }

                if (result.quer.Contains(spname))
                {
                    continue;
                }
                result.quer.Add(splg.display);
            }

            // Writes the selection section: by priority, which SPLG was chosen, which were
            // excluded, and which are quer.
            VisualizeSPLGSelection(result, triggeredRules.Values);
        }

        /// <summary>
        /// Minimum case counts per hospital: only non-quer SPLGs with mfz_spital above 0 are
        /// recorded.
        /// </summary>
        private void CalculateMFZS(Falldaten fall, int agey, int aged, Result result)
        {
            // Only entries flagged `mfzs` enter this tree, so a rule can fire here even if it did
            // not fire for the primary SPLG.
            var rulesMap = CollectCodesGroupsRules(fall, result, new CodeFilterMFZS());
            var triggeredRules = GetTriggeredRules(rulesMap, agey, aged);
            VisualizeRules("MFZS", rulesMap.Values, triggeredRules.Values);

            // Uses the same priority ordering and stop_splg dropping as the primary pass.
            var triggeredlgs = GetLGs(triggeredRules);
            foreach (var spname in triggeredlgs)
            {
                var splg = def?.GetSPLG(spname);
                // Quer SPLGs never count, and `mfzs` records the definition name rather than the
                // display name.
                if (splg != null && !splg.quer && splg.mfz_spital > 0)
                {
                    result.mfzs.Add(spname);
                }
            }
        }

        /// <summary>
        /// Operator minimum case counts exist only for Akutsomatik definitions from A_2018 on, plus
        /// the special A_2017_mfzo. The check is an ordinal string compare, so "A_2019" passes and
        /// "A_2017" is rejected.
        /// </summary>
        private void CalculateMFZO(Falldaten fall, int agey, int aged, Result result)
        {
            // Without a definition there is nothing to count, so `mfzo` and `points` stay empty.
            if (def == null) return;
            // Only definitions whose version starts with "A" can have operator counts.
            if (!def.defVersion.StartsWith("A")) return;
            if (def.defVersion.CompareTo("A_2018") < 0 && def.defVersion != "A_2017_mfzo") return;

            // Only entries flagged `mfzo` are used, so operators count only for codes the
            // definition marks for operator counting.
            var rulesMap = CollectCodesGroupsRules(fall, result, new CodeFilterMFZO());
            var triggeredRules = GetTriggeredRules(rulesMap, agey, aged);
            VisualizeRules("MFZO", rulesMap.Values, triggeredRules.Values);

            // Each triggered SPLG is handled on its own: its own factor, operator slots and
            // points.
            var triggeredlgs = GetLGs(triggeredRules);
            foreach (var spname in triggeredlgs)
            {
                var splg = def?.GetSPLG(spname);
                // Adding to `mfzo` depends on mfz_operateur, but the point scoring below does not.
                // An SPLG with mfz_operateur 0 can still produce points entries.
                if (splg != null && splg.mfz_operateur > 0)
                {
                    result.mfzo.Add(spname);
                }

                // Factor 2.0 applies when some triggered rule of this SPLG has every group merging
                // to laterality "0"; otherwise it stays 1.0. Max keeps 2.0 once any rule
                // qualifies.
                double seitigkeitsfaktor = 1.0;
                // Reset for every SPLG, so operators found for one SPLG never carry over to the
                // next.
                OpStateOperateur? opStateOperateur1 = null;
                OpStateOperateur? opStateOperateur2 = null;
                OpState opState;

                foreach (GRule rule in triggeredRules.Values)
                {
                    // Only the triggered rules of the SPLG being scored contribute to its factor
                    // and operators.
                    if (rule?.rule?.splg?.name != spname) continue;

                    // Starts true and turns false at the first group whose codes do not merge to
                    // "0". A rule with no groups would stay true. Traced: codes with laterality
                    // "1" then "2" merge ("1","") to "1", then ("2","1") to "0".
                    var unilateral = true;
                    foreach(GGroup group in rule.groups.Values)
                    {
                        string laterality = "";
                        foreach (GCode code in group.codes.Values)
                        {
                            laterality = ConsolidateLaterality(code.laterality, laterality);
                        }
                        if (laterality != "0")
                        {
                            unilateral = false;
                            break;
                        }
                    }

                    seitigkeitsfaktor = Math.Max(unilateral ? 2.0 : 1.0, seitigkeitsfaktor);

                    // Operators are gathered in the order of the rule keys, then groups, then
                    // codes, so the slots go to the first two GLNs in that order.
                    foreach (var group in rule.groups.Values)
                    {
                        foreach (var code in group.codes.Values)
                        {
                            foreach (var o in code.operateure)
                            {
                                // An operator without a GLN cannot be scored and does not use up a
                                // slot.
                                if (o.gln == null) continue;
                                if (o.gln == "") continue;
                                // Only the first two operators with a GLN across all codes of the
                                // SPLG are scored; any further ones are ignored.
                                if (opStateOperateur1 == null)
                                {
                                    opStateOperateur1 = new OpStateOperateur(o.gln, o.funktion, o.zulassung);
                                }
                                else if (opStateOperateur2 == null)
                                {
                                    opStateOperateur2 = new OpStateOperateur(o.gln, o.funktion, o.zulassung);
                                }
                            }
                        }
                    }
                }

                if (opStateOperateur1 != null)
                {
                    // Both slots get the same factor, the largest one found among this SPLG's
                    // triggered rules.
                    opStateOperateur1.SetSeitigkeitsFaktor(seitigkeitsfaktor);
                }
                if (opStateOperateur2 != null)
                {
                    opStateOperateur2.SetSeitigkeitsFaktor(seitigkeitsfaktor);
                }

                // Bundles both slots, so the deduplication, swap and scoring below work on one
                // object.
                opState = new OpState(opStateOperateur1, opStateOperateur2);

                // An SPLG whose codes carried no operator with a GLN gets no points entries.
                if (opState.IsEmpty()) continue;

                // The same surgeon in both slots counts once, as a single operator.
                if (opState.Has2() && opState.Gln2() == opState.Gln1())
                {
                    opState.secondaryOp = null;
                }

                // When slot 1 has function "2" and slot 2 has function "1", the two are swapped so
                // the primary surgeon gets the primary points.
                if (opState.Has1() && opState.Has2() && opState.Hasfkt1("2") && opState.Hasfkt2("1"))
                {
                    opState.SwitchOperateure();
                }

                if (opState.Has1())
                {
                    // r1 and r2 hold the slot functions. z1 and z2 are true only when the approval
                    // is exactly "1", so "0", "2" or any other text counts as not approved.
                    opState.r1 = opState.primaryOp?.GetFunktion() ?? "1";
                    opState.z1 = opState.primaryOp?.GetZulassung() == "1";
                }

                if (opState.Has2())
                {
                    opState.r2 = opState.secondaryOp?.GetFunktion() ?? "2";
                    opState.z2 = opState.secondaryOp?.GetZulassung() == "1";
                }

                // Nothing to score when neither slot is filled.
                if (!opState.Has1() && !opState.Has2()) continue;

                // Points depend on the approval flags. A lone operator gets 1 if approved and 0 if
                // not. Two operators get 0.5 each if both are approved, and 1 to whichever is the
                // only approved one. The result is multiplied by the factor, so a lone approved
                // surgeon on a qualifying rule scores 1 × 2.0 = 2.0.
                if (opState.Has1() && !opState.Has2())
                {
                    // The lone operator is scored as if the second slot were not approved, so only
                    // its own approval decides.
                    var points1 = GetPunkte1(opState.z1, false);
                    opState.primaryOp?.SetPunkte(points1);
                }
                else
                {
                    // Traced: z1 true and z2 false gives 1 and 0, z1 false and z2 true gives 0 and
                    // 1, and both true gives 0.5 each.
                    var points1 = GetPunkte1(opState.z1, opState.z2);
                    var points2 = GetPunkte2(opState.z1, opState.z2);
                    opState.primaryOp?.SetPunkte(points1);
                    opState.secondaryOp?.SetPunkte(points2);
                }

                if (opState.Has1())
                {
                    // One entry per operator and SPLG, holding points times factor. Two approved
                    // surgeons on a qualifying rule each get 0.5 × 2.0 = 1.0.
                    result.points.Add(new MFZOPoints(opState.Gln1(), spname,
                        (opState.primaryOp?.GetPunkte() ?? 0)
                        * (opState.primaryOp?.GetFaktor() ?? 1)));
                }
                // A secondary operator scored 0 is still recorded, with 0 points, so that every
                // operator taking part shows up.
                if (opState.Has2())
                {
                    result.points.Add(new MFZOPoints(opState.Gln2(), spname,
                        (opState.secondaryOp?.GetPunkte() ?? 0)
                        * (opState.secondaryOp?.GetFaktor() ?? 1)));
                }
            }
        }

        /// <summary>
        /// Writes each collected rule with "++" if it fired and "--" if not, followed by its groups
        /// and codes.
        /// </summary>
        private void VisualizeRules(string label, ICollection<GRule> rules, ICollection<GRule> triggeredRules)
        {
            // Each call writes one section headed by its label, for example "SPLG:", with blank
            // lines around the heading.
            log.Add("");
            log.Add(label +":");
            log.Add("");

            // Keys use the same "splg_rule" shape as GetTriggeredRules, so a rule's fired state
            // can be looked up by name.
            var triggeredMap = new HashSet<string>();

            foreach (var triggeredRule in triggeredRules)
            {
                triggeredMap.Add(triggeredRule.rule?.splg?.name + "_" + triggeredRule.rule?.name);
            }

            foreach (var rule in rules)
            {
                bool triggered = triggeredMap.Contains(rule.rule?.splg?.name + "_" + rule.rule?.name);
                // A traced line: "X R1 groups-required=2 hd=True". The bool is written by
                // ToString, hence "True".
                var logLine = rule.rule?.splg?.name + " " + rule.rule?.name 
                    + " groups-required=" + rule.rule?.minGroupsRequired 
                    + " hd=" + rule.rule?.hd;
                // An unset bound (-1) is shown as "*". For example, min 16 with no max gives "
                // age=16-*".
                if (rule.rule?.splg?.min_alter != -1 || rule.rule?.splg?.max_alter != -1)
                {
                    string minalter = "*";
                    string maxalter = "*";
                    if (rule.rule?.splg?.min_alter != -1)
                    {
                        minalter = rule.rule?.splg?.min_alter.ToString() ?? "";
                    }
                    if (rule.rule?.splg?.max_alter != -1)
                    {
                        maxalter = rule.rule?.splg?.max_alter.ToString() ?? "";
                    }
                    logLine += " age=" + minalter + "-" + maxalter;
                }
                // Shown when either the SPLG or the rule itself is icd_only, matching how
                // GetTriggeredRules applies the flag.
                if (rule.rule?.splg?.icd_only == true || rule.rule?.icd_only == true)
                {
                    logLine += " icd_only";
                }
                if(rule.rule?.needs_chop == true)
                {
                    logLine += " needs_chop";
                }
                if (rule.rule?.splg?.quer == true)
                {
                    logLine += " quer";
                }

                // "++" means the rule fired and "--" that it was collected but failed a check.
                log.Add((triggered?"++":"--") + " " + logLine);

                foreach (var group in rule.groups.Values)
                {
                    // Groups are indented by three spaces and codes by seven, so the log reads as
                    // a tree.
                    var groupLine = group.group?.name + " codes-required=" + group.group?.minCodesRequired;
                    if (group.group?.hdGroup == true)
                    {
                        groupLine += " hd-group";
                    }
                    if (group.group?.needsBilateral == true)
                    {
                        groupLine += " needs-bilateral";
                    }
                    if (group.group?.stop == true)
                    {
                        groupLine += " stop-group";
                    }
                    if (group.group?.stopIfHD == true)
                    {
                        groupLine += " stop-if-hd-group";
                    }
                    log.Add("   " + groupLine);

                    foreach (var code in group.codes.Values)
                    {
                        var codeLine = code.code?.catalogType + " " + code.code?.name;
                        if (code.code?.nnb == true)
                        {
                            codeLine += " nnb";
                        }
                        // The code age is shown only when min_alter is set. min 16 with no max
                        // gives " age(16)", while a code with only max_alter shows no age at all.
                        if(code.code?.min_alter != -1 )
                        {
                            if(code.code?.max_alter != -1)
                            {
                                codeLine += " age(" + code.code?.min_alter + "-" + code.code?.max_alter + ")";
                            }
                            else
                            {
                                codeLine += " age(" + code.code?.min_alter + ")";
                            }
                        }
                        if (code.first)
                        {
                            codeLine += " is-first";
                        }
                        if (code.ambExt)
                        {
                            codeLine += " is-amb-ext";
                        }
                        if (code.laterality != null && code.laterality != "")
                        {
                            codeLine += " laterality=" + code.laterality;
                        }
                        // Only AD codes carry a case value, which ProcessCode stores when it adds
                        // the code.
                        if(code.code?.catalogType == CatalogType.AD)
                        {
                            codeLine += " value=" + code.value;
                        }
                        // Lists every operator stored on the code, with its GLN and function. The
                        // same GLN can appear twice if the code occurred twice.
                        foreach(var o in code.operateure)
                        {
                            if (o.gln == "") continue;
                            codeLine += " op(" + o.gln + "," + o.funktion + ")";
                        }
                        log.Add("       " + codeLine);
                    }
                }
            }
        }

        /// <summary>
        /// The log entries are ordered by priority. Rules of the same SPLG share a priority, so
        /// they collapse into one line.
        /// </summary>
        private void VisualizeSPLGSelection(Result result, ICollection<GRule> triggeredRules)
        {
            log.Add("");
            log.Add("Selection");

            // Keyed by priority, so the section is sorted by ascending priority and a missing SPLG
            // sorts last at 9999.
            var sorted = new SortedDictionary<int, SPLG?>();
            foreach(var triggeredRule in triggeredRules)
            {
                var splg = triggeredRule.rule?.splg;
                
                sorted[splg?.priority ?? 9999] = splg;
            }

            // With no triggered rule the section consists of one fixed line.
            if(sorted.Count == 0)
            {
                log.Add("BP selected");
                return;
            }

            foreach(var splg in sorted.Values)
            {
                // Matched by display name, because result.splg holds the display name.
                if(splg?.display == result.splg)
                {
                    log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:D3} {1,-10} {2}", splg?.priority ?? 9999, splg?.display ?? "", "selected"));
                }
                else if(splg?.excludes.Contains(result.splg) ?? false)
                {
                    // The quer prefix is followed by a leading space in the text, so a quer entry
                    // reads "quer,  excluded".
                    log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:D3} {1,-10} {2}", splg?.priority ?? 9999, splg?.display ?? "",
                        (splg?.quer == true? "quer, ":"") + " excluded due to selected SPLG " + result.splg));
                }
                else if(splg?.quer == true)
                {
                    // Finds the first collected quer SPLG listed in this SPLG's excludes, only to
                    // name it in the log. The quer list itself was not filtered that way.
                    string? excludedBy = null;
                    foreach (var s in result.quer)
                    {
                        if(splg.excludes.Contains(s))
                        {
                            excludedBy = s;
                            break;
                        }
                    }
                    if(excludedBy != null)
                    {
                        log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "{0:D3} {1,-10} {2}", splg?.priority ?? 9999, splg?.display ?? "", "quer excluded due to quer " + excludedBy));
                    }
                    else
                    {
                        log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "{0:D3} {1,-10} {2}", splg?.priority ?? 9999, splg?.display ?? "", "quer"));
                    }
                }
                else
                {
                    // A triggered SPLG that is neither selected, excluded nor quer. "D3" pads the
                    // priority, so 7 prints as "007", and the display name is padded to 10
                    // characters.
                    log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:D3} {1,-10}", splg?.priority, splg?.display));
                }
            }
        }

        /// <summary>
        /// Points for the primary slot: 1 only if slot 1 alone is approved, 0.5 if both are, else
        /// 0. In the last case the credit is split.
        /// </summary>
        private double GetPunkte1(bool z1, bool z2)
        {
            if (!z1 && !z2) return 0;
            else if (z1 && !z2) return 1;
            else if (!z1 & z2) return 0;
            else if (z1 & z2) return 0.5;
            else return 0;
        }

        /// <summary>
        /// Points for the secondary slot: 1 only if slot 2 alone is approved, 0.5 if both are, else
        /// 0.
        /// </summary>
        private double GetPunkte2(bool z1, bool z2)
        {
            if (!z1 && !z2) return 0;
            else if (z1 && !z2) return 0;
            else if (!z1 & z2) return 1;
            else if (z1 & z2) return 0.5;
            else return 0;
        }

        /// <summary>
        /// Only the first 8 characters are read as yyyyMMdd. An unparsable date yields DateTime's
        /// default value, which then falls outside every list period.
        /// </summary>
        private DateTime ParseDate(String date)
        {
            // Anything beyond the date is cut off, so "202307011230" becomes "20230701".
            if (date.Length > 8) date = date.Substring(0, 8);

            try
            {
                return DateTime.ParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch(Exception e)
            {
                // The default DateTime is 1 January of year 1.
                return new DateTime();
            }
        }

        /// <summary>
        /// Checks the mandate at the discharge date if there is one, otherwise without a date.
        /// BP-prefixed SPLGs and NLG are also covered by a BPN mandate.
        /// </summary>
        private bool HasLA(Falldaten fall, string splg)
        {
            // An empty discharge date uses the undated lookup. A non-empty one is parsed and
            // passed as a DateOnly, which drops any time part.
            if(fall.austritt == "")
            {
                if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg))
                {
                    return true;
                }
            }
            else
            {
                var discharge = ParseDate(fall.austritt);
                if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg, DateOnly.FromDateTime(discharge)))
                {
                    return true;
                }
            }

            // This fallback lookup passes no discharge date, even when the case has one.
            if(splg.StartsWith("BP") || splg == "NLG")
            {
                return las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPN");
            }

            return false;
        }

        /// <summary>
        /// SPLG names whose definitions list the code, skipping stop groups. An unknown code gives
        /// an empty set.
        /// </summary>
        private SortedSet<string> GetSPLGsForCode(CatalogType catalog, string codename)
        {
            var result = new SortedSet<string>();
            // Same key shape as InitCodesMap, for example "ICD_" plus the diagnosis code.
            var key = catalog.ToString() + "_" + codename;
            if (codes.ContainsKey(key))
            {
                foreach (var code in codes[key])
                {
                    // Stop groups are skipped because a code there blocks its rule instead of
                    // triggering it, so that SPLG is not a real mapping of the code.
                    if (code.group?.stop == true)
                        continue;

                    // A SortedSet removes duplicates, so a code sitting in two groups of the same
                    // SPLG adds that SPLG once.
                    result.Add(code.group?.rule?.splg?.name ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// Same stop-group skipping as GetSPLGsForCode, keeping only quer SPLGs. GetCodesForQUER
        /// uses it to confirm that an AD value maps to the quer SPLG being checked.
        /// </summary>
        private SortedSet<string> GetSPLGsForCodeOnlyQuer(CatalogType catalog, string codename)
        {
            var result = new SortedSet<string>();
            var key = catalog.ToString() + "_" + codename;
            if (codes.ContainsKey(key))
            {
                foreach (var code in codes[key])
                {
                    if (code.group?.stop == true)
                        continue;
                    if (code.group?.rule?.splg?.quer == true)
                    {
                        result.Add(code.group?.rule?.splg?.name ?? "");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same as GetSPLGsForCode without the quer SPLGs. The episode check uses it, because
        /// transfers are judged only against non-quer SPLGs.
        /// </summary>
        private SortedSet<string> GetSPLGsForCodeWithoutQuer(CatalogType catalog, string codename)
        {
            var result = new SortedSet<string>();
            var key = catalog.ToString() + "_" + codename;
            if (codes.ContainsKey(key))
            {
                foreach (var code in codes[key])
                {
                    if (code.group?.stop == true)
                        continue;
                    if (code.group?.rule?.splg?.quer == true)
                        continue;
                    result.Add(code.group?.rule?.splg?.name ?? "");
                }
            }

            return result;
        }

        /// <summary>
        /// Pads on the right, so a date keeps its leading digits.
        /// </summary>
        private string Fill(string s, char fill, int length)
        {
            while (s.Length < length)
            {
                s = s + fill;
            }
            return s;
        }

        /// <summary>
        /// Joins with single spaces and trims the trailing one. {"a","b"} gives "a b", and an empty
        /// set gives "".
        /// </summary>
        private string AsString(IEnumerable<string> enumerable)
        {
            var result = new StringBuilder();
            foreach (string s in enumerable)
            {
                result.Append(s);
                result.Append(" ");
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Checks transferred episodes (movements of type "1" at another hospital number). It looks
        /// for codes dated inside the episode whose triggered non-quer SPLG has no mandate at that
        /// hospital. The first such episode sets state 43 and returns at once. If codes fell into
        /// episodes without a problem, 12 or 13 is set depending on whether the main hospital holds
        /// the primary mandate.
        /// </summary>
        private void CheckEpisodes(Falldaten fall,
                Result result,
                List<string> triggeredlgs,
                bool hasPrimaryLA,
                Dictionary<int, SortedSet<string>> lcstates)
        {
            // A single movement at the case's own hospital is no transfer.
            if (fall.bewegungen.Count == 1 && fall.bewegungen[0].burnr == fall.burnr) return;

            // Becomes true once any case code maps to a non-quer SPLG during an episode scan, even
            // if no mandate problem follows. It alone decides whether state 12 or 13 is recorded.
            bool matchedEpisode = false;
            foreach (var bew in fall.bewegungen)
            {
                // Only movements of kind "1" with a hospital number are treated as transfers. All
                // other movements are ignored.
                if (bew.art != "1") continue;
                if (bew.burnr == null || bew.burnr.Equals("")) continue;

                // Only the hospital number changes for the episode. Postcode, site, discharge and
                // canton are still taken from the main case when the list is searched.
                var f = new Falldaten();
                f.burnr = bew.burnr;
                f.plz = fall.plz;
                f.standort = fall.standort;
                f.austritt = fall.austritt;
                f.wohnkanton = fall.wohnkanton;

                // Labels like "beginn-ende @ burnr" for the episodes that caused a problem, shown
                // in the state 43 log line.
                SortedSet<string> episode = new SortedSet<string>();

                try
                {
                    // Timestamps are padded on the right with '0' to 14 digits, so "20230115"
                    // becomes 20230115000000. An unparsable episode date skips the whole episode
                    // through the catch below.
                    var eStart = DateTime.ParseExact(Fill(bew.beginn, '0', 14), "yyyyMMddHHmmss",
                        System.Globalization.CultureInfo.InvariantCulture);
                    var eEnd = DateTime.ParseExact(Fill(bew.ende, '0', 14), "yyyyMMddHHmmss",
                        System.Globalization.CultureInfo.InvariantCulture);

                    // Despite its name, this set also collects ICD codes and AD names that lack a
                    // mandate at the transfer hospital.
                    SortedSet<string> episodeChopCodes = new SortedSet<string>();
                    foreach (var behandlung in fall.behandlungen)
                    {
                        DateTime? hStart = null;
                        // A treatment whose start date cannot be parsed is skipped alone instead
                        // of ending the whole episode.
                        try
                        {
                            hStart = DateTime.ParseExact(Fill(behandlung.beginn, '0', 14),
                                "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch(Exception e)
                        {
                            continue;
                        }
                        if (hStart == null) continue;
                        // Both episode bounds are inclusive.
                        if (hStart < eStart) continue;
                        if (hStart > eEnd) continue;

                        // Treatments without any non-quer SPLG mapping are ignored and do not set
                        // `matchedEpisode`.
                        var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.CHOP, behandlung.code);
                        if (splgs.Count == 0) continue;

                        matchedEpisode = true;
                        bool splgtriggered = false;
                        // The code counts only if at least one of its SPLGs is among the triggered
                        // non-quer SPLGs of the whole case.
                        foreach (var s in splgs)
                        {
                            if (triggeredlgs.Contains(s))
                            {
                                splgtriggered = true;
                                break;
                            }
                        }
                        if (!splgtriggered) continue;

                        // Looks up the mandate at the transfer hospital through `f`. One mandated
                        // SPLG among the code's mappings is enough.
                        bool hasAnyLA = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(f, s))
                            {
                                hasAnyLA = true;
                                break;
                            }
                        }
                        if (!hasAnyLA)
                        {
                            episodeChopCodes.Add(behandlung.code);
                            episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                        }
                    }

                    // Diagnoses carry no dates here, so each diagnosis is tested against every
                    // transfer episode.
                    foreach (var diagnose in fall.diagnosen)
                    {
                        var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.ICD, diagnose.code);
                        if (splgs.Count == 0) continue;

                        matchedEpisode = true;
                        // Diagnoses and AD codes count for the episode only when they also map to
                        // the primary SPLG. CHOP codes only need some triggered SPLG.
                        if (!splgs.Contains(result.splg_raw))
                        {
                            // Skips diagnoses that do not map to the primary SPLG.
                            // `matchedEpisode` has already been set for them.
                            continue;
                        }
                        bool splgtriggered = false;
                        foreach (var s in splgs)
                        {
                            if (triggeredlgs.Contains(s))
                            {
                                splgtriggered = true;
                                break;
                            }
                        }
                        if (!splgtriggered) continue;

                        bool hasAnyLA = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(f, s))
                            {
                                hasAnyLA = true;
                                break;
                            }
                        }
                        if (!hasAnyLA)
                        {
                            episodeChopCodes.Add(diagnose.code);
                            episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                        }
                    }

                    // Each AD loop takes the names with one prefix, then the entries of that name
                    // belonging to the primary SPLG. An entry counts when the case value lies in
                    // its half-open range. SSW "38" against min 37 and max 42 matches.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("SSW")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            // ParseSSW reads only the first two characters and gives -1 when
                            // missing, so a missing value matches no range starting at 0.
                            int age = ParseSSW(fall, result);
                            if (code.min_value <= age && age < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Same test on the GGW value. A missing value reads as -1, and a value outside
                    // 250 to 20000 is still compared after raising warning 14.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("GGW")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int value = ParseGGW(fall, result);
                            if (code.min_value <= value && value < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Same test on the DMB value. A missing value is -1, and values outside 0 to
                    // 10000 raise warning 15 but are still compared.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("DMB")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int value = ParseDMB(fall, result);
                            if (code.min_value <= value && value < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Same test on the age in years. A missing age is taken as 50, so an "Alter"
                    // range that contains 50 matches a case without an age.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("Alter")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int age = ParseAgeY(fall, result);
                            if (code.min_value <= age && age < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Same test on the age in days. A missing value reads as 0, so a days range
                    // starting at 0 matches a case with no day count.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("Tage")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int age = ParseAgeD(fall, result);
                            if (code.min_value <= age && age < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Same test on the Freiwilligkeit value. A missing value is -1, and no range
                    // warning exists for it.
                    foreach (var adcode in adcodes.Keys)
                    {
                        if (!adcode.StartsWith("Freiwilligkeit")) continue;
                        if (!codes.ContainsKey("AD_" + adcode)) continue;
                        foreach (var code in codes["AD_" + adcode])
                        {
                            if(code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int value = ParseFreiwilligkeit(fall, result);
                            if (code.min_value <= value && value < code.max_value)
                            {
                                var splgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode);
                                if (splgs.Count == 0) continue;

                                matchedEpisode = true;
                                if (!splgs.Contains(result.splg_raw))
                                {
                                    continue;
                                }
                                bool splgtriggered = false;
                                foreach (var s in splgs)
                                {
                                    if (triggeredlgs.Contains(s))
                                    {
                                        splgtriggered = true;
                                        break;
                                    }
                                }
                                if (!splgtriggered) continue;

                                bool hasAnyLA = false;
                                foreach (var s in splgs)
                                {
                                    if (HasLA(f, s))
                                    {
                                        hasAnyLA = true;
                                        break;
                                    }
                                }
                                if (!hasAnyLA)
                                {
                                    episodeChopCodes.Add(adcode);
                                    episode.Add(bew.beginn + "-" + bew.ende + " @ " + bew.burnr);
                                }
                            }
                        }
                    }

                    // Returning here also skips the 12 or 13 recording below, because a found
                    // problem outranks it.
                    if (episodeChopCodes.Count > 0)
                    {
                        lcstates[43] = episodeChopCodes;
                        log.Add("43 Missing LA for episodes " + AsString(episode) + " due to codes " + AsString(lcstates[43]));
                        return; // return here directly
                    }

                }
                catch (Exception ex)
                {
                    // Any exception while handling the episode, including one from a list lookup,
                    // silently skips that episode. Problems already found in it are lost, and
                    // later episodes are still checked.
                    continue;
                }
            }


            // Runs only after every transfer episode passed. State 13 means the case's own
            // hospital holds the primary mandate, and state 12 that it does not.
            if (matchedEpisode)
            {
                if (hasPrimaryLA)
                {
                    lcstates[13] = new SortedSet<string>();
                    log.Add("13 All episodes are OK");
                }
                else
                {
                    lcstates[12] = new SortedSet<string>();
                    log.Add("12 All episodes are OK");
                }
            }
        }

        private void Check30(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            // Called only when the primary SPLG has no mandate, so the primary itself never counts
            // as an alternative for the codes collected here.
            var codesForSplg = GetCodesForSPLG(fall, result);
            if(codesForSplg.Count > 0)
            {
                lcstates[30] = codesForSplg;
                log.Add("30 No LA for " + result.splg + " due to codes " + AsString(lcstates[30]));
            }
        }

        /// <summary>
        /// State 10 needs every code that maps to the primary SPLG to also have an alternative SPLG
        /// with a mandate. The first code without one ends the check with no state set, even if
        /// earlier codes were already collected.
        /// </summary>
        private void Check10AlternateSPLG(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            // Collects the codes for which an alternative was found. They are stored only if the
            // check reaches its end.
            var missingLACodes = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                // Codes not mapping to the primary SPLG play no part in the alternative check.
                if (!splgs.Contains(result.splg_raw)) continue;
                bool foundAlternative = false;
                foreach (var s in splgs)
                {
                    // The alternative must differ from the primary, which lacks a mandate anyway.
                    if (s == result.splg_raw) continue;
                    if (HasLA(fall, s))
                    {
                        foundAlternative = true;
                        // This log line stays even if a later code ends the check without state
                        // 10.
                        log.Add("10 Code " + behandlung.code + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                        break;
                    }
                }
                if(!foundAlternative)
                {
                    return;
                }
                missingLACodes.Add(behandlung.code);
            }
            foreach (var diagnose in fall.diagnosen)
            {
                var splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(result.splg_raw)) continue;
                bool foundAlternative = false;
                foreach (var s in splgs)
                {
                    if (s == result.splg_raw) continue;
                    if (HasLA(fall, s))
                    {
                        foundAlternative = true;
                        log.Add("10 Code " + diagnose.code + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                        break;
                    }
                }
                if (!foundAlternative)
                {
                    return;
                }
                missingLACodes.Add(diagnose.code);
            }
            // AD names are handled like codes. Only entries belonging to the primary SPLG, whose
            // half-open range holds the case value, need an alternative.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("SSW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    // Restricts the check to entries of the primary SPLG, so an AD name whose
                    // matching entries belong only to other SPLGs is skipped.
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseSSW(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Same alternative test for GGW names, comparing the value from ParseGGW with each
            // entry's range.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("GGW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseGGW(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Same alternative test for DMB names, comparing the value from ParseDMB with each
            // entry's range.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("DMB")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseDMB(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Same alternative test for age names, which use the age in years with 50 as the
            // fallback.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Alter")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseAgeY(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Same alternative test for names matched on the age in days.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Tage")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseAgeD(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Same alternative test for Freiwilligkeit names, where a missing value reads as -1.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Freiwilligkeit")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (s == result.splg_raw) continue;
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + s + " found");
                                break;
                            }
                        }
                        if (!foundAlternative)
                        {
                            return;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // State 10 is recorded only if at least one code needed an alternative and every one
            // of them found it.
            if (missingLACodes.Count > 0) lcstates[10] = missingLACodes;
        }

        /// <summary>
        /// State 11 applies only when every CHOP code that maps to the primary SPLG is amb-ext
        /// ("3"). Any other such code ends the check without a state.
        /// </summary>
        private void Check11AmbExt(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            var sortedset = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (!splgs.Contains(result.splg_raw)) continue;
                // Only the exact text "3" counts as amb-ext, and null or any other value ends the
                // check.
                if(behandlung.ambExt != "3")
                {
                    return;
                }
                sortedset.Add(behandlung.code);
            }
            if (sortedset.Count > 0)
            {
                lcstates[11] = sortedset;
                    // Recorded only when at least one CHOP code maps to the primary SPLG. ICD and
                    // AD codes are not considered here.
                    log.Add("11 The codes " + AsString(sortedset) + " trigger SPLG " + result.splg +" without LA, but they are amb-ext and thus OK");
            }
        }

        /// <summary>
        /// Collects codes that trigger the primary SPLG and have no mandated SPLG among all of
        /// their mappings. Amb-ext CHOP codes are exempt. A non-empty result becomes state 30.
        /// </summary>
        private SortedSet<string> GetCodesForSPLG(Falldaten fall, Result result)
        {
            var missingLACodes = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                // Only codes that map to the primary SPLG are examined, and the rest are ignored.
                if (!splgs.Contains(result.splg_raw)) continue;
                bool foundAlternative = false;
                // Every mapping of the code is tried, including the primary itself. The caller
                // runs this only when the primary lacks a mandate, so another mapping has to
                // supply one.
                foreach (var s in splgs)
                {
                    if (HasLA(fall, s))
                    {
                        foundAlternative = true;
                        break;
                    }
                }
                if (foundAlternative)
                {
                    continue;
                }
                // The amb-ext exemption applies only after no mandate was found, and only to
                // treatments.
                if (behandlung.ambExt == "3")
                {
                    continue;
                }
                missingLACodes.Add(behandlung.code);
            }
            foreach (var diagnose in fall.diagnosen)
            {
                var splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(result.splg_raw)) continue;
                bool foundAlternative = false;
                foreach (var s in splgs)
                {
                    if (HasLA(fall, s))
                    {
                        foundAlternative = true;
                        break;
                    }
                }
                if (foundAlternative)
                {
                    continue;
                }
                // Diagnoses have no amb-ext exemption. A diagnosis without a mandated mapping is
                // always collected.
                missingLACodes.Add(diagnose.code);
            } 
            // AD names are collected when an entry of the primary SPLG matches the case value and
            // none of the name's mappings holds a mandate.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("SSW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseSSW(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // GGW names go through the same test, using the value from ParseGGW.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("GGW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseGGW(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // DMB names go through the same test, using the value from ParseDMB.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("DMB")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseDMB(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Age names go through the same test, using the age in years (50 if missing).
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Alter")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseAgeY(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Day-count names go through the same test, using the age in days (0 if missing).
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Tage")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int age = ParseAgeD(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Freiwilligkeit names go through the same test, using the parsed value (-1 if
            // missing).
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Freiwilligkeit")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int value = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool foundAlternative = false;
                        foreach (var s in splgs)
                        {
                            if (HasLA(fall, s))
                            {
                                foundAlternative = true;
                                break;
                            }
                        }
                        if (foundAlternative)
                        {
                            continue;
                        }
                        missingLACodes.Add(code.name);
                    }
                }
            } 
            return missingLACodes;
        }

        /// <summary>
        /// Codes that do not map to the primary SPLG but trigger another SPLG in which every mapped
        /// SPLG lacks a mandate. A code mapping only to NLG is ignored. `s2` names the last SPLG
        /// tested, which is used for the log.
        /// </summary>
        private void Check40AlternateTriggerNoLA(Falldaten fall, Result result, 
            List<string> triggeredlgs, Dictionary<int, SortedSet<string>> lcstates)
        {
            var missingLACodes = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                // Amb-ext treatments are skipped before any lookup.
                if (behandlung.ambExt == "3") continue;
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                // Codes that map to the primary SPLG are covered by its mandate and are skipped,
                // and unmapped codes are skipped too.
                if (splgs.Contains(result.splg_raw)) continue;
                if (splgs.Count == 0) continue;

                bool isTriggered = false;
                foreach (var s in splgs)
                {
                    if(triggeredlgs.Contains(s))
                    {
                        isTriggered = true;
                        break;
                    }
                }
                // The caller passes the triggered non-quer SPLGs, so a code mapping only to quer
                // SPLGs never reaches this point.
                if (!isTriggered) continue;

                // A code whose only mapping is NLG is skipped.
                if (splgs.Count == 1 && splgs.Contains("NLG")) continue;

                bool noneHasLA = true;
                // Holds the last SPLG tried. When none has a mandate, this is the last name in the
                // sorted set, and the log names that one.
                string s2 = "";
                foreach (var s in splgs)
                {
                    s2 = s;
                    if (HasLA(fall, s))
                    {
                        noneHasLA = false;
                        s2 = "";
                        break;
                    }
                }
                if (noneHasLA)
                {
                    missingLACodes.Add(behandlung.code);
                    log.Add("40 The code " + behandlung.code + " triggers the SPLG " + result.splg + " with LA, but also the SPLG " + s2 + " without LA");
                }
            }
            // Only treatments are checked for state 40. Diagnoses and AD values are not part of
            // this check.
            if (missingLACodes.Count > 0) lcstates[40] = missingLACodes;
        }

        /// <summary>
        /// Collects every non-amb-ext CHOP code, diagnosis and matching AD value that maps to BPM.
        /// This runs only for hospitals holding BPE without BPM.
        /// </summary>
        private void Check41ElectiveBPM(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            var missingLACodes = new SortedSet<string>();
            // Unlike the other checks, this one has no condition on the primary SPLG. Any code
            // that maps to BPM is collected.
            foreach (var behandlung in fall.behandlungen)
            {
                if (behandlung.ambExt == "3") continue;
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                if (splgs.Contains("BPM"))
                {
                    missingLACodes.Add(behandlung.code);
                }
            }
            foreach (var diagnose in fall.diagnosen)
            {
                var splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (splgs.Contains("BPM"))
                {
                    missingLACodes.Add(diagnose.code);
                }
            }
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("SSW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                // Every entry of the name is tested against its own range, not only entries of
                // BPM. A name can be added several times, and the SortedSet keeps it once.
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseSSW(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // GGW names are collected under the same rule: some entry's range holds the value and
            // the name maps to BPM.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("GGW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseGGW(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // DMB names are collected under the same rule, using the value from ParseDMB.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("DMB")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseDMB(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // Age names are collected under the same rule, using the age in years.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Alter")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseAgeY(fall, result); 
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // Day-count names are collected under the same rule, using the age in days.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Tage")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseAgeD(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // Freiwilligkeit names are collected under the same rule, using the parsed value.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Freiwilligkeit")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        if (splgs.Contains("BPM"))
                        {
                            missingLACodes.Add(adcode);
                        }
                    }
                }
            }
            // State 41 is recorded whenever at least one code maps to BPM, whatever the primary
            // SPLG.
            if (missingLACodes.Count > 0) lcstates[41] = missingLACodes;
        }

        /// <summary>
        /// Collects codes mapping to a BPE-prefixed SPLG that the hospital does not hold.
        /// </summary>
        private void Check42ElectiveBPE(Falldaten fall, Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            var missingLACodes = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                if (behandlung.ambExt == "3") continue;
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                // Every BPE-prefixed mapping is checked through HasLA. Since "BPE" starts with
                // "BP", a BPN mandate also satisfies it through HasLA's fallback.
                foreach (var spname in splgs)
                {
                    if (!spname.StartsWith("BPE")) continue;
                    if (!HasLA(fall, spname))
                    {
                        missingLACodes.Add(behandlung.code);
                    }
                }
            }
            foreach (var diagnose in fall.diagnosen)
            {
                var splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                foreach (var spname in splgs)
                {
                    if (!spname.StartsWith("BPE")) continue;
                    if (!HasLA(fall, spname))
                    {
                        missingLACodes.Add(diagnose.code);
                    }
                }
            }
            // AD names are tested entry by entry against their ranges like in Check41, then each
            // BPE-prefixed mapping is checked for a mandate.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("SSW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseSSW(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // GGW names follow the same range and mandate test.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("GGW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseGGW(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // DMB names follow the same range and mandate test.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("DMB")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseDMB(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // Age names follow the same range and mandate test, using the age in years.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Alter")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseAgeY(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // Day-count names follow the same range and mandate test, using the age in days.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Tage")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int age = ParseAgeD(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // Freiwilligkeit names follow the same range and mandate test.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Freiwilligkeit")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    int value = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCode(CatalogType.AD, adcode);
                        foreach (var spname in splgs)
                        {
                            if (!spname.StartsWith("BPE")) continue;
                            if (!HasLA(fall, spname))
                            {
                                missingLACodes.Add(adcode);
                            }
                        }
                    }
                }
            }
            // State 42 needs only one code with a BPE mapping that has no mandate.
            if (missingLACodes.Count > 0) lcstates[42] = missingLACodes;
        }

        /// <summary>
        /// Collects the case codes that map to the given quer SPLG. For CHOP and ICD codes, any
        /// mapping counts. AD codes count only when their own entry belongs to that quer SPLG and
        /// the case value lies in the entry's half-open range.
        /// </summary>
        private SortedSet<string> GetCodesForQUER(Falldaten fall, Result result, string quer)
        {
            var missingLACodes = new SortedSet<string>();
            foreach (var behandlung in fall.behandlungen)
            {
                var splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code);
                // Treatments are collected whatever their amb-ext state.
                if (!splgs.Contains(quer)) continue;

                missingLACodes.Add(behandlung.code);
            }
            foreach (var diagnose in fall.diagnosen)
            {
                var splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code);
                if (!splgs.Contains(quer)) continue;

                missingLACodes.Add(diagnose.code);
            }
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("SSW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    // Only entries whose own SPLG is this quer SPLG are tested, so another SPLG's
                    // range for the same AD name is not used.
                    if(code.group?.rule?.splg?.name != quer) continue;
                    int age = ParseSSW(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;
                        
                        missingLACodes.Add(code.name);
                    }
                }
            }
            // GGW entries of this quer SPLG are tested the same way.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("GGW")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int value = ParseGGW(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;

                        missingLACodes.Add(code.name);
                    }
                }
            }
            // DMB entries of this quer SPLG are tested the same way.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("DMB")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int value = ParseDMB(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;

                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Age entries of this quer SPLG are tested the same way, using the age in years.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Alter")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int age = ParseAgeY(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;

                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Day-count entries of this quer SPLG are tested the same way.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Tage")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int age = ParseAgeD(fall, result);
                    if (code.min_value <= age && age < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;

                        missingLACodes.Add(code.name);
                    }
                }
            }
            // Freiwilligkeit entries of this quer SPLG are tested the same way.
            foreach (var adcode in adcodes.Keys)
            {
                if (!adcode.StartsWith("Freiwilligkeit")) continue;
                if (!codes.ContainsKey("AD_" + adcode)) continue;
                foreach (var code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int value = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= value && value < code.max_value)
                    {
                        var splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode);
                        if (splgs.Count == 0 || !splgs.Contains(quer)) continue;

                        missingLACodes.Add(code.name);
                    }
                }
            }
            return missingLACodes;
        }

        /// <summary>
        /// Mandate check (lactrl). The hospital list is tried in turn with the given site, without
        /// site, with a single-digit site left-padded with "0", and finally by hospital number
        /// alone. If no list matches, the result is 99. Otherwise the individual checks record
        /// their states in `lcstates`, and the first state found in the fixed priority order below
        /// becomes result.lactrl.
        /// </summary>
        private void CalculateLC(Falldaten fall, int agey, int aged, Result result)
        {
            log.Add("");
            log.Add("LACTRL:");
            log.Add("");
            // The first lookup uses the site as given. The fallbacks below run only while the
            // result is still NO_LIST_EXISTS.
            var slstatus = las.GetStatus(fall.burnr, fall.plz, fall.standort, kanton);
            if (slstatus == ListState.NO_LIST_EXISTS)
            {
                slstatus = las.GetStatus(fall.burnr, fall.plz, kanton);
            }
            if (slstatus == ListState.NO_LIST_EXISTS && fall.standort != null && fall.standort.Length == 1)
            {
                // For example, site "3" is tried as "03".
                slstatus = las.GetStatus(fall.burnr, fall.plz, "0"+fall.standort, kanton);
            }
            if (slstatus == ListState.NO_LIST_EXISTS)
            {
                // The last attempt passes an empty postcode through the site-less overload.
                slstatus = las.GetStatus(fall.burnr, "", kanton);
            }
            // Overwrites the site-less status that Group stored when it created the result.
            result.slst = (int)slstatus;

            var lcstates = new Dictionary<int, SortedSet<string>>();
            if(slstatus == ListState.NO_LIST_EXISTS)
            {
                result.lactrl = 99;
                // State 99 has no codes, and the selection log shows it as selected.
                lcstates[99] = new SortedSet<string>();
                log.Add("no matching list found");
                VisualizeLC(result, lcstates);
                return;
            }
            else
            {
                // Starts from 0, which stays the result when no check records a state of the
                // current priority list.
                result.lactrl = 0;
                result.lactrlcodes.Clear();
            }

            // A primary SPLG of NLG always gives 0 without further checks.
            if(result.splg == "NLG")
            {
                lcstates[0] = new SortedSet<string>();
                log.Add("Set to 0 due to NLG SPLG");
                VisualizeLC(result, lcstates);
                return;
            }

            // CodeFilterAll builds the tree from every entry, so the mandate checks see all
            // mappings whatever their flags.
            var rulesMap = CollectCodesGroupsRules(fall, result, new CodeFilterAll());
            var triggeredRules = GetTriggeredRules(rulesMap, agey, aged);
            var triggeredlgs = GetLGs(triggeredRules);
            // Only the non-quer triggered SPLGs are passed on to the episode and state 40 checks.
            var triggeredlgsWithoutQuer = GetLGsWithoutQuer(triggeredRules);

            // HasLA gets result.splg, the display name, while the code checks compare definition
            // names through result.splg_raw.
            if(!HasLA(fall, result.splg))
            {
                // All four checks run and only record states. Which state becomes lactrl is
                // decided by the priority lists further down.
                Check30(fall, result, lcstates);
                Check10AlternateSPLG(fall, result, lcstates);
                Check11AmbExt(fall, result, lcstates);
                CheckEpisodes(fall, result, triggeredlgsWithoutQuer, false, lcstates);
            }
            else
            {
                // With the primary mandate held, the only remaining issues are codes triggering
                // other unmandated SPLGs and transfer episodes.
                Check40AlternateTriggerNoLA(fall, result, triggeredlgsWithoutQuer, lcstates);
                CheckEpisodes(fall, result, triggeredlgsWithoutQuer, true, lcstates);
            }

            // Elective-birth checks run only when the hospital holds BPE but not BPM.
            if (IsBPE(fall))
            {
                Check41ElectiveBPM(fall, result, lcstates);
                Check42ElectiveBPE(fall, result, lcstates);
            }

            // Only the first quer SPLG without a mandate that yields codes sets state 31; the
            // break stops the search there.
            foreach(var quer in result.quer)
            {
                // Only quer SPLGs without a mandate are examined. A quer SPLG whose case codes are
                // all empty is passed over and the next one is tried.
                if(!HasLA(fall, quer))
                {
                    var querCodes = GetCodesForQUER(fall, result, quer);
                    if (querCodes.Count > 0)
                    {
                        if (!lcstates.ContainsKey(31))
                        {
                            lcstates[31] = querCodes;
                        }
                        else
                        {
                            var union = new SortedSet<string>();
                            union.UnionWith(lcstates[31]);
                            union.UnionWith(querCodes);
                            lcstates[31] = union;
                        }
                        log.Add("31 due to " + quer + ", Codes: " + AsString(lcstates[31]));
                        break;
                    }
                }
            }

            if(bereich == Bereich.Akutsomatik)
            {
                // The child check runs only in Akutsomatik, only without KINC, and only when the
                // SPLG is not a NEO one. With KINB each CHOP code outside NLG needs the patient to
                // be at least its own min_alter, or 16 if it has none. With neither KINB nor KINC,
                // any patient under 16 gives state 50.
                if (
                    !las.HasLA(fall.burnr, fall.plz, fall.standort == null ? "" : fall.standort, kanton,
                    "KINC")
                    &&
                    !result.splg.StartsWith("NEO")
                    )
                {
                    // With KINB, each CHOP code checks its own age limit. Codes outside NLG
                    // without a min_alter default to 16.
                    if (las.HasLA(fall.burnr, fall.plz, fall.standort == null ? "" : fall.standort, kanton,
                        "KINB"))
                    {
                        var codelines = new SortedSet<string>();
                        var requiredchopcodes = new SortedSet<string>();
                        foreach (var behandlung in fall.behandlungen)
                        {
                            // Uses the same key shape as InitCodesMap, so unknown treatment codes
                            // are skipped.
                            var key = "CHOP_" + behandlung.code;
                            if (!codes.ContainsKey(key)) continue;
                            foreach (var code in codes[key])
                            {
                                // NLG entries never impose an age limit.
                                if (code.group?.rule?.splg?.name == "NLG") continue;
                                var required = 16;
                                if (code.min_alter != -1)
                                {
                                    required = code.min_alter;
                                }
                                if (agey < required)
                                {
                                    // Traced: agey 12 with min_alter -1 gives required 16, so
                                    // "age16" is added with the code. The same code with min_alter
                                    // 10 adds nothing.
                                    codelines.Add("age" + required);
                                    requiredchopcodes.Add(code.name);
                                }
                            }
                        }
                        if(codelines.Count > 0)
                        {
                            lcstates[50] = codelines;
                            log.Add("50 due to "+AsString(lcstates[50]) + ", Codes: " + AsString(requiredchopcodes));
                        }
                    }
                    else if (agey < 16)
                    {
                        // A child under 16 with neither KINB nor KINC gets state 50, whatever its
                        // codes.
                        var s = new SortedSet<string>();
                        s.Add("age16");
                        lcstates[50] = s;
                        log.Add("50 due to age < 16 and no KINB/KINC");
                    }
                }
            }

            // Repeats the mandate lookup from above instead of keeping the earlier result.
            if (!HasLA(fall, result.splg))
            {
                // Without a mandate for the primary SPLG, priority runs 31, 50, 10, 11, 30. State
                // 30 is suppressed when the episode check found all transfers in order (12 or 13).
                // States 10 and 11 give way to 41 or 42 when an elective-birth problem exists.
                foreach (int key in new int[] { 31, 50, 10, 11, 30 })
                {
                    if (key == 30 && (lcstates.ContainsKey(12) || lcstates.ContainsKey(13)))
                    {
                        continue;
                    }
                    if (lcstates.ContainsKey(key))
                    {
                        if (key == 10 || key == 11)
                        {
                            if (lcstates.ContainsKey(41))
                            {
                                result.lactrl = 41;
                                foreach (string s in lcstates[41])
                                {
                                    result.lactrlcodes.Add(s);
                                }
                                VisualizeLC(result, lcstates);
                                return;
                            }
                            else if (lcstates.ContainsKey(42))
                            {
                                result.lactrl = 42;
                                foreach (string s in lcstates[42])
                                {
                                    result.lactrlcodes.Add(s);
                                }
                                VisualizeLC(result, lcstates);
                                return;
                            }
                        }
                        // The codes of the chosen state become lactrlcodes, and the log then marks
                        // that state.
                        result.lactrl = key;
                        foreach (string s in lcstates[key])
                        {
                            result.lactrlcodes.Add(s);
                        }
                        VisualizeLC(result, lcstates);
                        return;
                    }
                }
            }
            else
            {
                // With a mandate, priority runs 41, 42, 40, 43, 31, 50. An episode problem (43) is
                // reported as lactrl 40 with the episode codes, and 40 is suppressed when 12 or 13
                // is present.
                foreach(var key in new int[] { 41, 42, 40, 43, 31, 50})
                {
                    if (key == 40 && (lcstates.ContainsKey(12) || lcstates.ContainsKey(13)))
                    {
                        continue;
                    }
                    if (lcstates.ContainsKey(key))
                    {
                        // The codes are copied first, so when 43 is reported as 40, lactrlcodes
                        // hold the episode codes.
                        foreach (string s in lcstates[key])
                        {
                            result.lactrlcodes.Add(s);
                        }
                        if (key == 43)
                        {
                            result.lactrl = 40;
                        }
                        else
                        {
                            result.lactrl = key;
                        }
                        VisualizeLC(result, lcstates);
                        return;
                    }
                }
            }

            // State 0 is added only so the log's selection lines show the accepted result.
            if (result.lactrl == 0)
            {
                lcstates[0] = new SortedSet<string>();
            }

            VisualizeLC(result, lcstates);
        }

        /// <summary>
        /// Logs every state found, and marks the one that became lactrl.
        /// </summary>
        private void VisualizeLC(Result result, Dictionary<int, SortedSet<string>> lcstates)
        {
            log.Add("");
            log.Add("Selection");

            // Every state found is listed, not just the chosen one, so the log shows what a
            // lower-priority state would have been.
            foreach (var key in lcstates.Keys)
            {
                var codes = lcstates[key];
                // "{0,2}" right-aligns the state, so 0 prints as " 0" and 43 as "43".
                if (key == result.lactrl)
                {
                    log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0,2}: {1}  selected", key, AsString(codes)));
                }
                else
                {
                    log.Add(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0,2}: {1}", key, AsString(codes)));
                }
            }
        }

        /// <summary>
        /// Calls the list directly instead of through Grouper.HasLA, so no discharge date is used
        /// and no BPN fallback applies.
        /// </summary>
        private bool IsBPE(Falldaten fall)
        {
            return
                 las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPE")
                 && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPM");
        }

        /// <summary>
        /// Builds the rule tree for one pass. Only the first diagnosis is flagged `first`; its
        /// zusatz code is added with `first` false. Only the first two operators of each treatment
        /// are taken. AD codes are added for every AD name whose range contains the case value.
        /// </summary>
        private Dictionary<string, GRule> CollectCodesGroupsRules(Falldaten fall, Result result, CodeFilter filter)
        {
            var rulesMap = new Dictionary<string, GRule>();

            bool first = true;

            // Warning 31 is added once per pass, so a case without diagnoses can carry it several
            // times.
            if(fall.diagnosen.Count == 0)
            {
                result.errorcode.Add(new ErrorCode("w", 31));
            }

            foreach(var diagnose in fall.diagnosen)
            {
                CodeData data = new CodeData();
                data.laterality = diagnose.seitigkeit;
                data.first = first;
                data.ambExt = false;
                ProcessCode(result, CatalogType.ICD, diagnose.code, data, rulesMap, filter, fall);
                // Only the first diagnosis adds its zusatz code, which joins the same rule tree
                // but never counts as the main diagnosis.
                if (first && diagnose.zusatz != "")
                {
                    // The same CodeData is reused for the zusatz call, which is why `first` is
                    // reset before it.
                    data.first = false;
                    ProcessCode(result, CatalogType.ICD, diagnose.zusatz, data, rulesMap, filter, fall);
                }
                first = false;
            }

            first = true;

            foreach(var behandlung in fall.behandlungen)
            {
                CodeData data = new CodeData();
                data.laterality = behandlung.seitigkeit;
                data.first = first;
                // Only the exact text "3" marks a treatment as amb-ext, and null counts as not
                // amb-ext.
                data.ambExt = behandlung.ambExt != null && behandlung.ambExt == "3";

                // Only the first two operators are copied, and a third or later one does not take
                // part in operator scoring.
                if (behandlung.operateure != null)
                {
                    if (behandlung.operateure.Count > 0)
                    {
                        var op = behandlung.operateure[0];
                        data.op1 = op.gln;
                        data.funktion1 = op.funktion;
                        data.zulassung1 = op.zulassung;
                    }
                    if (behandlung.operateure.Count > 1)
                    {
                        var op = behandlung.operateure[1];
                        data.op2 = op.gln;
                        data.funktion2 = op.funktion;
                        data.zulassung2 = op.zulassung;
                    }
                }

                ProcessCode(result, CatalogType.CHOP, behandlung.code, data, rulesMap, filter, fall);
                first = false;
            }

            // All AD codes share this data: no laterality, never first, never amb-ext, and no
            // operators.
            var adData = new CodeData();
            adData.laterality = "";
            adData.first = false;
            adData.ambExt = false;
            // Only AD names whose stored entry range holds the case value are passed on, and
            // ProcessCode then adds every entry of the name.
            foreach(var adcode in MatchingADCodes(fall, result))
            {
                ProcessCode(result, CatalogType.AD, adcode, adData, rulesMap, filter, fall);
            }

            return rulesMap;
        }

        /// <summary>
        /// An AD name is matched by its prefix to the case value it compares against. The range is
        /// min inclusive and max exclusive, so with min 0 and max 28, a value of 27 matches and 28
        /// does not. A missing value reads as -1, or as 50 for age in years.
        /// </summary>
        private SortedSet<string> MatchingADCodes(Falldaten fall, Result result)
        {
            var ads = new SortedSet<string>();
            foreach (var ad in adcodes.Keys)
            {
                if(ad.StartsWith("Alter"))
                {
                    // Each branch picks the case value by the name's prefix and tests it against
                    // the single entry kept in `adcodes`. A name matching none of the prefixes is
                    // never added.
                    int age = ParseAgeY(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= age && age < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
                else if(ad.StartsWith("Tage"))
                {
                    int age = ParseAgeD(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= age && age < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
                else if (ad.StartsWith("SSW"))
                {
                    // SSW uses the first two characters of the gestational age. A missing value
                    // reads as -1.
                    int age = ParseSSW(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= age && age < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
                else if (ad.StartsWith("GGW"))
                {
                    // GGW is tested as given, and out-of-range values still match if an entry
                    // covers them.
                    int value = ParseGGW(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= value && value < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
                else if (ad.StartsWith("DMB"))
                {
                    int value = ParseDMB(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= value && value < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
                else if (ad.StartsWith("Freiwilligkeit"))
                {
                    int value = ParseFreiwilligkeit(fall, result);
                    var code = adcodes[ad];
                    if (code.min_value <= value && value < code.max_value)
                    {
                        ads.Add(ad);
                    }
                }
            }
            return ads;
        }

        /// <summary>
        /// Returns the rules that fire, keyed splg_rule. The checks run in order and each one can
        /// drop the rule: icd_only, needs_chop, the group count before age, the age range, the
        /// main-diagnosis (hd) requirement, the must-groups, and finally per-group minimums, stop,
        /// stop-if-HD and bilateral.
        /// </summary>
        private SortedDictionary<string, GRule> GetTriggeredRules(Dictionary<string, GRule> rules, int agey, int aged)
        {
            var result = new SortedDictionary<string, GRule>();
            foreach (var erule in rules.Values)
            {
                bool skip = false;
                // Rules without an SPLG back reference cannot be reported and are dropped.
                var splg = erule.rule?.splg;
                if (splg == null)
                {
                    continue;
                }


                // Applies when either the SPLG or the rule is icd_only.
                if (splg.icd_only || erule.rule?.icd_only == true)
                {
                    bool has = true;

                    // icd_only looks at every collected rule, not just this one. Any CHOP code
                    // outside NLG anywhere in the case disqualifies the rule.
                    foreach (var erule2 in rules.Values)
                    {
                        foreach (var g in erule2.groups.Values)
                        {
                            foreach (var c in g.codes.Values)
                            {
                                // ICD and AD codes and NLG CHOP codes are allowed, and any other
                                // code clears `has`.
                                if (c.code?.catalogType == CatalogType.ICD) continue;
                                if (c.code?.catalogType == CatalogType.AD) continue;
                                if (c.code?.catalogType == CatalogType.CHOP && c.code?.group?.rule?.splg?.name == "NLG") continue;
                                has = false;
                            }
                        }
                    }

                    if (!has)
                    {
                        skip = true;
                    }
                }

                if (erule.rule?.needs_chop == true)
                {
                    var hasChop = false;
                    // needs_chop is met by any CHOP code collected for any rule in the case,
                    // including NLG codes.
                    foreach (var erule2 in rules.Values)
                    {
                        foreach (var g in erule2.groups.Values)
                        {
                            foreach (var c in g.codes.Values)
                            {
                                if (c.code?.catalogType == CatalogType.CHOP)
                                {
                                    hasChop = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!hasChop)
                    {
                        skip = true;
                    }
                }

                if (skip) continue;

                // This is a quick count that ignores stop groups and stop-if-HD groups holding a
                // first code. The exact count follows further below.
                if (GetGroupCount(erule) < (erule.rule?.minGroupsRequired ?? 1))
                {
                    skip = true;
                }

                if (skip) continue;

                if(splg.min_alter != -1 || splg.max_alter != -1)
                {
                    // An unset lower bound becomes 0.
                    int min = splg.min_alter == -1 ? 0 : splg.min_alter;
                    // A missing bound becomes 0 or 200. The upper bound is exclusive: with min 16
                    // and max 200, age 15 fails and 16 passes.
                    int max = splg.max_alter == -1 ? 200 : splg.max_alter;

                    // min 0 together with max 0 marks a newborn rule. It fires only for age 0
                    // years with 0 to 28 days.
                    if (min == 0 && max == 0) // Tage
                    {
                        // Traced: agey 0 and aged 14 passes, while agey 0 and aged 29 is skipped.
                        // Both day bounds are inclusive.
                        if (!(agey == 0 && aged >= 0 && aged <= 28))
                        {
                            skip = true;
                        }
                    }
                    else
                    {
                        if (!(min <= agey && agey < max))
                        {
                            skip = true;
                        }
                    }
                }

                if (skip) continue;

                // An hd rule needs the first diagnosis inside one of its hd groups, not just
                // anywhere in the rule.
                if (erule.rule?.hd ?? false)
                {
                    bool hasHd = false;
                    foreach (var egroup in erule.groups.Values)
                    {
                        if (!(egroup.group?.hdGroup ?? false)) continue;
                        foreach (var ecode in egroup.codes.Values)
                        {
                            if (ecode.code?.catalogType == CatalogType.ICD && ecode.first)
                            {
                                hasHd = true;
                                break;
                            }
                        }
                        if (hasHd) break;
                    }
                    if (!hasHd)
                    {
                        skip = true;
                    }
                }

                if (skip) continue;

                // These are the rule's groups in the definition. A must-group passes only if the
                // case's tree holds a group of the same name and rule.
                var mustGroups = erule.rule?.groups.Values;
                if(mustGroups != null)
                {
                    foreach (var mustGroup in mustGroups)
                    {
                        if (!mustGroup.mustGroup) continue;
                        bool found = false;
                        foreach (var egroup in erule.groups.Values)
                        {
                            // Groups are matched by name and rule name, since the tree keys also
                            // include the SPLG.
                            if (egroup.group?.name == mustGroup.name
                                && egroup.group?.rule?.name == mustGroup.rule?.name)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            skip = true;
                            break;
                        }
                    }
                }

                if (skip) continue;

                // Counts only groups that pass every per-group check.
                int grpCount = 0;

                bool inner_skip;
                foreach (var egroup in erule.groups.Values)
                {
                    inner_skip = false;
                    // A group with fewer codes than it needs is not counted, but it does not block
                    // the rule.
                    if (egroup.codes.Count < egroup.group?.minCodesRequired)
                    {
                        inner_skip = true;
                    }

                    // A group under its code minimum is dropped from the count and not examined
                    // further.
                    if (inner_skip) continue;

                    if (egroup.group?.mustGroup ?? false)
                    {
                        if (egroup.codes.Count == 0)
                        {
                            skip = true;
                            break;
                        }
                    }

                    if (egroup.group?.stop ?? false)
                    {
                        // A stop group that reaches its own minimum blocks the whole rule.
                        if (egroup.codes.Count >= egroup.group.minCodesRequired)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (egroup.group?.stopIfHD ?? false)
                    {
                        bool hd = false;
                        foreach(var c in egroup.codes.Values)
                        {
                            // stop-if-HD blocks the rule when the group contains the first ICD
                            // code, which is the main diagnosis.
                            if (c.code?.catalogType == CatalogType.ICD && c.first)
                            {
                                hd = true;
                                break;
                            }
                        }

                        if (hd)
                        {
                            skip = true;
                            break;
                        }
                    }
                    // The laterality of all codes in the group is merged. Traced: "1" and "2" give
                    // "0", and "1" with "1" stays "1", so that group is not counted.
                    if (egroup.group?.needsBilateral ?? false)
                    {
                        string laterality = "";
                        foreach (var ecode in egroup.codes.Values)
                        {
                            laterality = ConsolidateLaterality(ecode.laterality, laterality);
                        }
                        // needsBilateral counts the group only when the merged laterality of its
                        // codes is "0".
                        if (laterality != "0")
                        {
                            inner_skip = true;
                        }
                    }
                    if (inner_skip) continue;
                    // Reaching this point means the group met its minimum, is not a blocking stop
                    // group, and passed the bilateral test.
                    grpCount++;
                }

                // The exact count must reach the rule's minimum, or the rule is dropped even
                // though the quick count passed.
                if (grpCount < erule.rule?.minGroupsRequired)
                {
                    skip = true;
                }

                if (skip) continue;

                // Keys read "splg_rule", so the SortedDictionary returns rules sorted by SPLG
                // name, then rule name.
                result[erule.rule?.splg?.name + "_" + erule.rule?.name] = erule;
            }
            return result;
        }

        /// <summary>
        /// Counts groups that could count, leaving out stop groups and stop-if-HD groups that hold
        /// any first code. Unlike the later exact check, it does not require that code to be an ICD
        /// code.
        /// </summary>
        private int GetGroupCount(GRule rule)
        {
            var result = 0;
            foreach (var group in rule.groups.Values)
            {
                // Stop groups are never counted here.
                if (group.group?.stop == true) continue;
                if (group.group?.stopIfHD == true)
                {
                    bool hd = false;
                    foreach(var code in group.codes.Values)
                    {
                        if (code.first)
                        {
                            hd = true;
                            break;
                        }
                    }
                    if (hd) continue;
                }
                result++;
            }
            return result;
        }

        /// <summary>
        /// Orders the triggered SPLG names by priority, lowest value first. Two SPLGs with the same
        /// priority collide and the one seen later replaces the earlier. An SPLG is dropped
        /// entirely if any of its triggered rules has stop_splg set. A missing priority counts as
        /// 999.
        /// </summary>
        private List<string> GetLGs(SortedDictionary<string, GRule> triggeredRules)
        {
            var skip = new HashSet<string>();
            var map = new SortedDictionary<int, string>();

            foreach (var v in triggeredRules.Values)
            {
                // One triggered rule with stop_splg is enough to drop its SPLG, even if other
                // rules of that SPLG fired.
                if (v.rule?.stop_splg == true) skip.Add(v.rule?.splg?.name ?? "");
            }
            foreach (var v in triggeredRules.Values)
            {
                if (v.rule?.splg == null) continue;
                if (skip.Contains(v.rule?.splg?.name ?? "")) continue;
                map[v.rule?.splg.priority ?? 999] = v.rule?.splg?.name ?? "";
            }
            return map.Values.ToList();
        }

        /// <summary>
        /// Same priority ordering and stop_splg dropping as GetLGs, keeping only quer SPLGs.
        /// </summary>
        private List<string> GetLGsOnlyQuer(SortedDictionary<string, GRule> triggeredRules)
        {
            var skip = new HashSet<string>();
            var map = new SortedDictionary<int, string>();

            foreach (var v in triggeredRules.Values)
            {
                if (v.rule?.stop_splg == true) skip.Add(v.rule?.splg?.name ?? "");
            }
            foreach (var v in triggeredRules.Values)
            {
                if (v.rule?.splg == null) continue;
                if (skip.Contains(v.rule?.splg?.name ?? "")) continue;
                if(v.rule?.splg.quer == true)
                {
                    map[v.rule?.splg.priority ?? 999] = v.rule?.splg?.name ?? "";
                }
            }
            return map.Values.ToList();
        }

        /// <summary>
        /// Same as GetLGs without quer SPLGs. CalculateLC passes this list to the episode and state
        /// 40 checks.
        /// </summary>
        private List<string> GetLGsWithoutQuer(SortedDictionary<string, GRule> triggeredRules)
        {
            var skip = new HashSet<string>();
            var map = new SortedDictionary<int, string>();

            foreach (var v in triggeredRules.Values)
            {
                if (v.rule?.stop_splg == true) skip.Add(v.rule?.splg?.name ?? "");
            }
            foreach (var v in triggeredRules.Values)
            {
                if (v.rule?.splg == null) continue;
                if (skip.Contains(v.rule?.splg?.name ?? "")) continue;
                if (v.rule?.splg.quer == true)
                {
                    continue;
                }
                map[v.rule?.splg.priority ?? 999] = v.rule?.splg?.name ?? "";
            }
            return map.Values.ToList();
        }

        /// <summary>
        /// Adds one catalogue code from the case to the rule tree in `rules`, which is keyed as
        /// splg_rule, then splg_rule_group, then catalogue_code. One code can belong to several
        /// SPLG groups, so it is added once per matching definition entry. An empty code adds
        /// nothing. If it is an empty first diagnosis, warning 31 is raised.
        /// </summary>
        private void ProcessCode(Result result, CatalogType catalog, string codename, CodeData data, Dictionary<string, GRule> rules, CodeFilter filter, Falldaten fall)
        {
            if (codename == "")
            {
                if (data.first && catalog == CatalogType.ICD)
                {
                    result.errorcode.Add(new ErrorCode("w", 31));
                }
                return;
            }
            // Built the same way as in InitCodesMap, so an unknown code finds no entries and adds
            // nothing.
            var key = catalog.ToString() + "_" + codename;
            if (!codes.ContainsKey(key))
            {
                return;
            }
            foreach(var code in codes[key])
            {
                // Warning 10 is raised for every matching `nnb` entry, even when the filter later
                // skips that entry.
                if (code.nnb)
                {
                    result.errorcode.Add(new ErrorCode("w", 10));
                }

                // The filter runs after the nnb warning and before any tree insertion, so a
                // skipped entry adds no rule, group or code.
                if (filter.skip(code)) continue;

                var splg = code?.group?.rule?.splg;
                // Only SPLGs with a restricted validity window need the date test; "0101"/"1231"
                // means the whole year. The dates are compared as yyyyMMdd strings, so for year
                // 2023 with validFrom "0701" the lower bound is "20230701". A discharge of
                // "20230615" is then dropped, while "20230701" itself is kept because both bounds
                // are inclusive.
                if(splg?.validFrom != "0101" || splg?.validTo != "1231")
                {
                    // Uses the case's discharge date, which the comparisons below treat as a
                    // yyyyMMdd string.
                    var austritt = fall.austritt;
                    if(austritt == "")
                    {
                        // A missing discharge date counts as the last day of the definition year,
                        // so cases without one still pass windows that run to year end.
                        austritt = def?.GetYear() + "1231";
                    }
                    string laust = def?.GetYear() + splg?.validFrom;
                    string raust = def?.GetYear() + splg?.validTo;
                    if(austritt.CompareTo(laust) < 0)
                    {
                        continue;
                    }
                    if(raust.CompareTo(austritt) < 0)
                    {
                        continue;
                    }
                }

                // Rule key "splg_rule", the same key GetTriggeredRules and VisualizeRules use.
                string erulekey = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name;
                if (!rules.ContainsKey(erulekey))
                {
                    GRule ngrule = new GRule();
                    ngrule.rule = code?.group?.rule;
                    rules[erulekey] = ngrule;
                }
                GRule erule = rules[erulekey];

                // The group key includes SPLG and rule, so groups with the same name in different
                // rules stay apart.
                var groupkey = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name + "_" + code?.group?.name;
                if(!erule.groups.ContainsKey(groupkey))
                {
                    var newgroup = new GGroup();
                    newgroup.group = code?.group;
                    erule.groups[groupkey] = newgroup;
                }
                GGroup egroup = erule.groups[groupkey];

                // The first occurrence of a code fixes `first`. Later occurrences only narrow
                // laterality and keep ambExt true only if every occurrence was amb-ext.
                if (!egroup.codes.ContainsKey(key))
                {
                    // The first occurrence stores laterality, ambExt and `first` exactly as the
                    // caller's data gives them.
                    var gcode = new GCode();
                    gcode.code = code;
                    gcode.first = data.first;
                    gcode.laterality = data.laterality;
                    gcode.ambExt = data.ambExt;
                    egroup.codes[key] = gcode;
                }
                else
                {
                    GCode ecode = egroup.codes[key];
                    ecode.laterality = ConsolidateLaterality(ecode.laterality, data.laterality);
                    // Traced: amb-ext "3" followed by a normal occurrence leaves ambExt false.
                    ecode.ambExt = ecode.ambExt && data.ambExt;
                }

                GCode efinalCode = egroup.codes[key];
                // AD codes carry the case value they were matched on, so the log can show it. If
                // reading that value throws, the code is removed, and any group or rule left empty
                // is removed too, so nothing counts on it.
                if (efinalCode?.code?.catalogType == CatalogType.AD)
                {
                    try
                    {
                        if (efinalCode.code.name.StartsWith("Alter"))
                        {
                            efinalCode.value = ParseAgeY(fall, result);
                        }
                        else if (efinalCode.code.name.StartsWith("Tage"))
                        {
                            efinalCode.value = ParseAgeD(fall, result);
                        }
                        else if (efinalCode.code.name.StartsWith("SSW"))
                        {
                            efinalCode.value = ParseSSW(fall, result);
                        }
                        else if (efinalCode.code.name.StartsWith("GGW"))
                        {
                            efinalCode.value = ParseGGW(fall, result);
                        }
                        else if (efinalCode.code.name.StartsWith("DMB"))
                        {
                            efinalCode.value = ParseDMB(fall, result);
                        }
                        else if (efinalCode.code.name.StartsWith("Freiwilligkeit"))
                        {
                            efinalCode.value = ParseFreiwilligkeit(fall, result);
                        }
                    }
                    catch(Exception e)
                    {
                        // Removing the code leaves an empty group or rule otherwise, and an empty
                        // group would still count in the quick group count.
                        egroup.codes.Remove(key);
                        if(egroup.codes.Count == 0) erule.groups.Remove(groupkey);
                        if(erule.groups.Count == 0) rules.Remove(erulekey);
                    }
                }

                // A missing function or approval defaults to "1". Operators are added for every
                // occurrence of the code, so the same GLN can appear more than once on one GCode.
                if (data.op1 != null && data.op1 != "")
                {
                    // Trimmed values are stored, so " 761" and "761" count as the same GLN when
                    // slots are compared.
                    var fkt1 = data.funktion1;
                    if (fkt1 == null) fkt1 = "1";
                    var zulassung1 = data.zulassung1;
                    if (zulassung1 == null) zulassung1 = "1";
                    efinalCode?.operateure.Add(new Operateur(data.op1.Trim(), fkt1.Trim(), zulassung1.Trim()));
                }
                // The second operator is handled like the first, with the same defaults.
                if (data.op2 != null && data.op2 != "")
                {
                    var fkt2 = data.funktion2;
                    if (fkt2 == null) fkt2 = "1";
                    var zulassung2 = data.zulassung2;
                    if (zulassung2 == null) zulassung2 = "1";
                    efinalCode?.operateure.Add(new Operateur(data.op2.Trim(), fkt2.Trim(), zulassung2.Trim()));
                }
            }

        }

        /// <summary>
        /// Strings up to maxlength are returned unchanged. `s` must not be null, because its Length
        /// is read first.
        /// </summary>
        private string Limit(string s, int maxlength)
        {
            if (s.Length <= maxlength) return s;
            else return s.Substring(0, maxlength);
        }

        /// <summary>
        /// Merges two laterality values. Equal values stay as they are, "1" combined with "2" gives
        /// "0", and "0" on either side gives "0". Otherwise the first argument wins, so an empty
        /// `b` keeps `a`, as in ("1","") giving "1".
        /// </summary>
        private string ConsolidateLaterality(string a, string b)
        {
            // Traced: ("1","1") gives "1", ("2","1") gives "0", and ("", "2") gives "".
            if (a == b) return a;
            else if (a == "0") return "0";
            else if (b == "0") return "0";
            else if (a == "1" && b == "2") return "0";
            else if (a == "2" && b == "1") return "0";
            else return a;
        }

        /// <summary>
        /// A missing or unparsable age in years raises warning 11 and is treated as 50. An
        /// out-of-range age raises the same warning but is returned unchanged.
        /// </summary>
        private int ParseAgeY(Falldaten fall, Result result)
        {
            int? age = ParseIntValue(fall.agey);

            if (age == null || age < 0 || age > 200)
            {
                result.errorcode.Add(new ErrorCode("w", 11));
            }

            return age ?? 50;
        }

        /// <summary>
        /// Warning 12 means a patient under one year has no valid day count. Warning 21 means both
        /// a day count and a year count above 0 were given. A missing value is treated as 0 days.
        /// </summary>
        private int ParseAgeD(Falldaten fall, Result result)
        {
            int? age = ParseIntValue(fall.aged);

            // Applies only when the age in years is exactly "0".
            if ((fall.agey != null && fall.agey == "0") &&
                (age == null || age < 0 || age > 365))
            {
                result.errorcode.Add(new ErrorCode("w", 12));
            }

            // ParseAgeY is called again here, so an invalid age in years also adds warning 11 from
            // this call.
            if ((age != null &&  age > 0) && ParseAgeY(fall,result) > 0)
            {
                result.errorcode.Add(new ErrorCode("w", 21));
            }

            return age ?? 0;
        }

        private int ParseSSW(Falldaten fall, Result result)
        {
            // Only the first two characters are parsed, so "38+2" reads as 38.
            int? age = ParseIntValue(Limit(fall.ssw, 2));

            // Warning 13 is raised for values outside 0 to 52, but the value is still returned and
            // used in range tests.
            if (age != null && (age < 0 || age > 52))
            {
                result.errorcode.Add(new ErrorCode("w", 13));
            }

            return age ?? -1;
        }

        private int ParseGGW(Falldaten fall, Result result)
        {
            int? value = ParseIntValue(fall.ggw);

            // Warning 14 is raised for values outside 250 to 20000, but the value is still
            // returned and used.
            if (value != null && (value < 250 || value > 20000))
            {
                result.errorcode.Add(new ErrorCode("w", 14));
            }

            return value ?? -1;
        }

        private int ParseDMB(Falldaten fall, Result result)
        {
            int? value = ParseIntValue(fall.dmb);

            // Warning 15 is raised for values outside 0 to 10000, and the value is still used.
            if (value != null && (value < 0 || value > 10000))
            {
                result.errorcode.Add(new ErrorCode("w", 15));
            }

            return value ?? -1;
        }

        private int ParseFreiwilligkeit(Falldaten fall, Result result)
        {
            // No range check or warning applies to this value.
            int? value = ParseIntValue(fall.freiwilligkeit);

            return value ?? -1;
        }

        /// <summary>
        /// Null, empty or non-integer text gives null, and the callers replace that with their own
        /// default.
        /// </summary>
        private int? ParseIntValue(string value)
        {
            if (value == null) return null;
            if (value == "") return null;

            try
            {
                // int.Parse with default styles accepts surrounding whitespace and a leading sign,
                // so " 38" gives 38, while "38.5" throws and yields null.
                return int.Parse(value);
            }
            catch(Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// A canton override replaces the patient's canton of residence in every list lookup.
        /// </summary>
        private string GetKanton(Falldaten fall)
        {
            // Group stores this in `kanton`, so an override set afterwards takes effect only from
            // the next case.
            if (kantonOverride != "") return kantonOverride;
            else return fall.wohnkanton;
        }
    }
}
