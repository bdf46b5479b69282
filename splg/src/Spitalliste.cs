namespace splg
{
/// <summary>
/// A mandate ("Leistungsauftrag"): an SPLG that a hospital may treat within the given dates.
/// </summary>
public class LA
{
    public string splg;
    public DateOnly validFrom;
    public DateOnly validTo;

    public LA(string splg, DateOnly validFrom, DateOnly validTo)
    {
        this.splg = splg;
        this.validFrom = validFrom;
        this.validTo = validTo;
    }

    /// <summary>
    /// The SPLG alone when it covers the whole year, else "SPLG(01.07.-31.12.)".
    /// </summary>
    public string GetShortString()
    {
        if (validFrom.Month == 1 && validFrom.Day == 1 && validTo.Month == 12 && validTo.Day == 31)
            return splg;
        return splg + "(" + validFrom.ToString("dd.MM.") + "-" + validTo.ToString("dd.MM.") + ")";
    }
}

/// <summary>
/// The hospital lists of one release: per canton, the hospitals with their mandates.
/// </summary>
public class Spitalliste
{
    private class Entry
    {
        public string burnr = "";
        public string plz = "";
        public string standort = "";
        public bool reference;
        public string kanton = "";
        public List<LA> las = new List<LA>();
    }

    /// <summary>
    /// The list files read.
    /// </summary>
    public List<string> filenames = new List<string>();
    private List<Entry> entries = new List<Entry>();

    public void Add(string burnr, string plz, string standort, bool reference, string kanton, List<LA> las)
    {
        entries.Add(new Entry { burnr = burnr, plz = plz, standort = standort, reference = reference, kanton = kanton, las = las });
    }

    public ListState GetStatus(string burnr, string plz, string kanton)
    {
        return GetStatus(burnr, plz, "", kanton);
    }

    public ListState GetStatus(string burnr, string plz, string standort, string kanton)
    {
        return Find(burnr, plz, standort, kanton).state;
    }

    /// <summary>
    /// The mandates of the chosen entry, null when there is none.
    /// </summary>
    public List<LA>? GetList(string burnr, string plz, string standort, string kanton)
    {
        return Find(burnr, plz, standort, kanton).entry?.las;
    }

    public bool HasLA(string burnr, string plz, string standort, string kanton, string splg)
    {
        return GetList(burnr, plz, standort, kanton)?.Any(la => la.splg == splg) ?? false;
    }

    /// <summary>
    /// As HasLA, and the date lies within the mandate's validity, both ends inclusive.
    /// </summary>
    public bool HasLA(string burnr, string plz, string standort, string kanton, string splg, DateOnly date)
    {
        return GetList(burnr, plz, standort, kanton)?.Any(la => la.splg == splg && la.validFrom <= date && date <= la.validTo) ?? false;
    }

    /// <summary>
    /// Postcode and site match when equal or empty on either side. The entry in the reference
    /// list of the canton comes first, then any entry in the canton's list, then any reference
    /// entry, which is the list of the hospital's own canton.
    /// </summary>
    private (Entry? entry, ListState state) Find(string burnr, string plz, string standort, string kanton)
    {
        var matching = entries.Where(e => e.burnr == burnr && Matches(e.plz, plz) && Matches(e.standort, standort)).ToList();
        var entry = matching.FirstOrDefault(e => e.kanton == kanton && e.reference);
        if (entry != null)
            return (entry, ListState.LOCAL_LIST_EXISTS);
        entry = matching.FirstOrDefault(e => e.kanton == kanton);
        if (entry != null)
            return (entry, ListState.FOREIGN_LIST_EXISTS);
        entry = matching.FirstOrDefault(e => e.reference);
        if (entry != null)
            return (entry, ListState.REFERENCE_LIST_EXISTS);
        return (null, ListState.NO_LIST_EXISTS);
    }

    private static bool Matches(string a, string b)
    {
        return a == b || a == "" || b == "";
    }
}
}
