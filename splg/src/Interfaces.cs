/*
 * Declares shared enums and a callback interface that receives JsonObject instances.
 */
using System.Text.Json.Nodes;

namespace splg
{
public enum CatalogType { CHOP, ICD, AD }

public enum GrouperLicenseModule
{
Grouper_Akutsomatik = 0,
Grouper_Rehabilitation = 1,
Grouper_Psychiatrie = 2,
Akutsomatik_LC_Basis = 3,
Akutsomatik_LC_AVS = 4
}

public enum Bereich { Akutsomatik, Rehabilitation, Psychiatrie }

/// <summary>
/// These numeric values match the integer slst codes that Testcase.SlstText turns into
/// descriptions.
/// </summary>
public enum ListState { LOCAL_LIST_EXISTS = 1, FOREIGN_LIST_EXISTS = 2, REFERENCE_LIST_EXISTS = 3, NO_LIST_EXISTS = 9 }

public interface JsonObjectCallback
{
    void JsonObject(JsonObject obj);
}

public enum GrouperLicenseType
{
Interne_Lizenz,
ZH_Listenspital,
Kantonslizenz,
Kantonslizenz_Sammel,
Hplus_Lizenz,
Andere_Lizenz,
IT_Partner_Lizenz,
Entwicklerlizenz
}
}
