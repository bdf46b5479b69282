namespace splg
{
/// <summary>
/// The rule tree of one grouping pass: the rules, groups and codes that the case's codes reach.
/// </summary>
public class GRule
{
    public Rule? rule;
    public Dictionary<string, GGroup> groups = new Dictionary<string, GGroup>();
}

public class GGroup
{
    public Group? group;
    public Dictionary<string, GCode> codes = new Dictionary<string, GCode>();
}

public class GCode
{
    public Code? code;
    public bool first;
    public string laterality = "";
    public bool ambExt;
    public int value;
    public List<Operateur> operateure = new List<Operateur>();
}

/// <summary>
/// What one diagnosis or treatment of the case brings to the codes it reaches.
/// </summary>
public class CodeData
{
    public string laterality = "";
    public bool first;
    public bool ambExt;
    public string? op1;
    public string? funktion1;
    public string? zulassung1;
    public string? op2;
    public string? funktion2;
    public string? zulassung2;
}

public class Operateur
{
    public string gln;
    public string funktion;
    public string zulassung;

    public Operateur(string gln, string funktion, string zulassung)
    {
        this.gln = gln;
        this.funktion = funktion;
        this.zulassung = zulassung;
    }
}

/// <summary>
/// One operator scored for an SPLG's minimum case count.
/// </summary>
public class OpStateOperateur
{
    public string gln;
    private string funktion;
    private string zulassung;
    private double faktor = 1.0;
    private double punkte = 0;

    public OpStateOperateur(string gln, string funktion, string zulassung)
    {
        this.gln = gln;
        this.funktion = funktion;
        this.zulassung = zulassung;
    }

    public string GetFunktion() => funktion;

    public string GetZulassung() => zulassung;

    public void SetSeitigkeitsFaktor(double faktor) => this.faktor = faktor;

    public double GetFaktor() => faktor;

    public void SetPunkte(double punkte) => this.punkte = punkte;

    public double GetPunkte() => punkte;
}

/// <summary>
/// The primary and secondary operator slots of an SPLG, with their functions and approvals.
/// </summary>
public class OpState
{
    public OpStateOperateur? primaryOp;
    public OpStateOperateur? secondaryOp;
    public string r1 = "";
    public string r2 = "";
    public bool z1;
    public bool z2;

    public OpState(OpStateOperateur? primary, OpStateOperateur? secondary)
    {
        primaryOp = primary;
        secondaryOp = secondary;
    }

    public bool IsEmpty() => primaryOp == null && secondaryOp == null;

    public bool Has1() => primaryOp != null;

    public bool Has2() => secondaryOp != null;

    public string Gln1() => primaryOp?.gln ?? "";

    public string Gln2() => secondaryOp?.gln ?? "";

    public bool Hasfkt1(string funktion) => primaryOp?.GetFunktion() == funktion;

    public bool Hasfkt2(string funktion) => secondaryOp?.GetFunktion() == funktion;

    public void SwitchOperateure()
    {
        (primaryOp, secondaryOp) = (secondaryOp, primaryOp);
    }
}
}
