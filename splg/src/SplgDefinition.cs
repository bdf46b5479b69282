namespace splg
{
/// <summary>
/// The definition of one release: its SPLGs with their rules, groups and codes.
/// </summary>
public class SplgDefinition
{
    /// <summary>
    /// The release, for example "A_2024" or "A_2017_mfzo".
    /// </summary>
    public string defVersion = "";
    public Dictionary<string, SPLG> splgs = new Dictionary<string, SPLG>();

    public IEnumerable<SPLG> GetAllSPLGs() => splgs.Values;

    public SPLG? GetSPLG(string name) => splgs.GetValueOrDefault(name);

    public string GetYear() => defVersion.Split('_')[1];
}

public class SPLG
{
    public string name = "";
    /// <summary>
    /// Empty means the name.
    /// </summary>
    public string display = "";
    /// <summary>
    /// The lower value wins.
    /// </summary>
    public int priority = 999;
    public bool quer;
    public bool avs;
    public bool icd_only;
    public List<string> excludes = new List<string>();
    public int mfz_spital;
    public int mfz_operateur;
    /// <summary>
    /// -1 means no bound.
    /// </summary>
    public int min_alter = -1;
    public int max_alter = -1;
    /// <summary>
    /// Validity within the year as MMdd.
    /// </summary>
    public string validFrom = "0101";
    public string validTo = "1231";
    public Dictionary<string, Rule> rules = new Dictionary<string, Rule>();
}

public class Rule
{
    public string name = "";
    public SPLG? splg;
    public int minGroupsRequired = 1;
    public bool hd;
    public bool icd_only;
    public bool needs_chop;
    public bool stop_splg;
    public Dictionary<string, Group> groups = new Dictionary<string, Group>();
}

public class Group
{
    public string name = "";
    public Rule? rule;
    public int minCodesRequired = 1;
    public bool hdGroup;
    public bool needsBilateral;
    public bool stop;
    public bool stopIfHD;
    public bool mustGroup;
    public Dictionary<string, Code> codes = new Dictionary<string, Code>();
}

public class Code
{
    public string name = "";
    public Group? group;
    public CatalogType catalogType;
    public bool lc;
    public bool mfzs;
    public bool mfzo;
    public bool nnb;
    public int min_alter = -1;
    public int max_alter = -1;
    /// <summary>
    /// The AD range: min inclusive, max exclusive.
    /// </summary>
    public int min_value;
    public int max_value;
}
}
