/*
 * Runs one grouper test case from command-line tokens and writes a report of the case, its result
 * and the lists used. Test first flattens the arguments into a token list, inlining any "input"
 * files through ReadInput. It then reads that list as keyword/value pairs that fill a Falldaten,
 * configure a Grouper and register custom hospital lists. Order matters: "licfile" creates the
 * grouper, so "deffile", "slfile" and "sl" only affect it when they come after it, and "sl" also
 * needs "release" first. Finally it groups the case and hands everything to Testcase.PrintInfos,
 * either on the console or in the "output" file.
 */
using splg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

public class Program
{
    /// <summary>
    /// With no arguments the usage text is printed and nothing is grouped.
    /// </summary>
    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Help();
            return;
        }
        Test(args);
    }

    static void Help()
    {
        Console.WriteLine("testcase.exe [<option> ...]");
        Console.WriteLine("Runs the grouper with a test case");
        Console.WriteLine("<option>");
        Console.WriteLine("input <filename>");
        Console.WriteLine("output <filename>");
        Console.WriteLine("licfile <filename>");
        Console.WriteLine("deffile <filename>");
        Console.WriteLine("slfile <filename>");
        Console.WriteLine("release <release>");
        Console.WriteLine("sl <burnr,plz,standort,referenz,kanton,jahr,splg:valid_from:valid_to,...>");
        Console.WriteLine("kantonsoverride <wert>");
        Console.WriteLine("with-log");
        Console.WriteLine("burnr <wert>");
        Console.WriteLine("plz <wert>");
        Console.WriteLine("standort <wert>");
        Console.WriteLine("wohnkanton <wert>");
        Console.WriteLine("austritt <wert>");
        Console.WriteLine("agey <wert>");
        Console.WriteLine("aged <wert>");
        Console.WriteLine("ssw <wert>");
        Console.WriteLine("ggw <wert>");
        Console.WriteLine("dmb <wert>");
        Console.WriteLine("freiwilligkeit <wert>");
        Console.WriteLine("diagnose <code,seitigkeit>");
        Console.WriteLine("behandlung <code,seitigkeit,beginn,ambext>");
        Console.WriteLine("op <gln,funktion,zulassung>");
        Console.WriteLine("bewegung <beginn,ende,art,burnr>");
    }

    /// <summary>
    /// Appends the whitespace-separated tokens of a file to input and inlines nested "input
    /// &lt;path&gt;" references depth-first, at the position where they appear. inputFiles holds
    /// the full path of every file read so far in the run and is never shrunk. A file that turns up
    /// a second time therefore ends the process with exit code 1, whether it comes back through a
    /// cycle or through two separate includes. parent only names the includer in error messages.
    /// </summary>
    static void ReadInput(
        string parent,
        string path,
        List<string> input,
        ISet<string> inputFiles)
    {
        // Path.GetFullPath resolves a relative path against the current working directory, not
        // against the including file, so nested includes are relative to where the program was
        // started.
        string fullPath = Path.GetFullPath(path);
        if (inputFiles.Contains(fullPath))
        {
            Console.WriteLine("ERR: input recursion found in " + parent
                + ": " + path + " included but was already included");
            Environment.Exit(1);
        }
        // The path is recorded before the existence check, but a missing file exits anyway, so the
        // order has no effect on later reads.
        inputFiles.Add(fullPath);
        if (!Path.Exists(fullPath))
        {
            Console.WriteLine("ERR: input string " + path + " included in "
                + parent + " but string not found");
            Environment.Exit(1);
        }
        var lines = File.ReadAllLines(fullPath, Encoding.UTF8);
        foreach (var line in lines)
        {
            // Lines whose first non-blank character is '#' are comments, and blank lines are
            // skipped.
            if (line.Trim().StartsWith("#"))
            {
                continue;
            }
            if (line.Trim().Length == 0)
            {
                continue;
            }
            // nextIsPath is reset for every line, so the file name after "input" must be on the
            // same line. An "input" at the end of a line is dropped.
            bool nextIsPath = false;
            foreach (var el in Regex.Split(line, "[ \r\n\t]+"))
            {
                if (nextIsPath)
                {
                    ReadInput(path, el, input, inputFiles);
                    nextIsPath = false;
                    continue;
                }
                if (el == "input")
                {
                    nextIsPath = true;
                    continue;
                }
                input.Add(el);
            }
        }
    }

    /// <summary>
    /// Parses the options, builds the case and the grouper, groups the case and prints the report.
    /// Every option that takes a value reads the next token with input[++i], so an option given as
    /// the last token throws an index exception. Scalar options overwrite earlier values, while
    /// diagnose, behandlung, op, bewegung and sl add one entry each time they appear.
    /// </summary>
    static void Test(string[] args)
    {
        string? licFile = null;
        string? defFile = null;
        string? slFile = null;
        Grouper? grouper = null;
        Falldaten falldaten = new Falldaten();
        var customSl = new List<string>();
        var customSlInput = new List<string>();
        var input = new List<string>();
        var inputFiles = new HashSet<string>();
        // First pass: only "input" is handled here, and its file contents replace it in the token
        // list. Every other argument is copied unchanged, so command-line options and file options
        // mix in order.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "input")
            {
                var inputFile = args[++i];
                ReadInput("<args>", inputFile, input, inputFiles);
                continue;
            }
            input.Add(args[i]);
        }
        string release = "";
        bool isWithLog = false;
        var kantonsoverride = "";
        string? output = null;
        for (int i = 0; i < input.Count; i++)
        {
            var el = input[i];
            if (el == "output")
            {
                output = input[++i];
                continue;
            }
            if (el == "licfile")
            {
                licFile = input[++i];
                // Grouper.Create is called every time this option appears, so a later licfile
                // replaces the grouper and drops settings that were applied earlier.
                grouper = Grouper.Create(licFile);
                continue;
            }
            if (el == "deffile")
            {
                defFile = input[++i];
                // The null-conditional call skips this setting if no licfile came before it,
                // although defFile is still recorded for the report.
                grouper?.SetDefdir(defFile);
                continue;
            }
            if (el == "slfile")
            {
                slFile = input[++i];
                grouper?.SetSldir(slFile);
                continue;
            }
            if (el == "kantonsoverride")
            {
                kantonsoverride = input[++i];
                // "-" gives an explicit empty override, which later means the case's own
                // wohnkanton is used.
                if (kantonsoverride == "-")
                {
                    kantonsoverride = "";
                }
                continue;
            }
            if (el == "with-log")
            {
                isWithLog = true;
                continue;
            }
            if (el == "burnr")
            {
                falldaten.burnr = input[++i];
                continue;
            }
            if (el == "plz")
            {
                falldaten.plz = input[++i];
                continue;
            }
            if (el == "standort")
            {
                falldaten.standort = input[++i];
                continue;
            }
            if (el == "wohnkanton")
            {
                falldaten.wohnkanton = input[++i];
                continue;
            }
            if (el == "agey")
            {
                falldaten.agey = input[++i];
                continue;
            }
            if (el == "aged")
            {
                falldaten.aged = input[++i];
                continue;
            }
            if (el == "ggw")
            {
                falldaten.ggw = input[++i];
                continue;
            }
            if (el == "ssw")
            {
                falldaten.ssw = input[++i];
                continue;
            }
            if (el == "dmb")
            {
                falldaten.dmb = input[++i];
                continue;
            }
            if (el == "freiwilligkeit")
            {
                falldaten.freiwilligkeit = input[++i];
                continue;
            }
            if (el == "austritt")
            {
                falldaten.austritt = input[++i];
                continue;
            }
            if (el == "release")
            {
                release = input[++i];
                continue;
            }
            // Value "code[,seitigkeit[,zusatz]]". Missing trailing fields become "". The optional
            // third field is accepted even though the help text shows only two.
            if (el == "diagnose")
            {
                var data = input[++i];
                var parts = data.Split(",");
                var code = parts[0];
                var seitigkeit = "";
                if (parts.Length > 1)
                    seitigkeit = parts[1];
                var zusatz = "";
                if (parts.Length > 2)
                    zusatz = parts[2];
                AddDiagnose(falldaten, code, seitigkeit, zusatz);
                continue;
            }
            // Value "code[,seitigkeit[,beginn[,ambext]]]". Missing trailing fields become "".
            if (el == "behandlung")
            {
                var data = input[++i];
                var parts = data.Split(",");
                var code = parts[0];
                var seitigkeit = "";
                if (parts.Length > 1)
                    seitigkeit = parts[1];
                var beginn = "";
                if (parts.Length > 2)
                    beginn = parts[2];
                var ambext = "";
                if (parts.Length > 3)
                    ambext = parts[3];
                AddBehandlung(falldaten, code, seitigkeit, beginn, ambext);
                continue;
            }
            // Value "gln,funktion,zulassung". All three fields are required, and fewer parts throw
            // an index exception. The operator is attached to the most recently added behandlung.
            if (el == "op")
            {
                var data = input[++i];
                var parts = data.Split(",");
                var gln = parts[0];
                var funktion = parts[1];
                var zulassungscode = parts[2];
                AddOp(falldaten, gln, funktion, zulassungscode);
                continue;
            }
            // Value "beginn,ende,art,burnr". All four fields are required.
            if (el == "bewegung")
            {
                var data = input[++i];
                var parts = data.Split(",");
                var beginn = parts[0];
                var ende = parts[1];
                var art = parts[2];
                var burnr = parts[3];
                AddEpisode(falldaten, beginn, ende, art, burnr);
                continue;
            }
            // Value "burnr,plz,standort,referenz,kanton,jahr" followed by any number of
            // "splg[:from[:to]]" entries. Only referenz "1" counts as a reference site.
            if (el == "sl")
            {
                var data = input[++i];
                var parts = data.Split(",");
                var burnr = parts[0];
                var plz = parts[1];
                var standort = parts[2];
                var referenz = parts[3];
                var isReferenz = referenz == "1";
                var kanton = parts[4];
                var jahr = parts[5];
                var laparts = new List<LA>();
                for (int j = 6; j < parts.Length; j++)
                {
                    var part = parts[j];
                    var kv = part.Split(":");
                    var splg = kv[0];
                    // Each entry is valid for the whole jahr unless from or to is given. A
                    // 4-character value is read as DDMM, and any other non-empty value as "dd.MM"
                    // with the trailing dot optional. Example with jahr 2024: "X:0103:30.06" gives
                    // from "01.03.2024" and to "30.06.2024", while a bare "X" gives 01.01.2024 to
                    // 31.12.2024.
                    var from = "01.01.";
                    var to = "31.12.";
                    if (kv.Length > 1)
                    {
                        if (kv[1] == "")
                        {
                            from = "01.01.";
                        }
                        else if (kv[1].Length == 4)
                        {
                            string day = kv[1].Substring(0, 2);
                            string month = kv[1].Substring(2);
                            from = day + "." + month + ".";
                        }
                        else
                        {
                            from = kv[1];
                            // handles 01.01 as 01.01.
                            if (!from.EndsWith(".")) from += ".";
                        }
                    }
                    if (kv.Length > 2)
                    {
                        if (kv[2] == "")
                        {
                            to = "31.12.";
                        }
                        else if (kv[2].Length == 4)
                        {
                            string day = kv[2].Substring(0, 2);
                            string month = kv[2].Substring(2);
                            to = day + "." + month + ".";
                        }
                        else
                        {
                            to = kv[2];
                            // handles 01.01 as 01.01.
                            if (!to.EndsWith(".")) to += ".";

                        }
                    }
                    from += jahr;
                    to += jahr;
                    try
                    {
                        // ParseExact needs two-digit day and month and a four-digit year, so a
                        // value like "1.3" or a non-numeric jahr fails here. Any parse failure
                        // ends the process with exit code 1.
                        DateOnly dFrom = DateOnly.ParseExact(from, "dd.MM.yyyy",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None);
                        DateOnly dTo = DateOnly.ParseExact(to, "dd.MM.yyyy",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None);
                        laparts.Add(new LA(splg, dFrom, dTo));
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("ERR: invalid LA " + parts[j] + " in SL " + data);
                        Environment.Exit(1);
                    }
                }
                // Checked only after the entries are parsed, so a bad date is reported before a
                // missing licfile or release.
                if (grouper == null)
                {
                    Console.WriteLine("ERR: please provide the 'license' option"
                        + " before adding a custom spitalliste using the 'sl' option");
                    Environment.Exit(1);
                }
                if (release == null || release == "")
                {
                    Console.WriteLine("ERR: please provide the 'release' option"
                        + " before adding a custom spitalliste using the 'sl' option");
                    Environment.Exit(1);
                }
                grouper.AddSpitalliste(
                    release, burnr, plz, standort, isReferenz, kanton, laparts);
                // Builds the report line for this list as
                // "release,burnr,plz,standort,referenz,kanton: splg|from-to,...". The raw option
                // value is kept in customSlInput alongside it.
                var slParts = new StringBuilder();
                foreach (var p in laparts)
                {
                    slParts.Append(p.splg);
                    slParts.Append('|');
                    slParts.Append(p.validFrom.ToString("dd.MM.yyyy"));
                    slParts.Append('-');
                    slParts.Append(p.validTo.ToString("dd.MM.yyy"));
                    slParts.Append(',');
                }
                // Removes the comma left after the last entry. When there are no entries the text
                // stays empty.
                if (slParts.ToString().EndsWith(',')) slParts.Length--;
                customSl.Add(release + "," + burnr + "," + plz + "," + standort + "," + referenz
                             + "," + kanton + ": " + slParts.ToString());
                customSlInput.Add(data);
            }
        }
        // A missing licfile or deffile only prints a message. Without a licfile the grouper stays
        // null and the grouper calls below are skipped.
        if (licFile == null)
        {
            Console.WriteLine("ERR: please provide the license using the 'licfile' option");
        }
        if (defFile == null)
        {
            Console.WriteLine("ERR: please provide the Definition using the 'deffile' option");
        }
        // A missing release is fatal, unlike the two checks above.
        if (release == "")
        {
            Console.WriteLine("ERR: please select a release using the 'release' option");
            Environment.Exit(1);
        }
        // Exceptions from clearing the cache or selecting the release, for example an unknown
        // release, are reported and end the process with exit code 1.
        try
        {
            grouper?.ClearCache();
            grouper?.SetRelease(release);
        }
        catch (Exception e)
        {
            Console.WriteLine("ERR: " + e.Message);
            Environment.Exit(1);
        }
        grouper?.SetKantonOverride(kantonsoverride);
        // Without a grouper the report still runs, using Result("", -1).
        var result = grouper?.Group(falldaten) ?? new Result("", -1);
        // Unless with-log was given, the grouper's log is emptied, so the report gets an empty log
        // rather than none.
        if (!isWithLog)
            grouper?.log.Clear();
        // The lookup uses the same canton logic as the override: a non-empty kantonsoverride
        // replaces the case's wohnkanton.
        var wohnkanton = falldaten.wohnkanton;
        if (kantonsoverride != null && kantonsoverride != "")
        {
            wohnkanton = kantonsoverride;
        }
        var las = grouper?.las.GetList(
            falldaten.burnr, falldaten.plz, falldaten.standort, wohnkanton);
        // Without an output option the report goes to the console. Otherwise it is written to the
        // file, which is overwritten, and the using block flushes and closes it.
        if (output == null)
        {
            var strOut = Console.Out;
            Testcase.PrintInfos(
                strOut, falldaten, result, release, kantonsoverride ?? "",
                licFile, defFile, slFile, customSl, customSlInput, las,
                grouper?.log);
            strOut.Flush();
            return;
        }
        using (StreamWriter strOut = new StreamWriter(output))
        {
            Testcase.PrintInfos(
                strOut, falldaten, result, release, kantonsoverride ?? "",
                licFile, defFile, slFile, customSl, customSlInput, las,
                grouper?.log);
        }
    }

    static void AddDiagnose(Falldaten falldaten, string code, string seitigkeit,
        string zusatz)
    {
        var d = new FalldatenDiagnose();
        d.code = code;
        d.seitigkeit = seitigkeit;
        d.zusatz = zusatz;
        falldaten.diagnosen.Add(d);
    }

    static void AddBehandlung(Falldaten falldaten, string code, string seitigkeit,
        string beginn, string ambext)
    {
        var b = new FalldatenBehandlung();
        b.code = code;
        b.seitigkeit = seitigkeit;
        b.beginn = beginn;
        b.ambExt = ambext;
        falldaten.behandlungen.Add(b);
    }

    /// <summary>
    /// Requires at least one earlier behandlung. With an empty list, index Count - 1 is -1 and an
    /// ArgumentOutOfRangeException is thrown. The operator list is created on first use.
    /// </summary>
    static void AddOp(Falldaten falldaten, string gln, string funktion,
        string zulassung)
    {
        var b = falldaten.behandlungen[falldaten.behandlungen.Count - 1];
        if (b.operateure == null)
            b.operateure = new List<FalldatenOperateur>();
        var op = new FalldatenOperateur();
        op.gln = gln;
        op.funktion = funktion;
        op.zulassung = zulassung;
        b.operateure.Add(op);
    }

    static void AddEpisode(Falldaten falldaten, string beginn, string ende,
        string art, string burnr)
    {
        var bew = new FalldatenPatientenbewegung();
        bew.beginn = beginn;
        bew.ende = ende;
        bew.art = art;
        bew.burnr = burnr;
        falldaten.bewegungen.Add(bew);
    }
}
