/*
 * Runs the built testcase program as a child process through dotnet and checks its exit code and
 * standard output. Root is found once by walking up from the test output folder until
 * data/case.txt exists. It serves as the working directory, so relative arguments such as
 * data/case.txt resolve against it, and GrouperTests reads its data folders from it. Temp writes
 * uniquely named input files for the nesting tests.
 */
using System.Diagnostics;

/// <summary>
/// Runs the built testcase program as a process, in the project root, as a user would.
/// </summary>
public class ProgramTests
{
    internal static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // Climbs one parent folder per step until the marker file appears.
        while (!File.Exists(Path.Combine(dir, "data", "case.txt")))
            dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    static (int code, string output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true };
        // ArgumentList passes each argument as one unsplit item, so paths with spaces need no
        // quoting.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "testcase.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe; standard error is not captured.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static string Temp(string name, string text)
    {
        // A new GUID in front of the name keeps runs from sharing a file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void WithoutOptionsPrintsUsage()
    {
        var (code, output) = Run();
        Assert.Equal(0, code);
        Assert.StartsWith("testcase.exe [<option> ...]", output);
        Assert.Contains("sl <burnr,plz,standort,referenz,kanton,jahr,splg:valid_from:valid_to,...>", output);
    }

    [Fact]
    public void CaseWithoutLicencePrintsReportWithEmptyOutput()
    {
        var (code, output) = Run("input", "data/case.txt", "kantonsoverride", "SG");
        Assert.Equal(0, code);
        // Without licfile the program still exits 0. It prints the licence error first, then the
        // case report with an empty SPLG and SLST -1.
        Assert.StartsWith("ERR: please provide the license using the 'licfile' option", output);
        Assert.Contains("deffile         data/def", output);
        Assert.Contains("kantonsoverride SG", output);
        Assert.Contains("burnr           10000001", output);
        Assert.Contains("behandlung 81.51,1,20240610\nop 7601000000001,1,1\nop 7601000000002,2,1", output);
        Assert.Contains("# SPLG:        \n", output);
        Assert.Contains("# SLST:        -1 \n", output);

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        (code, output) = Run("input", "data/case.txt", "output", file);
        Assert.Equal(0, code);
        // With output set, the report goes to the file and standard output holds only the error
        // line.
        Assert.Equal("ERR: please provide the license using the 'licfile' option\n", output);
        var report = File.ReadAllText(file);
        Assert.StartsWith("# SPLG Testcase", report);
        Assert.Contains("diagnose G35\ndiagnose Z51.5", report);
        Assert.Contains("# Output:", report);
    }

    [Fact]
    public void InputFilesNestAndStopOnRecursionOrMissingFile()
    {
        var inner = Temp("inner.txt", "# a comment\n\nburnr 4711\n");
        // One input line can carry several options and include another file; comments and blank
        // lines in the inner file are skipped.
        var outer = Temp("outer.txt", "release A_2024 input " + inner + "\nplz 8000\n");
        var (code, output) = Run("input", outer);
        Assert.Equal(0, code);
        Assert.Contains("burnr           4711\nplz             8000\n", output);

        var twice = Temp("twice.txt", "input " + inner + "\ninput " + inner + "\n");
        (code, output) = Run("input", twice);
        Assert.Equal(1, code);
        // Including the same file a second time counts as recursion and stops with exit code 1.
        Assert.Equal("ERR: input recursion found in " + twice + ": " + inner + " included but was already included\n", output);

        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "missing.txt");
        (code, output) = Run("release", "A_2024", "input", missing);
        Assert.Equal(1, code);
        Assert.Equal("ERR: input string " + missing + " included in <args> but string not found\n", output);
    }

    [Fact]
    public void OptionErrorsStopTheProgram()
    {
        var (code, output) = Run("release", "A_2024", "sl", "1,8000,,1,ZH,2024,BP,X:1.7");
        Assert.Equal(1, code);
        // LA syntax is checked before the licence, so X:1.7 fails even without licfile.
        Assert.Equal("ERR: invalid LA X:1.7 in SL 1,8000,,1,ZH,2024,BP,X:1.7\n", output);

        (code, output) = Run("release", "A_2024", "sl", "1,8000,,1,ZH,2024,BP:0107");
        Assert.Equal(1, code);
        // Adding a list needs licence and release first, and a case field with no release fails at
        // the end of the run.
        Assert.StartsWith("ERR: please provide the 'license' option before adding", output);

        (code, output) = Run("licfile", "data/case.txt", "sl", "1,8000,,1,ZH,2024,BP");
        Assert.Equal(1, code);
        Assert.StartsWith("ERR: please provide the 'release' option before adding", output);

        (code, output) = Run("burnr", "1");
        Assert.Equal(1, code);
        Assert.EndsWith("ERR: please select a release using the 'release' option\n", output);
    }

    [Fact]
    public void EveryLicenceFileIsRefusedWithItsReason()
    {
        var (code, output) = Run("licfile", "data/case.txt", "input", "data/case.txt", "sl", "10000001,8000,,1,ZH,2024,BP,BEW7.1:0107");
        Assert.Equal(1, code);
        // data/case.txt is a case, not a licence, so verification fails; a missing file gets its
        // own message.
        Assert.Equal("ERR: licence file data/case.txt cannot be verified\n", output);

        (code, output) = Run("licfile", "no.lic", "input", "data/case.txt");
        Assert.Equal(1, code);
        Assert.Equal("ERR: licence file no.lic not found\n", output);
    }

    [Fact]
    public void VersionIsTheLibraryFileVersion()
    {
        // Version reports the library file version, and GetMajor is its first part, the value the
        // licence tests compare with.
        Assert.Equal("1.0.0.0", splg.Version.Get());
        Assert.Equal(1, splg.Version.GetMajor());
    }
}
