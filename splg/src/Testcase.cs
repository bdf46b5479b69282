/*
 * Writes a plain-text record of one grouping run: environment and grouper details first, then the
 * input settings and case data as name/value lines, then the grouping output and log as "#"
 * comment lines. GetInfos collects this into a string by running PrintInfos over a StringWriter,
 * while PrintInfos can write to any TextWriter. The private helpers format lists and values, and
 * the two-argument Println skips empty values, so absent fields leave no line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace splg
{
public class Testcase
{
    /// <summary>
    /// Passes null for the file paths and parsed custom lists, so their lines are not written; only
    /// the raw custom list strings appear.
    /// </summary>
    public static string GetInfos(Falldaten falldaten, Result result, string release, string kantonsoverride, List<String> customslsraw, List<LA> las, List<string> log)
    {
        StringBuilder sb = new();
        TextWriter writer = new StringWriter(sb);
        try
        {
            PrintInfos(writer, falldaten, result, release, kantonsoverride, null, null, null, null, customslsraw, las, log);
            return sb.ToString();
        }
        catch (IOException)
        {
            // An IOException from the writer yields an empty string instead of a partial record.
            return "";
        }
    }

    /// <summary>
    /// A null result, las, log, customslsraw or file path suppresses its section, but falldaten and
    /// its collections are read unconditionally and must be non-null.
    /// </summary>
    public static void PrintInfos(TextWriter writer, Falldaten falldaten, Result result, string release, string kantonsoverride, string licfile, string deffile, string slfile, List<string> customsls, List<string> customslsraw, List<LA> las, List<string> log)
    {
        Println(writer, "# SPLG Testcase");
        Println(writer, "# Timestamp   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Println(writer, "# .NET        " + Environment.Version.ToString());
        Println(writer, "# Platform    " + Environment.OSVersion.Platform.ToString());
        Println(writer, "# OS          " + Environment.OSVersion.VersionString);
        Println(writer, "# CPU         " + Environment.ProcessorCount.ToString() + " cores");
        // Dividing the byte count twice by 1024 gives MiB with integer truncation, e.g. 8589934592
        // bytes becomes 8192.
        Println(writer, "# Memory      " + (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024).ToString() + " MiB");
        Println(writer, "# Grouper     " + splg.Version.Get());
        if (result != null)
        {
            Println(writer, "# Defversion  " + result.defversion);
            foreach (string spitalliste in result.spitallisten)
                Println(writer, "# Spitalliste " + spitalliste);
        }
        Println(writer);
        if (las != null)
        {
            // Builds one summary line such as "burnr,plz,standort year: LA1,LA2". Plz and standort
            // are added only when non-empty, and the year of the first LA's validFrom only when
            // the list has entries.
            StringBuilder sb = new StringBuilder();
            sb.Append(falldaten.burnr);
            if (falldaten.plz != "")
            {
                sb.Append(',');
                sb.Append(falldaten.plz);
            }
            if (falldaten.standort != "")
            {
                sb.Append(',');
                sb.Append(falldaten.standort);
            }
            if (las.Count > 0)
            {
                sb.Append(' ').Append(las[0].validFrom.ToString("yyyy"));
            }

            sb.Append(": ");
            foreach (LA la in las)
            {
                // LAs whose splg is "BPN" are left out of the summary.
                if (la.splg == "BPN")
                    continue;

                sb.Append(la.GetShortString());
                sb.Append(',');
            }
            // Removes the last character, which is the comma after the final listed LA.
            sb.Length--;
            Println(writer, "# LA " + sb);
            Println(writer);
        }
        if (licfile != null)
            Println(writer, "licfile", licfile);
        if (deffile != null)
            Println(writer, "deffile", deffile);
        if (slfile != null)
            Println(writer, "slfile", slfile);
        Println(writer, "release", release);
        if (customslsraw != null)
        {
            foreach (string custom in customslsraw)
                Println(writer, "sl", custom);
        }
        Println(writer, "kantonsoverride", kantonsoverride);
        Println(writer);
        Println(writer, "burnr", falldaten.burnr);
        Println(writer, "plz", falldaten.plz);
        Println(writer, "standort", falldaten.standort);
        Println(writer, "wohnkanton", falldaten.wohnkanton);
        Println(writer, "austritt", falldaten.austritt);
        Println(writer, "agey", falldaten.agey);
        Println(writer, "aged", falldaten.aged);
        Println(writer, "ssw", falldaten.ssw);
        Println(writer, "ggw", falldaten.ggw);
        Println(writer, "dmb", falldaten.dmb);
        Println(writer, "freiwilligkeit", falldaten.freiwilligkeit);
        if (falldaten.diagnosen.Count > 0)
        {
            Println(writer);
            foreach (FalldatenDiagnose diagnose in falldaten.diagnosen)
            {
                // Join drops trailing empty fields, so a diagnose without seitigkeit or zusatz
                // prints just its code.
                Println(writer, $"diagnose {Join(",", diagnose.code, diagnose.seitigkeit, diagnose.zusatz)}");
            }
        }
        if (falldaten.behandlungen.Count > 0)
        {
            Println(writer);
            foreach (FalldatenBehandlung behandlung in falldaten.behandlungen)
            {
                Println(writer, $"behandlung {Join(",", behandlung.code, behandlung.seitigkeit, behandlung.beginn, behandlung.ambExt)}");
                // Op lines follow their behandlung line directly, so their position links each
                // operateur to the treatment above it.
                if (behandlung.operateure != null)
                {
                    foreach (FalldatenOperateur op in behandlung.operateure)
                    {
                        Println(writer, $"op {Join(",", op.gln, op.funktion, op.zulassung)}");
                    }
                }
            }
        }
        if (falldaten.bewegungen.Count > 0)
        {
            Println(writer);
            foreach (FalldatenPatientenbewegung bewegung in falldaten.bewegungen)
            {
                Println(writer, $"bewegung {Join(",", bewegung.beginn, bewegung.ende, bewegung.art, bewegung.burnr)}");
            }
        }
        if (result != null)
        {
            // Combines the numeric list state with its German description, e.g. 2 becomes "2 Liste
            // des Wohnkantons".
            string slstname = result.slst.ToString() + " " + SlstText(result.slst);
            Println(writer);
            Println(writer, "# Output:");
            Println(writer, "# SPLG:        " + result.splg);
            Println(writer, "# MFZS:        " + List(result.mfzs));
            Println(writer, "# MFZO:        " + List(result.mfzo));
            Println(writer, "# Operateure:  " + result.GetMFZOString());
            Println(writer, "# LACTRL:      " + result.lactrl.ToString());
            Println(writer, "# Lactrlcodes: " + List(result.lactrlcodes.ToList()));
            Println(writer, "# SLST:        " + slstname);
            Println(writer, "# Errorcode:   " + result.GetErrorCode());
        }
        if (log != null && log.Count > 0)
        {
            Println(writer);
            Println(writer, "# Log-Details");
            Println(writer, "# ===========");
            foreach (string line in log)
            {
                Println(writer, "# " + line);
            }
        }
    }

    /// <summary>
    /// Maps the integer list state to its ListState text; any value other than 1, 2, 3 or 9 gives
    /// an empty string.
    /// </summary>
    private static string SlstText(int slst)
    {
        if (slst == (int)ListState.LOCAL_LIST_EXISTS)
            return "Liste des Standortkantons";
        else if (slst == (int)ListState.FOREIGN_LIST_EXISTS)
            return "Liste des Wohnkantons";
        else if (slst == (int)ListState.REFERENCE_LIST_EXISTS)
            return "Referenzliste des Standortkantons";
        else if (slst == (int)ListState.NO_LIST_EXISTS)
            return "Keine Liste gefunden";
        else
            return "";
    }

    /// <summary>
    /// Appends every value followed by a comma, then strips all trailing commas. Trailing empty or
    /// null values therefore disappear while inner ones keep their slot: ("A","","B") gives "A,,B"
    /// and ("A","","") gives "A".
    /// </summary>
    private static string Join(string sep, params string[] values)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string value in values)
        {
            sb.Append(value);
            sb.Append(",");
        }
        string str = sb.ToString();
        while (str.EndsWith(","))
            str = str.Substring(0, str.Length - 1);
        return str;
    }

    /// <summary>
    /// Joins the items with single spaces and trims the ends; an empty list yields an empty string.
    /// </summary>
    private static string List(List<string> list)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string s in list)
        {
            sb.Append(s);
            sb.Append(" ");
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Skips null or empty values entirely. Otherwise it left-aligns the name in a 15-character
    /// column, so "plz" with "8000" prints "plz", twelve padding spaces, a separating space and
    /// "8000".
    /// </summary>
    private static void Println(TextWriter writer, string name, string value)
    {
        if (value == null || value == "")
            return;

        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-15} {1}", name, value));
    }

    private static void Print(TextWriter writer, string value)
    {
        writer.Write(value);
    }

    /// <summary>
    /// Writes the value even when it is empty, unlike the name/value overload.
    /// </summary>
    private static void Println(TextWriter writer, string value)
    {
        writer.WriteLine(value);
    }

    private static void Println(TextWriter writer)
    {
        writer.WriteLine();
    }
}
}
