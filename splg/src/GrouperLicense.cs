// Stand-in for the maker's verification of a signed licence file. The file's format and key are
// not in these sources, so every licence file is refused with its reason; grouping needs the
// maker's licence. Only the internal constructor, which tests call, gives licence data.

namespace splg
{
public class GrouperLicense
{
    private readonly string? refusal;
    private readonly int major;
    private readonly GrouperLicenseModule[] modules = [];

    /// <summary>
    /// Throws nothing; the reason why the file is refused is thrown by Check.
    /// </summary>
    public GrouperLicense(string licfile)
    {
        refusal = File.Exists(licfile)
            ? "licence file " + licfile + " cannot be verified"
            : "licence file " + licfile + " not found";
    }

    /// <summary>
    /// The licence data as a verified file would give it.
    /// </summary>
    internal GrouperLicense(int major, params GrouperLicenseModule[] modules)
    {
        this.major = major;
        this.modules = modules;
    }

    public void Check(int major, Bereich bereich, SplgDefinition def)
    {
        if (refusal != null)
            throw new Exception(refusal);
        if (major != this.major)
            throw new Exception("no licence for version " + major);
        // The Grouper_ modules have the numbers of their Bereich.
        if (!modules.Contains((GrouperLicenseModule)(int)bereich))
            throw new Exception("no licence for " + def.defVersion);
    }
}
}
