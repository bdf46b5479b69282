using System.Globalization;

namespace splg
{
/// <summary>
/// The grouping of one case: SPLGs, minimum case counts, operator points and the mandate check.
/// </summary>
public class Result
{
    public string fallid;
    public int slst;
    public string defversion = "";
    public List<string> spitallisten = new List<string>();
    public string zusatz = "";
    public string splg = "";
    public string splg_raw = "";
    public List<string> lgs = new List<string>();
    public List<string> quer = new List<string>();
    public List<string> mfzs = new List<string>();
    public List<string> mfzo = new List<string>();
    public List<MFZOPoints> points = new List<MFZOPoints>();
    public int lactrl;
    public SortedSet<string> lactrlcodes = new SortedSet<string>();
    public List<ErrorCode> errorcode = new List<ErrorCode>();

    public Result(string fallid, int slst)
    {
        this.fallid = fallid;
        this.slst = slst;
    }

    /// <summary>
    /// Each distinct code once, in the order first raised, for example "w31 w32".
    /// </summary>
    public string GetErrorCode()
    {
        return string.Join(" ", errorcode.Select(e => e.type + e.code).Distinct());
    }

    /// <summary>
    /// Each operator's points as gln:splg:points, for example "7601000000001:BEW7.1:0.5".
    /// </summary>
    public string GetMFZOString()
    {
        return string.Join(" ", points.Select(p => p.gln + ":" + p.splg + ":" + p.points.ToString(CultureInfo.InvariantCulture)));
    }
}

public class ErrorCode
{
    public string type;
    public int code;

    public ErrorCode(string type, int code)
    {
        this.type = type;
        this.code = code;
    }
}

public class MFZOPoints
{
    public string gln;
    public string splg;
    public double points;

    public MFZOPoints(string gln, string splg, double points)
    {
        this.gln = gln;
        this.splg = splg;
        this.points = points;
    }
}
}
