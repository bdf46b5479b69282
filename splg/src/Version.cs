/*
 * Reads the executing assembly's file version, either whole or as major, minor and build numbers.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace splg
{
public class Version
{
    public static string Get()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(assembly.Location);
        return version?.FileVersion ?? "---";
    }

    public static int GetMajor() => GetPart(0);

    public static int GetMinor() => GetPart(1);

    public static int GetBuild() => GetPart(2);

    private static int GetPart(int part)
    {
        if (part < 0 || part > 2)
            throw new Exception("part must be between 0 and 2");

        var version = Get();
        if (version == "---")
            return 0;

        return int.Parse(version.Split('.')[part]);
    }
}
}
