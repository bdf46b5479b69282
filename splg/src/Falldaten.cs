/*
 * Plain containers for one case. Case-level values are kept as unparsed strings, and diagnoses,
 * treatments with their operators, and patient movements are held in nested lists. Nothing here
 * validates or converts.
 */
namespace splg
{
/// <summary>
/// One hospital case as the grouper reads it. Unset values stay empty strings.
/// </summary>
public class Falldaten
{
    public string fallid = "";
    public string burnr = "";
    public string plz = "";
    public string standort = "";
    public string wohnkanton = "";
    /// <summary>
    /// Cases built in the tests give this date as yyyyMMdd, e.g. "20240615".
    /// </summary>
    public string austritt = "";
    public string agey = "";
    public string aged = "";
    public string ssw = "";
    public string ggw = "";
    public string dmb = "";
    public string freiwilligkeit = "";
    public string zusatz = "";
    /// <summary>
    /// These lists start empty, so callers can add to them without a null check, unlike operateure.
    /// </summary>
    public List<FalldatenDiagnose> diagnosen = new List<FalldatenDiagnose>();
    public List<FalldatenBehandlung> behandlungen = new List<FalldatenBehandlung>();
    public List<FalldatenPatientenbewegung> bewegungen = new List<FalldatenPatientenbewegung>();
}

public class FalldatenDiagnose
{
    public string code = "";
    public string seitigkeit = "";
    public string zusatz = "";
}

public class FalldatenBehandlung
{
    public string code = "";
    public string seitigkeit = "";
    public string beginn = "";
    public string ambExt = "";
    /// <summary>
    /// Null until the first operator is added.
    /// </summary>
    public List<FalldatenOperateur>? operateure;
}

public class FalldatenOperateur
{
    public string gln = "";
    public string funktion = "";
    public string zulassung = "";
}

public class FalldatenPatientenbewegung
{
    public string beginn = "";
    public string ende = "";
    public string art = "";
    public string burnr = "";
}
}
