/*
 * xUnit tests of Grouper. Each test creates a grouper with a licence built in code, sets the
 * definition folder, and optionally adds lists. Only then does it call SetRelease, which loads and
 * caches the release. Test() uses the small definitions under tests/data/def with in-memory lists,
 * while Shipped() uses the files under data/def and data/sl. Fall turns short text lines into a
 * Falldaten, and Splg and Lactrl reduce the result to the value an assertion compares.
 */
using splg;

/// <summary>
/// The library behind the licence check: a licence built by the tests' own call, as a verified
/// licence file would give it.
/// </summary>
public class GrouperTests
{
    /// <summary>
    /// Covers the Akutsomatik and Rehabilitation modules at the library's own major version, so A_
    /// and R_ releases load.
    /// </summary>
    static readonly GrouperLicense Licence = new GrouperLicense(splg.Version.GetMajor(),
        GrouperLicenseModule.Grouper_Akutsomatik, GrouperLicenseModule.Grouper_Rehabilitation);
    static readonly string Data = Path.Combine(ProgramTests.Root, "data");
    static readonly string TestDefs = Path.Combine(ProgramTests.Root, "tests", "data", "def");

    /// <summary>
    /// The test definition with hospital lists given as "burnr,referenz,kanton,SPLG,...".
    /// </summary>
    static Grouper Test(params string[] sls)
    {
        // "2,1,SG,BP" adds burnr 2 as a reference hospital in SG with code BP, with empty plz and
        // location. Lists are added before SetRelease because a loaded release keeps its lists
        // until ClearCache.
        var grouper = Grouper.Create(Licence, Configurator.Create());
        grouper.SetDefdir(TestDefs);
        foreach (var sl in sls)
        {
            var p = sl.Split(',');
            grouper.AddSpitalliste("A_2024", p[0], "", "", p[1] == "1", p[2], p[3..]);
        }
        grouper.SetRelease("A_2024");
        return grouper;
    }

    static Grouper Shipped()
    {
        var grouper = Grouper.Create(Licence, Configurator.Create());
        grouper.SetDefdir(Path.Combine(Data, "def"));
        grouper.SetSldir(Path.Combine(Data, "sl"));
        grouper.SetRelease("A_2024");
        return grouper;
    }

    /// <summary>
    /// A case from lines as testcase takes them, "d" for diagnose, "b" for behandlung and "bew"
    /// for bewegung; at hospital 1 in ZH, age 50, discharged on 15.06.2024 unless given.
    /// </summary>
    static Falldaten Fall(params string[] lines)
    {
        // Later lines with the same key overwrite these defaults.
        var fall = new Falldaten { burnr = "1", wohnkanton = "ZH", agey = "50", austritt = "20240615" };
        foreach (var line in lines)
        {
            // Splitting on the first space only separates the key from the value; "agey " gives an
            // empty value.
            var kv = line.Split(' ', 2);
            // Three empty strings are appended so short lines never index past the end. "b B1,1"
            // gives p = [B1, 1, "", "", ""], so beginn and ambExt are empty.
            var p = kv[1].Split(',').Concat(["", "", ""]).ToArray();
            if (kv[0] == "d")
                fall.diagnosen.Add(new FalldatenDiagnose { code = p[0], seitigkeit = p[1] });
            else if (kv[0] == "b")
                fall.behandlungen.Add(new FalldatenBehandlung { code = p[0], seitigkeit = p[1], beginn = p[2], ambExt = p[3] });
            else if (kv[0] == "op")
                (fall.behandlungen[^1].operateure ??= []).Add(new FalldatenOperateur { gln = p[0], funktion = p[1], zulassung = p[2] });
            else if (kv[0] == "bew")
                fall.bewegungen.Add(new FalldatenPatientenbewegung { beginn = p[0], ende = p[1], art = p[2], burnr = p[3] });
            else
                typeof(Falldaten).GetField(kv[0])!.SetValue(fall, kv[1]);
        }
        return fall;
    }

    static readonly string[] ShippedCase = ["burnr 10000001", "plz 8000", "agey 67", "d G35", "d Z51.5",
        "b 81.51,1,20240610", "op 7601000000001,1,1", "op 7601000000002,2,1"];

    static string Splg(Grouper grouper, params string[] lines) => grouper.Group(Fall(lines)).splg;

    static string Lactrl(Grouper grouper, params string[] lines)
    {
        var result = grouper.Group(Fall(lines));
        // Trimmed so a result without codes reads as just the state, "0", and one with codes as
        // "30 F1".
        return (result.lactrl + " " + string.Join(" ", result.lactrlcodes)).Trim();
    }

    [Fact]
    public void ShippedDefinitionGroupsACase()
    {
        var result = Shipped().Group(Fall(ShippedCase));
        Assert.Equal("A_2024", result.defversion);
        Assert.Equal("BEW7.1", result.splg);
        Assert.Equal(["BEW7.1", "NEU1"], result.lgs);
        Assert.Equal(["PAL"], result.quer);
        Assert.Equal(["BEW7.1"], result.mfzs);
        Assert.Equal(["BEW7.1"], result.mfzo);
        // Each entry is GLN, SPLG and share; the two operators with zulassung 1 get 0.5 each.
        Assert.Equal("7601000000001:BEW7.1:0.5 7601000000002:BEW7.1:0.5", result.GetMFZOString());
        Assert.Equal("", result.GetErrorCode());
        Assert.Equal("GEB1", Shipped().Group(Fall("d O80", "ssw 38+2")).splg);
    }

    [Fact]
    public void ShippedListsCheckTheMandate()
    {
        var grouper = Shipped();
        var result = grouper.Group(Fall(ShippedCase));
        // The two CSV files of data/sl, in ordinal name order, as FindSpitallisten reads them.
        Assert.Equal(["A_2024_SG.csv", "A_2024_ZH.csv"], result.spitallisten);
        Assert.Equal(0, result.lactrl);
        Assert.Equal(1, result.slst);
        // The same treatment at hospital 10000002 in 8400 gives state 30 and names 81.51 as the
        // code behind it.
        Assert.Equal("30 81.51", Lactrl(grouper, "burnr 10000002", "plz 8400", "d G35", "b 81.51"));
    }

    [Fact]
    public void DetailsLogDescribesTheLastCase()
    {
        var grouper = Shipped();
        var fall = Fall(ShippedCase);
        var result = grouper.Group(fall);
        var log = grouper.GetDetailsLog();
        // GetDetailsLog returns separate lines, so each Contains needs an exact whole line, spaces
        // included.
        Assert.Contains("++ BEW7.1 1 groups-required=1 hd=False", log);
        Assert.Contains("       CHOP 81.51 is-first laterality=1 op(7601000000001,1) op(7601000000002,2)", log);
        Assert.Contains("020 BEW7.1     selected", log);
        Assert.Contains(" 0:   selected", log);
        Assert.Contains("# Log-Details\n# ===========\n# \n# SPLG:", grouper.GetTestcaseWithLog(fall, result).ReplaceLineEndings("\n"));

        grouper.Group(Fall());
        // Grouping a case with nothing to group replaces the log with an empty line and the 99
        // line.
        Assert.Equal(["", "99 No diagnoses and no treatments found"], grouper.GetDetailsLog());
        // The list fetched earlier still holds the first case's lines, so later grouping does not
        // change a list already returned.
        Assert.Contains("020 BEW7.1     selected", log);
    }

    [Fact]
    public void HdMustStopAndBilateralRules()
    {
        var grouper = Test();
        // Cases matching nothing fall back to BP in the A_2024 test definition. Each pair adds or
        // removes one code to show what triggers or blocks a rule.
        Assert.Equal("HD", Splg(grouper, "d H1"));
        Assert.Equal("BP", Splg(grouper, "d X", "d H1"));
        Assert.Equal("BP", Splg(grouper, "b M2"));
        Assert.Equal("MUST", Splg(grouper, "d M1", "b M2"));
        Assert.Equal("STOP", Splg(grouper, "b S1"));
        Assert.Equal("BP", Splg(grouper, "b S1", "b S2"));
        Assert.Equal("BP", Splg(grouper, "d T2", "b T1"));
        Assert.Equal("STOPHD", Splg(grouper, "d X", "d T2", "b T1"));
        Assert.Equal("BP", Splg(grouper, "b B1,1"));
        Assert.Equal("BIL", Splg(grouper, "b B1,1", "b B1,2"));
    }

    [Fact]
    public void AgeRangeAndNewbornRules()
    {
        var grouper = Test();
        Assert.Equal("BP", Splg(grouper, "agey 15", "b A1"));
        // Pins the lower age limit at 16 inclusive and shows that 65 lies outside. The newborn
        // rule needs agey 0 and at most 28 days.
        Assert.Equal("AGE", Splg(grouper, "agey 16", "b A1"));
        Assert.Equal("BP", Splg(grouper, "agey 65", "b A1"));
        Assert.Equal("NEO", Splg(grouper, "agey 0", "aged 28", "d N1"));
        Assert.Equal("BP", Splg(grouper, "agey 0", "aged 29", "d N1"));
        Assert.Equal("BP", Splg(grouper, "agey 1", "d N1"));
    }

    [Fact]
    public void IcdOnlyAndNeedsChopRules()
    {
        var grouper = Test();
        Assert.Equal("ICDO", Splg(grouper, "d I1", "b NL1"));
        Assert.Equal("BP", Splg(grouper, "d I1", "b M2"));
        Assert.Equal("BP", Splg(grouper, "d C1"));
        Assert.Equal("CHOPN", Splg(grouper, "d C1", "b M2"));
    }

    [Fact]
    public void PriorityExcludesAndFallback()
    {
        var grouper = Test();
        var result = grouper.Group(Fall("b PR"));
        Assert.Equal("P1", result.splg);
        Assert.Equal(["P1", "P3-D"], result.lgs);
        result = grouper.Group(Fall("d Q1"));
        Assert.Equal("BP", result.splg);
        Assert.Equal(["Q"], result.quer);
        // The same grouper switches to R_2024, whose fallback is NONE.
        grouper.SetRelease("R_2024");
        Assert.Equal("NONE", Splg(grouper, "b X"));
        Assert.Equal("R1", Splg(grouper, "b R1"));
    }

    [Fact]
    public void ValidityWindowAndAdRanges()
    {
        var grouper = Test();
        Assert.Equal("BP", Splg(grouper, "austritt 20240630", "b W1"));
        // W1 counts only from a discharge on 01.07.2024; AD1 holds at 18 but not at 17 or 30.
        Assert.Equal("WIN", Splg(grouper, "austritt 20240701", "b W1"));
        Assert.Equal("BP", Splg(grouper, "agey 17", "b AD1"));
        Assert.Equal("ADR", Splg(grouper, "agey 18", "b AD1"));
        Assert.Equal("BP", Splg(grouper, "agey 30", "b AD1"));
    }

    [Fact]
    public void MinimumCaseCountsAndOperatorPoints()
    {
        var grouper = Test();
        var result = grouper.Group(Fall("b F1", "op G1,1,1", "op G2,2,1"));
        Assert.Equal(["MFZ"], result.mfzs);
        Assert.Equal(["MFZ"], result.mfzo);
        Assert.Equal("G1:MFZ:0.5 G2:MFZ:0.5", result.GetMFZOString());
        // An operator with zulassung 0 gets 0 and the other gets 1, in either order. The same GLN
        // listed twice counts once, with 1.
        Assert.Equal("G1:MFZ:1 G2:MFZ:0", grouper.Group(Fall("b F1", "op G1,1,1", "op G2,2,0")).GetMFZOString());
        Assert.Equal("G1:MFZ:1 G2:MFZ:0", grouper.Group(Fall("b F1", "op G2,2,0", "op G1,1,1")).GetMFZOString());
        Assert.Equal("G1:MFZ:0 G2:MFZ:1", grouper.Group(Fall("b F1", "op G1,1,0", "op G2,2,1")).GetMFZOString());
        Assert.Equal("G1:MFZ:1", grouper.Group(Fall("b F1", "op G1,1,1", "op G1,2,1")).GetMFZOString());
        result = grouper.Group(Fall("b B1,1", "op G1,1,1", "b B1,2"));
        Assert.Empty(result.mfzs);
        // In the bilateral case the first side's operator gets 2 for BIL, while mfzs stays empty.
        Assert.Equal("G1:BIL:2", result.GetMFZOString());
    }

    [Fact]
    public void ErrorCodes()
    {
        var grouper = Test();
        var result = grouper.Group(Fall());
        Assert.Equal(("e1001", 99, "BP"), (result.GetErrorCode(), result.lactrl, result.splg));
        Assert.Equal("w10", grouper.Group(Fall("d X", "b F2")).GetErrorCode());
        Assert.Equal("w11", grouper.Group(Fall("agey ", "d H1")).GetErrorCode());
        Assert.Equal("w31", grouper.Group(Fall("b F1")).GetErrorCode());
        Assert.Equal("w32", grouper.Group(Fall("d X")).GetErrorCode());
    }

    [Fact]
    public void SetReleaseRefusesUnknownReleases()
    {
        var grouper = Grouper.Create(Licence, Configurator.Create());
        grouper.SetDefdir(TestDefs);
        Assert.Equal("Invalid release A_2023, no def found", Assert.Throws<Exception>(() => grouper.SetRelease("A_2023")).Message);
        Assert.Equal("Invalid release X_2024", Assert.Throws<Exception>(() => grouper.SetRelease("X_2024")).Message);
        Assert.Equal("Invalid release A_x", Assert.Throws<Exception>(() => grouper.SetRelease("A_x")).Message);
        grouper.SetSldir(Path.Combine(Data, "missing"));
        // A list folder that does not exist makes FindSpitallisten return null, which SetRelease
        // reports as "cannot load sl".
        Assert.Equal("Invalid release A_2024, cannot load sl", Assert.Throws<Exception>(() => grouper.SetRelease("A_2024")).Message);
    }

    [Fact]
    public void LicenceNeedsTheModuleAndTheMajorVersion()
    {
        var grouper = Grouper.Create(new GrouperLicense(splg.Version.GetMajor(), GrouperLicenseModule.Grouper_Rehabilitation), Configurator.Create());
        grouper.SetDefdir(TestDefs);
        // The licence is checked at SetRelease, not at Create: A_2024 is refused without its
        // module, while R_2024 still loads.
        Assert.Equal("no licence for A_2024", Assert.Throws<Exception>(() => grouper.SetRelease("A_2024")).Message);
        grouper.SetRelease("R_2024");
        Assert.Equal("R1", Splg(grouper, "b R1"));

        grouper = Grouper.Create(new GrouperLicense(splg.Version.GetMajor() + 1, GrouperLicenseModule.Grouper_Akutsomatik), Configurator.Create());
        grouper.SetDefdir(TestDefs);
        // A licence for the next major version is refused, and the message names the library's own
        // version.
        Assert.Equal("no licence for version 1", Assert.Throws<Exception>(() => grouper.SetRelease("A_2024")).Message);

        grouper = Grouper.Create(new GrouperLicense(Path.Combine(Data, "case.txt")), Configurator.Create());
        grouper.SetDefdir(TestDefs);
        Assert.EndsWith("case.txt cannot be verified", Assert.Throws<Exception>(() => grouper.SetRelease("A_2024")).Message);
    }

    [Fact]
    public void ListStatesAndCantonOverride()
    {
        var grouper = Test("1,1,ZH,BP", "2,0,ZH,BP", "2,1,SG,BP", "3,0,ZH,BP");
        // burnr 1 (reference, ZH) gives 1. burnr 2 gives 2 for a ZH case and 3 for a TG case.
        // burnr 3 with a TG case gives 9 with lactrl 99, and the ZH override turns that into 2.
        Assert.Equal(1, grouper.Group(Fall("b F1")).slst);
        Assert.Equal(2, grouper.Group(Fall("burnr 2", "b F1")).slst);
        Assert.Equal(3, grouper.Group(Fall("burnr 2", "wohnkanton TG", "b F1")).slst);
        var result = grouper.Group(Fall("burnr 3", "wohnkanton TG", "b F1"));
        Assert.Equal((9, 99), (result.slst, result.lactrl));
        grouper.SetKantonOverride("ZH");
        Assert.Equal(2, grouper.Group(Fall("burnr 3", "wohnkanton TG", "b F1")).slst);
    }

    [Fact]
    public void MandateCheckStates()
    {
        var grouper = Test("1,1,ZH,BP,MFZ,HD,P3,BPE", "2,1,ZH,BP", "3,1,ZH,BP,MFZ");
        // Hospital 1 lists every code used here. Hospital 2 lists only BP, so F1 there gives 30
        // naming F1.
        Assert.Equal("0", Lactrl(grouper, "b F1"));
        Assert.Equal("30 F1", Lactrl(grouper, "burnr 2", "b F1"));
        Assert.Equal("10 PR", Lactrl(grouper, "b PR"));
        Assert.Equal("11 F1", Lactrl(grouper, "burnr 2", "b F1,,,3"));
        Assert.Equal("31 Q1", Lactrl(grouper, "d H1", "d Q1"));
        Assert.Equal("40 S1", Lactrl(grouper, "d H1", "b S1"));
        Assert.Equal("41 BM1", Lactrl(grouper, "b BM1"));
        Assert.Equal("42 BE2", Lactrl(grouper, "b PR", "b BE2"));
        Assert.Equal("50 age16", Lactrl(grouper, "agey 10", "b F1"));
    }

    [Fact]
    public void TransferEpisodes()
    {
        var grouper = Test("1,1,ZH,BP,MFZ", "2,1,ZH,BP", "3,1,ZH,BP,MFZ");
        // A bew line is beginn, ende, art and burnr. An episode at hospital 2, which lacks MFZ,
        // yields 40 and the 43 log line; episodes at hospitals 1 or 3 pass.
        Assert.Equal("40 F1", Lactrl(grouper, "burnr 3", "b F1,,20240610", "bew 20240609,20240611,1,2"));
        Assert.Contains("43 Missing LA for episodes 20240609-20240611 @ 2 due to codes F1", grouper.GetDetailsLog());
        Assert.Equal("0", Lactrl(grouper, "burnr 3", "b F1,,20240610", "bew 20240609,20240611,1,1"));
        Assert.Contains("13 All episodes are OK", grouper.GetDetailsLog());
        Assert.Equal("0", Lactrl(grouper, "burnr 2", "b F1,,20240610", "bew 20240609,20240611,1,3"));
        Assert.Contains("12 All episodes are OK", grouper.GetDetailsLog());
    }

    [Fact]
    public void CustomListsAndTestcaseExport()
    {
        var grouper = Grouper.Create(Licence, Configurator.Create());
        grouper.SetDefdir(TestDefs);
        // MFZ is valid only from 01.07.2024, so the default June discharge gives 30 and a
        // discharge on 01.07.2024 passes.
        grouper.AddSpitalliste("A_2024", "4", "8000", "", true, "ZH", [new LA("MFZ", new DateOnly(2024, 7, 1), new DateOnly(2024, 12, 31))]);
        grouper.AddSpitalliste("A_2024", "5", "8000", "", true, "ZH", "BP", "HD");
        grouper.ClearCache();
        grouper.SetRelease("A_2024");
        Assert.Equal("30 F1", Lactrl(grouper, "burnr 4", "b F1"));
        Assert.Equal("0", Lactrl(grouper, "burnr 5", "d H1"));
        var fall = Fall("burnr 4", "plz 8000", "fallid 77", "austritt 20240701", "b F1");
        var result = grouper.Group(fall);
        Assert.Equal(0, result.lactrl);

        var text = grouper.GetTestcase(fall, result);
        Assert.Contains("# LA 4,8000 2024: MFZ(01.07.-31.12.)", text);
        // Added lists are written back as sl lines. Only dates that differ from the year bounds
        // appear, so MFZ keeps just :0107.
        Assert.Contains("sl              4,8000,,1,ZH,2024,MFZ:0107\n", text);
        Assert.Contains("sl              5,8000,,1,ZH,2024,BP,HD\n", text);
        var dir = Directory.CreateTempSubdirectory().FullName;
        // {burnr}, {fallid} and {release} are filled in from the case and the release, giving
        // 4_77_A_2024.txt.
        grouper.WriteTestcase(fall, result, Path.Combine(dir, "{burnr}_{fallid}_{release}.txt"));
        Assert.Contains("# SPLG:        MFZ", File.ReadAllText(Path.Combine(dir, "4_77_A_2024.txt")));
    }

    [Fact]
    public void CachesHoldUntilCleared()
    {
        var grouper = Test();
        grouper.AddSpitalliste("A_2024", "6", "", "", true, "ZH", "BP");
        grouper.SetRelease("A_2024");
        // burnr 6 was added after the release was loaded, so the cached lists lack it and slst
        // stays 9 until ClearCache.
        Assert.Equal(9, grouper.Group(Fall("burnr 6", "b F1")).slst);
        grouper.ClearCache();
        grouper.SetRelease("A_2024");
        Assert.Equal(1, grouper.Group(Fall("burnr 6", "b F1")).slst);
        grouper.ClearSpitallisten();
        grouper.SetRelease("A_2024");
        // After ClearSpitallisten burnr 6 is unknown again. After ClearDefinitions no definition
        // folder is set, so SetRelease throws.
        Assert.Equal(9, grouper.Group(Fall("burnr 6", "b F1")).slst);
        grouper.ClearDefinitions();
        Assert.Throws<Exception>(() => grouper.SetRelease("A_2024"));
    }
}
