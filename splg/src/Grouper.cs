/*
 * Groups one inpatient case at a time against a loaded SPLG definition and Spitalliste. SetRelease
 * or SetConfig must run first, because they fill def and las and build the codes and adcodes
 * indexes behind every lookup. Group sorts operators, may shift dates and resolves kanton. It then
 * runs CalculateLGs, CalculateMFZS, CalculateMFZO and CalculateLC in that order, because the later
 * passes read the primary SPLG and quer list that the first pass stores in the result. Each pass
 * collects rules through CollectCodesGroupsRules with its own filter, keeps those
 * GetTriggeredRules accepts, and appends to the shared log, which is cleared for each case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace splg;

/// <summary>
/// SPLG grouping framework.
/// </summary>
public class Grouper
{
    /// <summary>
    /// Checked by SetRelease and SetConfig and again at every Group call, each time against the
    /// major version, the current bereich and def.
    /// </summary>
    private GrouperLicense lic;
    /// <summary>
    /// Holds loaded definitions and Spitallisten. The directory setters and both AddSpitalliste
    /// overloads only forward to it, and GetCustomSls enumerates its sls map directly.
    /// </summary>
    private Configurator configurator;
    /// <summary>
    /// Set from the release prefix by SetRelease and by both AddSpitalliste overloads, or passed in
    /// by SetConfig. It chooses between the BP and NONE fallbacks and gates the KINB/KINC check in
    /// CalculateLC, so a later AddSpitalliste call changes it for the Group calls that follow.
    /// </summary>
    private Bereich bereich;
    /// <summary>
    /// Definition year, taken from the release's second token or, in SetConfig, from
    /// def.defVersion. CalculateLC rejects cases whose austritt year differs from it, and
    /// YearShift.ComputeDelta receives it.
    /// </summary>
    private int year;
    /// <summary>
    /// Null until SetRelease or SetConfig succeeds. Group throws while it is null, and InitCodesMap
    /// then leaves both indexes empty.
    /// </summary>
    private SplgDefinition def;
    /// <summary>
    /// Public, and starts as an empty instance. SetRelease replaces it from slCache or the
    /// configurator, SetConfig from its argument, and every LA and status lookup goes through it.
    /// </summary>
    public Spitalliste las = new();
    /// <summary>
    /// An empty string means no override. Otherwise it replaces fall.wohnkanton in GetKanton during
    /// grouping and in the testcase methods, and it is passed into the testcase text.
    /// </summary>
    private String kantonOverride = "";
    /// <summary>
    /// Recomputed at the start of each Group call and read by HasLA, IsBPE and CalculateLC, so
    /// those helpers always work for the case currently being grouped.
    /// </summary>
    private String kanton = "";
    /// <summary>
    /// Set only by SetRelease; SetConfig leaves it as it was. It fills {release} in testcase file
    /// names. GetCustomSls reads its first character, so while the configurator holds lists an
    /// empty release makes GetTestcase fall into its catch and return an empty string.
    /// </summary>
    private String release = "";
    /// <summary>
    /// Keyed by the full release string, so A_2017 and A_2017_mfzo are cached separately.
    /// ClearCache empties both maps but keeps def and las, which stay in use until the next
    /// SetRelease.
    /// </summary>
    private Dictionary<string, SplgDefinition> defCache = new();
    private Dictionary<string, Spitalliste> slCache = new();
    /// <summary>
    /// Maps a key of the form catalogType_name, for example CHOP_ followed by the code, to every
    /// Code object in the definition with that key. A code used in several groups or SPLGs appears
    /// once per use. ProcessCode and the GetSPLGsForCode helpers build their keys the same way.
    /// </summary>
    private SortedDictionary<string, List<Code>> codes = new();
    /// <summary>
    /// Holds AD codes by name alone; when several groups share a name, the last one visited wins.
    /// MatchingADCodes reads the value range of that instance, while the check methods only iterate
    /// its keys and then fetch all instances from codes.
    /// </summary>
    private SortedDictionary<string, Code> adcodes = new();
    /// <summary>
    /// Public detail log. Group clears it and every pass then appends to it, so after a call it
    /// describes only that case; the no-data exit writes just a blank line and one message.
    /// </summary>
    public List<string> log = new();
    /// <summary>
    /// When true, Group shifts the case data before grouping (see SetYearShift).
    /// </summary>
    private bool yearShift;

    /// <summary>
    /// Create a new grouper.
    /// </summary>
    /// <param name="licfile">Licensefile</param>
    /// <returns>Grouper instance</returns>
    public static Grouper Create(string licfile)
    {
        // Goes through the private constructor, which builds a GrouperLicense from the file and a
        // configurator from Configurator.Create. No release is loaded yet.
        return new Grouper(licfile);
    }

    /// <summary>
    /// Create a new grouper.
    /// </summary>
    /// <param name="lic">Grouper license</param>
    /// <param name="configurator">Configurator</param>
    /// <returns>Grouper instance</returns>
    public static Grouper Create(GrouperLicense lic, Configurator configurator)
    {
        return new Grouper(lic, configurator);
    }

    /// <summary>
    /// Clear release from internal cache.
    /// </summary>
    public void ClearCache()
    {
        // Drops only the cached releases; the configurator keeps its own state. The current def,
        // las and code indexes stay active until SetRelease loads again.
        defCache.Clear();
        slCache.Clear();
    }

    /// <summary>
    /// Clear SPLG definitions from internal cache.
    /// </summary>
    public void ClearDefinitions()
    {
        // Clears both this grouper's definition cache and the configurator's, so the next
        // SetRelease has to find the definition again; the def in use is not affected.
        defCache.Clear();
        configurator.ClearDefinitions();
    }

    /// <summary>
    /// Clear Spitallisten from internal cache.
    /// </summary>
    public void ClearSpitallisten()
    {
        // Does for Spitallisten what ClearDefinitions does for definitions; the las in use stays
        // until the next SetRelease.
        slCache.Clear();
        configurator.ClearSpitallisten();
    }

    /// <summary>
    /// Set the directory for definitions.
    /// </summary>
    /// <param name="defdir">Definitions directory</param>
    public void SetDefdir(string defdir)
    {
        // Affects only later lookups. Releases already in defCache keep being served from it until
        // ClearDefinitions or ClearCache runs.
        configurator.WithDefinitionsDir(defdir);
    }

    /// <summary>
    /// Set the directory for Spitallisten.
    /// </summary>
    /// <param name="sldir">Spitallisten directory</param>
    public void SetSldir(string sldir)
    {
        configurator.WithSpitallistenDir(sldir);
    }

    /// <summary>
    /// Add file Spitalliste.
    /// </summary>
    /// <param name="release">Release of the Spitalliste</param>
    /// <param name="burnr">BUR number</param>
    /// <param name="plz">Postal code</param>
    /// <param name="location">Location</param>
    /// <param name="reference">Initial spital list</param>
    /// <param name="canton">Canton</param>
    /// <param name="splgs">SPLG list in ascii format</param>
    public void AddSpitalliste(String release, String burnr, String plz, String location, bool reference, String canton, params String[] splgs)
    {
        // Splits the release on underscores: the first token picks the bereich and the second is
        // parsed as the year, so A_2024 gives Akutsomatik and 2024. A missing or non-numeric
        // second token ends in the same invalid-release exception. Both values are stored in the
        // grouper's fields, not just passed on.
        String[] tokens = release.Split('_');
        if (tokens[0] == "A") bereich = Bereich.Akutsomatik;
        else if (tokens[0] == "P") bereich = Bereich.Psychiatrie;
        else if (tokens[0] == "R") bereich = Bereich.Rehabilitation;
        else throw new Exception("Invalid release " + release);
        try
        {
            year = int.Parse(tokens[1]);
        }
        catch (Exception)
        {
            throw new Exception("Invalid release " + release);
        }
        // Forwarded together with the parsed bereich and year. The grouper's las is not touched
        // here, and GetCustomSls reads configurator.sls directly.
        configurator.WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, splgs);
    }

    /// <summary>
    /// Add list of spital lists from memory.
    /// </summary>
    /// <param name="release">Release of the Spitalliste</param>
    /// <param name="burnr">BUR number</param>
    /// <param name="plz">Postal code</param>
    /// <param name="location">Location</param>
    /// <param name="reference">Initial spital list</param>
    /// <param name="canton">Canton</param>
    /// <param name="las">List of spital lists</param>
    public void AddSpitalliste(String release, String burnr, String plz, String location, bool reference, String canton, List<LA> las)
    {
        // Same release parsing as the text overload, with the same effect on the bereich and year
        // fields.
        String[] tokens = release.Split('_');
        if (tokens[0] == "A") bereich = Bereich.Akutsomatik;
        else if (tokens[0] == "P") bereich = Bereich.Psychiatrie;
        else if (tokens[0] == "R") bereich = Bereich.Rehabilitation;
        else throw new Exception("Invalid release " + release);
        try
        {
            year = int.Parse(tokens[1]);
        }
        catch (Exception)
        {
            throw new Exception("Invalid release " + release);
        }
        // Passes ready-made LA entries instead of text.
        configurator.WithSpitalliste(bereich, year, burnr, plz, location, reference, canton, las);
    }

    /// <summary>
    /// Set the kanton override.
    /// </summary>
    /// <param name="kantonOverride">Canton override</param>
    public void SetKantonOverride(String kantonOverride)
    {
        // Takes effect from the next Group or testcase call. An empty string goes back to each
        // case's wohnkanton.
        this.kantonOverride = kantonOverride;
    }

    /// <summary>
    /// When set, Group asks YearShift.ComputeDelta for an offset between the case and the
    /// definition year. If the offset is non-zero, Group shifts the case data in place before
    /// grouping, and the offset is stored in result.yearShiftDelta.
    /// </summary>
    public void SetYearShift(bool yearShift)
    {
        this.yearShift = yearShift;
    }

    public bool IsYearShift()
    {
        return yearShift;
    }

    /// <summary>
    /// Set the release.
    /// </summary>
    /// <param name="release">Release of the spital list</param>
    public void SetRelease(String release)
    {
        // The release string is stored before it is parsed, and bereich and year are overwritten
        // before the definition lookup, so a release that fails later still leaves those fields
        // changed.
        this.release = release;
        String[] tokens = release.Split('_');
        if (tokens[0] == "A") bereich = Bereich.Akutsomatik;
        else if (tokens[0] == "P") bereich = Bereich.Psychiatrie;
        else if (tokens[0] == "R") bereich = Bereich.Rehabilitation;
        else throw new Exception("Invalid release " + release);
        try
        {
            year = int.Parse(tokens[1]);
        }
        catch (Exception)
        {
            throw new Exception("Invalid release " + release);
        }

        // An optional third token selects a variety: A_2017_mfzo gives Akutsomatik, 2017 and
        // variety mfzo, while A_2017 passes an empty variety.
        String variety = "";
        if (tokens.Length > 2) variety = tokens[2];
        if (defCache.ContainsKey(release))
        {
            def = defCache[release];
        }
        else
        {
            // A null result ends in an exception, and def keeps its previous value.
            SplgDefinition? d = configurator.FindDefinition(bereich, year, variety);
            if (d == null) throw new Exception("Invalid release " + release + ", no def found");
            def = d;
            defCache[release] = def;
        }
        if (slCache.ContainsKey(release))
        {
            las = slCache[release];
        }
        else
        {
            // If only this lookup fails, the new def is already active and cached while las still
            // belongs to the previous release.
            Spitalliste? l = configurator.FindSpitallisten(bereich, year, variety);
            if (l == null) throw new Exception("Invalid release " + release + ", cannot load sl");
            las = l;
            slCache[release] = las;
        }
        // Has to follow the def swap, because every code lookup during grouping goes through the
        // rebuilt indexes.
        InitCodesMap();
        // The licence check runs last, after all state has switched to the new release.
        lic.Check(Version.GetMajor(), bereich, def);

    }

    /// <summary>
    /// Set the configuration.
    /// </summary>
    /// <param name="bereich">Bereich</param>
    /// <param name="def">Definition</param>
    /// <param name="las">SPLG tables</param>
    public void SetConfig(Bereich bereich, SplgDefinition def, Spitalliste las)
    {
        // Bypasses the caches and the configurator entirely. The year comes from def.defVersion
        // via ExtractDefYear, so a version without a numeric second token gives year 0, and
        // CalculateLC then rejects every case whose austritt has at least four characters. release
        // is not updated.
        this.bereich = bereich;
        this.def = def;
        this.las = las;
        this.year = ExtractDefYear(def.defVersion);
        InitCodesMap();
        lic.Check(Version.GetMajor(), bereich, def);
    }

    // constructor
    private Grouper(String licfile) : this(new GrouperLicense(licfile), Configurator.Create()) { }

    // constructor
    private Grouper(GrouperLicense lic, Configurator configurator)
    {
        // Neither constructor loads a definition, so SetRelease or SetConfig has to follow before
        // Group.
        this.lic = lic;
        this.configurator = configurator;
        kantonOverride = "";
    }

    /// <summary>
    /// Rebuilds both indexes from scratch by walking every SPLG, rule, group and code of def. With
    /// def null the indexes stay empty, so no case code ever matches.
    /// </summary>
    private void InitCodesMap()
    {
        codes.Clear();
        adcodes.Clear();
        if (def == null) return;
        foreach (SPLG splg in def.GetAllSPLGs())
        {
            foreach (Rule rule in splg.rules.Values)
            {
                foreach (Group group in rule.groups.Values)
                {
                    foreach (Code code in group.codes.Values)
                    {
                        // The key is the enum name, an underscore and the code name. Every lookup
                        // elsewhere rebuilds exactly this format.
                        String key = code.catalogType + "_" + code.name;
                        if (!codes.ContainsKey(key))
                        {
                            codes[key] = new List<Code>();
                        }
                        // Each occurrence is appended, so one key can map to Codes from different
                        // groups, rules and SPLGs, and the lookup helpers see all of them.
                        codes[key].Add(code);
                        if (code.catalogType == CatalogType.AD)
                        {
                            // Overwrites an earlier AD code of the same name.
                            adcodes[code.name] = code;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Get testcase for patient.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <returns>String with testcase</returns>
    public string GetTestcase(Falldaten fall)
    {
        return GetTestcase(fall, null);
    }

    /// <summary>
    /// Get testcase for patient and result.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <param name="result">Grouping result</param>
    /// <returns>String with testcase</returns>
    public string GetTestcase(Falldaten fall, Result? result)
    {
        // Uses the same canton rule as GetKanton and the same list lookup as grouping. Any
        // exception, including a failed list lookup or a malformed configurator key, is swallowed
        // and yields an empty string.
        try
        {
            String wk = fall.wohnkanton;
            if (kantonOverride != "") wk = kantonOverride;
            List<LA> las = this.las.GetList(fall.burnr, fall.plz, fall.standort, wk);
            // A null log leaves the details out of the testcase.
            return Testcase.GetInfos(fall, result, release, kantonOverride, GetCustomSls(), las, null);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Get testcase for patient and result with details log.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <param name="result">Grouping result</param>
    /// <returns>String with testcase</returns>
    public string GetTestcaseWithLog(Falldaten fall, Result result)
    {
        // The log passed in is whatever the last Group call left behind, so it matches this case
        // only if that call grouped this fall.
        try
        {
            String wk = fall.wohnkanton;
            if (kantonOverride != "") wk = kantonOverride;
            List<LA> las = this.las.GetList(fall.burnr, fall.plz, fall.standort, wk);
            return Testcase.GetInfos(fall, result, release, kantonOverride, GetCustomSls(), las, log);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Turns each configurator list whose key starts with the same letter as the release into one
    /// comma-separated line. The key parts, split on underscores, are written in the order 2, 3, 4,
    /// 6, 5, 1, so a key needs at least seven parts; a shorter one throws, and GetTestcase turns
    /// that into an empty result.
    /// </summary>
    private List<string> GetCustomSls()
    {
        List<string> sls = new();
        foreach (string slkey in configurator.sls.Keys)
        {
            string[] keyparts = slkey.Split("_");
            StringBuilder sb = new();
            if (slkey[0] == release[0])
            {
                sb.Append(keyparts[2] + ",");
                sb.Append(keyparts[3] + ",");
                sb.Append(keyparts[4] + ",");
                sb.Append(keyparts[6] + ",");
                sb.Append(keyparts[5] + ",");
                sb.Append(keyparts[1]);
                foreach (LA la in configurator.sls[slkey])
                {
                    // BPN entries are left out of the line.
                    if (la.splg == "BPN") continue;
                    sb.Append("," + la.splg);
                    // Validity is appended as ddMM only when it differs from the whole year. 1
                    // March to 31 December gives NAME:0103. 1 January to 30 June gives NAME::3006,
                    // with an empty from part. 1 March to 30 June gives NAME:0103:3006.
                    string from = la.validFrom.ToString("ddMM");
                    string to = la.validTo.ToString("ddMM");
                    if (from != "0101" || to != "3112")
                    {
                        sb.Append(':');
                        if (from != "0101") sb.Append(from);
                        if (to != "3112")
                        {
                            sb.Append(':');
                            sb.Append(to);
                        }
                    }
                }
                sls.Add(sb.ToString());
            }
        }
        return sls;
    }

    /// <summary>
    /// Write testcase to file for patient.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <param name="destfile">Destination file, parameters {burnr}="BUR number", {plz}="POST code", {standort}="Location", {fallid}="Case id", {release}="Spitalliste release"</param>
    public void WriteTestcase(Falldaten fall, string destfile)
    {
        WriteTestcase(fall, null, destfile);
    }

    /// <summary>
    /// Write testcase to file for patient and result.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <param name="result">Grouping result</param>
    /// <param name="destfile">Destination file, parameters {burnr}="BUR number", {plz}="POST code", {standort}="Location", {fallid}="Case id", {release}="Spitalliste release"</param>
    public void WriteTestcase(Falldaten fall, Result? result, string destfile)
    {
        // Placeholders are replaced literally wherever they appear; with no release set, {release}
        // becomes empty. The writer creates or overwrites the file, and when GetTestcase fails an
        // empty file is still written.
        destfile = destfile.Replace("{burnr}", fall.burnr);
        destfile = destfile.Replace("{plz}", fall.plz);
        destfile = destfile.Replace("{standort}", fall.standort);
        destfile = destfile.Replace("{fallid}", fall.fallid);
        destfile = destfile.Replace("{release}", release);
        using (StreamWriter writer = new(destfile))
        {
            writer.Write(GetTestcase(fall, result));
        }
    }

    /// <summary>
    /// Write testcase to file for patient and result.
    /// </summary>
    /// <param name="fall">Patient</param>
    /// <param name="result">Grouping result, always non-null</param>
    /// <param name="destfile">Destination file, parameters {burnr}="BUR number", {plz}="POST code", {standort}="Location", {fallid}="Case id", {release}="Spitalliste release"</param>
    public void WriteTestcaseWithLog(Falldaten fall, Result result, string destfile)
    {
        // Names the file the same way as WriteTestcase, but the content includes the details log
        // of the last Group call.
        destfile = destfile.Replace("{burnr}", fall.burnr);
        destfile = destfile.Replace("{plz}", fall.plz);
        destfile = destfile.Replace("{standort}", fall.standort);
        destfile = destfile.Replace("{fallid}", fall.fallid);
        destfile = destfile.Replace("{release}", release);
        using (StreamWriter writer = new(destfile))
        {
            writer.Write(GetTestcaseWithLog(fall, result));
        }
    }

    /// <summary>
    /// Collect all details of the grouping for current patient in a list.
    /// This list will be updated on each run.
    /// </summary>
    /// <returns>List with grouping details</returns>
    public List<string> GetDetailsLog()
    {
        // Returns a copy, so the caller's list survives the log.Clear of the next Group call.
        return new List<string>(log);
    }

    /// <summary>
    /// Group a patient.
    /// </summary>
    /// <param name="fall">Patient to group</param>
    /// <returns>Grouping result</returns>
    public Result Group(Falldaten fall)
    {
        // NormalizeOperators and the optional year shift both change the caller's Falldaten in
        // place, and both run before the log is cleared.
        if (def == null) throw new Exception("No definition specified");
        NormalizeOperators(fall);
        log.Clear();
        int yearshift = 0;
        if (yearShift)
        {
            // A zero offset leaves the case untouched.
            yearshift = YearShift.ComputeDelta(fall, year);

            if (yearshift != 0) {
                YearShift.ShiftFalldaten(fall, yearshift);
            }
        }
        // kanton has to be set before any HasLA or status call below, since those read the field.
        kanton = GetKanton(fall);
        lic.Check(Version.GetMajor(), bereich, def);
        // This status uses burnr, plz and kanton only. CalculateLC later repeats the lookup with
        // the location and its fallbacks and stores that result in result.slst.
        int listStatus = (int)las.GetStatus(fall.burnr, fall.plz, kanton);
        Result result = new Result(fall.fallid, listStatus);
        result.defversion = def.defVersion;
        result.spitallisten = las.filenames;
        result.zusatz = fall.zusatz;
        result.yearShiftDelta = yearshift;
        // Only the first diagnosis and the first treatment are inspected, so a case whose first
        // codes are empty counts as having no data even if later entries hold codes. Such a case
        // gets error 1001, lactrl 99 and the BP or NONE fallback. None of the four passes runs, so
        // lgs, quer, mfzs and mfzo are not filled.
        if ((fall.diagnosen.Count == 0 || fall.diagnosen[0].code == "") && (fall.behandlungen.Count == 0 || fall.behandlungen[0].code == ""))
        {
            result.errorcode.Add(new ErrorCode("e", 1001));
            result.lactrl = 99;
            if (bereich == Bereich.Akutsomatik)
            {
                result.splg = "BP";
                result.splg_raw = "BP";
            }
            else
            {
                result.splg = "NONE";
                result.splg_raw = "NONE";
            }
            log.Add("");
            log.Add("99 No diagnoses and no treatments found");
            return result;
        }
        // Ages are parsed once here for the rule checks, and the parse methods add warnings to the
        // result. The check methods parse again, which can repeat the same warning codes.
        int agey = ParseAgeY(fall, result);
        int aged = ParseAgeD(fall, result);
        // The order is required: CalculateLGs stores splg, splg_raw and quer in the result, and
        // the other three passes read them.
        CalculateLGs(fall, agey, aged, result);
        CalculateMFZS(fall, agey, aged, result);
        CalculateMFZO(fall, agey, aged, result);
        CalculateLC(fall, agey, aged, result);
        return result;
    }

    /// <summary>
    /// Uses every code except those flagged lc. It takes the primary SPLG from the triggered rule
    /// with the smallest priority number, then fills the secondary and quer lists.
    /// </summary>
    private void CalculateLGs(Falldaten fall, int agey, int aged, Result result)
    {
        Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterLC());
        // Warning 32 is added when no code of the case reached any rule; the result then falls
        // back to BP or NONE.
        if (rules.Count == 0) result.errorcode.Add(new ErrorCode("w", 32));
        Dictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);
        VisualizeRules("SPLG", rules.Values, triggeredRules.Values);

        // Names come back sorted by ascending priority, with stop_splg SPLGs removed. No primary
        // is passed, so excludes play no part here.
        List<String> lgs = new(GetLGs(triggeredRules));
        if (lgs.Count == 0)
        {
            if (bereich == Bereich.Akutsomatik)
            {
                result.splg = "BP";
                result.splg_raw = "BP";
            }
            else
            {
                result.splg = "NONE";
                result.splg_raw = "NONE";
            }
        }
        else
        {
            SPLG? first = def?.GetSPLG(lgs[0]);
            // Only the very first candidate is considered for primary. If it is quer or avs, the
            // result falls back to BP or NONE instead of moving to the next entry. For candidates
            // Q (quer, priority 1) and X (priority 5), the acute primary is BP, and X can still
            // appear in the secondary list below.
            if (first != null && !first.quer && !first.avs)
            {
                result.splg = first.display;
                result.splg_raw = first.name;
            }
            else if (bereich == Bereich.Akutsomatik)
            {
                result.splg = "BP";
                result.splg_raw = "BP";
            }
            else
            {
                result.splg = "NONE";
                result.splg_raw = "NONE";
            }
        }
        // The secondary list holds display names of non-quer, non-avs SPLGs whose excludes do not
        // list the chosen primary display. The primary itself is listed too unless it excludes its
        // own display. An empty list becomes the single entry BP in every bereich.
        foreach (String lg in lgs)
        {
            SPLG? splg = def?.GetSPLG(lg);
            if (splg != null && !splg.quer && !splg.avs)
                if (!splg.excludes.Contains(result.splg) && !result.lgs.Contains(lg)) result.lgs.Add(splg.display);
        }
        if (result.lgs.Count == 0) result.lgs.Add("BP");
        // The quer list takes the display names of triggered quer SPLGs whose excludes do not list
        // the primary; avs is not tested here.
        foreach (String lg in lgs)
        {
            SPLG? splg = def?.GetSPLG(lg);
            if (splg != null && splg.quer)
                if (!splg.excludes.Contains(result.splg) && !result.quer.Contains(lg)) result.quer.Add(splg.display);
        }
        // Logs how each triggered SPLG was treated, using the final splg and quer values.
        VisualizeSPLGSelection(result, triggeredRules.Values);
    }

    /// <summary>
    /// Collects rules from codes flagged mfzs only. Triggered SPLGs whose excludes list the raw
    /// primary are dropped. Only non-quer SPLGs with a positive mfz_spital are stored in
    /// result.mfzs, under their raw name.
    /// </summary>
    private void CalculateMFZS(Falldaten fall, int agey, int aged, Result result)
    {
        Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterMFZS());
        Dictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);
        VisualizeRules("MFZS", rules.Values, triggeredRules.Values);

        List<String> mfzslgs = new(GetLGs(triggeredRules, result.splg_raw));
        foreach (String lg in mfzslgs)
        {
            SPLG? splg = def?.GetSPLG(lg);
            if (splg != null && !splg.quer && splg.mfz_spital > 0)
            {
                result.mfzs.Add(lg);
            }
        }
    }

    /// <summary>
    /// Runs only for definitions whose version starts with A and is at least A_2018 by string
    /// comparison, plus the single version A_2017_mfzo. So A_2017 is skipped, while A_2017_mfzo and
    /// A_2019 pass.
    /// </summary>
    private void CalculateMFZO(Falldaten fall, int agey, int aged, Result result)
    {
        if (def == null) return;
        if (!def.defVersion.StartsWith("A")) return;
        if (def.defVersion.CompareTo("A_2018") < 0 && def.defVersion != "A_2017_mfzo") return;

        // Only codes flagged mfzo take part in these rules.
        Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterMFZO());
        Dictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);
        VisualizeRules("MFZO", rules.Values, triggeredRules.Values);

        // The choice between the legacy and v2 calculations depends only on the definition year
        // compared with MFZO_V2_SWITCHOVER_YEAR.
        if (ExtractDefYear(def.defVersion) >= MFZO_V2_SWITCHOVER_YEAR)
        {
            CalculateMFZOv2(fall, result, triggeredRules);
            return;
        }

        CalculateMFZOLegacy(fall, result, triggeredRules);
    }

    /// <summary>
    /// Reads the second underscore token as a number. A_2024_x gives 2024, while A or A_xx gives 0;
    /// 0 sends MFZO down the legacy path and, through SetConfig, sets year to 0.
    /// </summary>
    private static int ExtractDefYear(string defVersion)
    {
        String[] defParts = defVersion.Split('_');
        if (defParts.Length < 2) return 0;
        int year;
        return int.TryParse(defParts[1], out year) ? year : 0;
    }

    /// <summary>
    /// Legacy MFZO calculation (pre-9999 releases): primary + secondary operator logic,
    /// operator points from the approval state of both operators.
    /// </summary>
    private void CalculateMFZOLegacy(Falldaten fall, Result result, Dictionary<string, GRule> triggeredRules)
    {
        // An LG is added to mfzo only when its SPLG has a positive mfz_operateur, but points are
        // computed for every LG in the list either way.
        List<String> mfzolgs = new(GetLGs(triggeredRules, result.splg_raw));
        foreach (String lg in mfzolgs)
        {
            SPLG? splg = def?.GetSPLG(lg);
            if (splg != null && splg.mfz_operateur > 0)
            {
                result.mfzo.Add(lg);
            }

            // Calculation of operators
            double faktor = 1.0;
            // op1 and op2 are the first two distinct non-empty GLNs met while walking the codes of
            // this LG's triggered rules; any further operators are ignored. Because
            // NormalizeOperators sorted each treatment's operators, a code's funktion 1 operators
            // come before its funktion 2 ones.
            OpStateOperateur? op1 = null;
            OpStateOperateur? op2 = null;
            foreach (GRule rule in triggeredRules.Values)
            {
                if (rule?.rule?.splg?.name != lg) continue;
                // A rule raises the factor to 2.0 only when every one of its groups consolidates
                // to laterality 0, for example a group whose codes carry 1 and 2. A group with
                // only side 1, or with no laterality, keeps the rule at 1.0, and a rule with no
                // groups counts as 2.0.
                bool unilateral = true;
                foreach (GGroup group in rule.groups.Values)
                {
                    String lat = "";
                    foreach (GCode code in group.codes.Values)
                    {
                        lat = ConsolidateLaterality(code.laterality, lat);
                    }
                    if (lat != "0")
                    {
                        unilateral = false;
                        break;
                    }
                }
                // Max keeps the factor at 2.0 once any rule of this LG has qualified.
                faktor = Math.Max(unilateral ? 2.0 : 1.0, faktor);
                foreach (GGroup group in rule.groups.Values)
                {
                    foreach (GCode code in group.codes.Values)
                    {
                        foreach (Operateur op in code.operateure)
                        {
                            if (op.gln != null && op.gln != "")
                            {
                                if (op1 == null)
                                {
                                    op1 = new OpStateOperateur(op.gln, op.funktion, op.zulassung);
                                }
                                else if (op.gln != op1.gln && op2 == null)
                                {
                                    op2 = new OpStateOperateur(op.gln, op.funktion, op.zulassung);
                                }
                            }
                        }
                    }
                }
            }
            // Both operators share the single factor of the LG.
            if (op1 != null) op1.SetSeitigkeitsFaktor(faktor);
            if (op2 != null) op2.SetSeitigkeitsFaktor(faktor);

            OpState opstate = new(op1, op2);
            if (!opstate.IsEmpty())
            {
                // If the first operator found is funktion 2 and the second is funktion 1, they are
                // swapped so the primary slot holds the funktion 1 operator.
                if (opstate.Has1() && opstate.Has2() && opstate.Hasfkt1("2") && opstate.Hasfkt2("1"))
                {
                    opstate.SwitchOperateure();
                }
                // z1 and z2 are true only for zulassung 1; r1 and r2 default to 1 and 2.
                if (opstate.Has1()) opstate.r1 = opstate.primaryOp?.GetFunktion() ?? "1";
                if (opstate.Has1()) opstate.z1 = opstate.primaryOp?.GetZulassung() == "1";
                if (opstate.Has2()) opstate.r2 = opstate.secondaryOp?.GetFunktion() ?? "2";
                if (opstate.Has2()) opstate.z2 = opstate.secondaryOp?.GetZulassung() == "1";
                if (opstate.Has1() || opstate.Has2()) // count operators
                {
                    // A lone operator scores 1.0 if approved and 0 otherwise. With two operators,
                    // each gets 0.5 when both are approved, each gets 1.0 when only the second is,
                    // the pair gets 1.0 and 0 when only the first is, and each gets 0 when neither
                    // is.
                    if (opstate.Has1() && !opstate.Has2())
                    {
                        double punkte1 = GetPunkte1(opstate.z1, false);
                        opstate.primaryOp?.SetPunkte(punkte1);
                    }
                    else
                    {
                        double punkte1 = GetPunkte1(opstate.z1, opstate.z2);
                        double punkte2 = GetPunkte2(opstate.z1, opstate.z2);
                        opstate.primaryOp?.SetPunkte(punkte1);
                        opstate.secondaryOp?.SetPunkte(punkte2);
                    }
                    // Points are multiplied by the factor before they are added, so two approved
                    // operators on a factor 2.0 LG get 0.5 × 2 = 1.0 each.
                    if (opstate.Has1()) result.AddPoints(opstate.Gln1(), lg, (opstate.primaryOp?.GetPunkte() ?? 0) * (opstate.primaryOp?.GetFaktor() ?? 1));
                    if (opstate.Has2()) result.AddPoints(opstate.Gln2(), lg, (opstate.secondaryOp?.GetPunkte() ?? 0) * (opstate.secondaryOp?.GetFaktor() ?? 1));
                }
            }
        }
    }

    /// <summary>
    /// Definitions whose year is at least this value use CalculateMFZOv2. Versions that
    /// ExtractDefYear reads as 0 always take the legacy path.
    /// </summary>
    private const int MFZO_V2_SWITCHOVER_YEAR = 9999;
    /// <summary>
    /// At most this many GLNs receive points for one date of one LG.
    /// </summary>
    private const int MFZO_V2_MAX_OPERATORS = 6;
    /// <summary>
    /// Points per GLN for a date on which an operator with zulassung 1 is present, before the
    /// laterality factor is applied.
    /// </summary>
    private const double MFZO_V2_PRIMARY_PUNKTE = 1.0;

    /// <summary>
    /// MFZO v2 calculation (definition year >= MFZO_V2_SWITCHOVER_YEAR).
    /// Per date: collect unique CHOP codes that triggered the rule,
    /// take operators from all matching treatments, dedupe by GLN (Zulassung "1" wins),
    /// cap at MFZO_V2_MAX_OPERATORS per date; the points are multiplied by the laterality factor.
    /// </summary>
    private void CalculateMFZOv2(Falldaten fall, Result result, Dictionary<string, GRule> triggeredRules)
    {
        // mfzo membership is decided as in the legacy method, whether or not points follow.
        List<String> mfzolgs = new(GetLGs(triggeredRules, result.splg_raw));
        foreach (String lg in mfzolgs)
        {
            SPLG? splg = def?.GetSPLG(lg);
            if (splg != null && splg.mfz_operateur > 0)
            {
                result.mfzo.Add(lg);
            }

            // Laterality factor
            double faktor = 1.0;
            // Same laterality factor as the legacy method: 2.0 when any triggered rule of this LG
            // has all of its groups consolidating to 0.
            foreach (GRule rule in triggeredRules.Values)
            {
                if (rule?.rule?.splg?.name != lg) continue;
                bool unilateral = true;
                foreach (GGroup group in rule.groups.Values)
                {
                    String lat = "";
                    foreach (GCode code in group.codes.Values)
                    {
                        lat = ConsolidateLaterality(code.laterality, lat);
                    }
                    if (lat != "0")
                    {
                        unilateral = false;
                        break;
                    }
                }
                faktor = Math.Max(unilateral ? 2.0 : 1.0, faktor);
            }

            // Collect the CHOP codes of the triggered rules of this LG
            HashSet<string> triggeredChopCodes = new();
            // Only CHOP names matter here. An LG triggered purely by ICD or AD codes gets no
            // operator points, although it may already be in mfzo.
            foreach (GRule rule in triggeredRules.Values)
            {
                if (rule?.rule?.splg?.name != lg) continue;
                foreach (GGroup group in rule.groups.Values)
                {
                    foreach (GCode code in group.codes.Values)
                    {
                        if (code?.code?.catalogType != CatalogType.CHOP) continue;
                        triggeredChopCodes.Add(code.code.name);
                    }
                }
            }
            if (triggeredChopCodes.Count == 0) continue;

            // Gather operators per date from treatments with a triggered CHOP code
            SortedDictionary<string, SortedDictionary<string, string>> opsPerDate = new();
            // Treatments are matched to the LG by code name only, so every treatment carrying a
            // triggered CHOP code counts, whichever group that code matched. The first eight
            // characters of beginn form the date key, so 20240315083000 becomes 20240315.
            // Treatments with a shorter beginn or no operator list are skipped.
            foreach (FalldatenBehandlung behandlung in fall.behandlungen)
            {
                if (behandlung.beginn == null || behandlung.beginn.Length < 8) continue;
                if (!triggeredChopCodes.Contains(behandlung.code)) continue;
                if (behandlung.operateure == null) continue;

                string dateKey = behandlung.beginn.Substring(0, 8);
                if (!opsPerDate.ContainsKey(dateKey)) opsPerDate[dateKey] = new SortedDictionary<string, string>();
                SortedDictionary<string, string> bucket = opsPerDate[dateKey];

                foreach (FalldatenOperateur op in behandlung.operateure)
                {
                    // GLNs are trimmed and blank ones dropped. Within a date each GLN appears
                    // once, and zulassung 1 sticks: rows 0 then 1, or 1 then 0, both end as 1.
                    string gln = (op.gln ?? "").Trim();
                    if (gln == "") continue;
                    // Dedupe by GLN; Zulassung=1 on any row wins
                    if (!bucket.ContainsKey(gln))
                    {
                        bucket[gln] = op.zulassung;
                    }
                    else if (op.zulassung == "1")
                    {
                        bucket[gln] = "1";
                    }
                }
            }

            // Dates and GLNs are visited in sorted order. If any GLN on a date has zulassung 1,
            // every GLN on that date gets 1.0 × factor; otherwise each gets 0.0. With GLNs A (0)
            // and B (1) and factor 2.0, both get 2.0. With seven GLNs, only the first six in
            // ordinal order are credited. Points from separate dates add up through SumPoints.
            foreach (KeyValuePair<string, SortedDictionary<string, string>> entry in opsPerDate)
            {
                SortedDictionary<string, string> bucket = entry.Value;
                bool hasPrimary = bucket.Values.Any(z => z == "1");
                double dayPunkte = hasPrimary ? (MFZO_V2_PRIMARY_PUNKTE * faktor) : 0.0;
                int assigned = 0;
                foreach (string gln in bucket.Keys)
                {
                    if (assigned >= MFZO_V2_MAX_OPERATORS) break;
                    result.SumPoints(gln, lg, dayPunkte);
                    assigned++;
                }
            }
        }
    }

    /// <summary>
    /// Writes a block for one pass: the label, then every collected rule prefixed ++ if triggered
    /// or -- if not. Under each rule come its groups, indented three spaces, and their codes,
    /// indented seven, each with the flags that drove the decision.
    /// </summary>
    private void VisualizeRules(String label, ICollection<GRule> rules, ICollection<GRule> triggeredRules)
    {
        log.Add("");
        log.Add(label + ":");
        log.Add("");
        HashSet<String> triggered = new();
        // Triggered rules are matched by the splg_rule name, the same key GetTriggeredRules uses.
        foreach (GRule rule in triggeredRules) triggered.Add(rule.rule?.splg?.name + "_" + rule.rule?.name);
        foreach (GRule rule in rules)
        {
            bool t = triggered.Contains(rule.rule?.splg?.name + "_" + rule.rule?.name);
            String s = rule.rule?.splg?.name + " " + rule.rule?.name + " groups-required=" + rule.rule?.minGroupsRequired + " hd=" + rule.rule?.hd;
            // The age range appears only when the SPLG sets a bound, with * for an unset side, so
            // min 16 and no max prints age=16-*.
            if (rule.rule?.splg?.min_alter != -1 || rule.rule?.splg?.max_alter != -1)
            {
                String min = "*", max = "*";
                if (rule.rule?.splg?.min_alter != -1) min = rule.rule?.splg?.min_alter.ToString();
                if (rule.rule?.splg?.max_alter != -1) max = rule.rule?.splg?.max_alter.ToString();
                s += " age=" + min + "-" + max;
            }
            // icd_only is shown if it is set on either the rule or its SPLG, matching the test in
            // GetTriggeredRules.
            if (rule.rule?.icd_only == true || rule.rule?.splg?.icd_only == true)
            {
                s += " icd_only";
            }
            if (rule.rule?.needs_chop == true)
            {
                s += " needs_chop";
            }
            if (rule.rule?.splg?.quer == true)
            {
                s += " quer";
            }
            log.Add((t ? "++" : "--") + " " + s);
            foreach (GGroup group in rule.groups.Values)
            {
                String s2 = group.group?.name + " codes-required=" + group.group?.minCodesRequired;
                if (group.group?.hdGroup == true) s2 += " hd-group";
                if (group.group?.needsBilateral == true) s2 += " needs-bilateral";
                if (group.group?.stop == true) s2 += " stop-group";
                if (group.group?.stopIfHD == true) s2 += " stop-if-hd-group";
                log.Add("   " + s2);
                foreach (GCode code in group.codes.Values)
                {
                    String s3 = code.code?.catalogType + " " + code.code?.name;
                    if (code.code?.nnb == true) s3 += " nnb";
                    // A code's age is printed only when min_alter is set; a code with just
                    // max_alter prints no age.
                    if (code.code?.min_alter != -1)
                    {
                        if (code.code?.max_alter != -1) s3 += " age(" + code.code?.min_alter + "-" + code.code?.max_alter + ")";
                        else s3 += " age(" + code.code?.min_alter + ")";
                    }
                    if (code.first) s3 += " is-first";
                    if (code.ambExt) s3 += " is-amb-ext";
                    if (code.laterality != null && code.laterality != "") s3 += " laterality=" + code.laterality;
                    // AD codes also show the case value that ProcessCode stored for them.
                    if (code.code?.catalogType == CatalogType.AD) s3 += " value=" + code.value;
                    foreach (Operateur operateur in code.operateure)
                    {
                        // Operators with an empty GLN are left out of the line.
                        if (operateur.gln != "") s3 += " op(" + operateur.gln + "," + operateur.funktion + ")";
                    }
                    log.Add("       " + s3);

                }
            }

        }
    }

    /// <summary>
    /// Visualize SPLG Selection in details log.
    /// </summary>
    private void VisualizeSPLGSelection(Result result, ICollection<GRule> triggeredRules)
    {
        // Lists the triggered SPLGs by ascending priority with their outcome. The map is keyed by
        // priority, so several rules of one SPLG appear once, and of two SPLGs with the same
        // priority only the last one seen is shown.
        log.Add("");
        log.Add("Selection");
        SortedDictionary<int, SPLG> map = new();
        foreach (GRule rule in triggeredRules)
        {
            SPLG? splg = rule.rule?.splg;
            map[splg?.priority ?? 9999] = splg;
        }
        // With nothing triggered the log says BP selected, even outside Akutsomatik, where the
        // result is NONE.
        if (map.Count == 0)
        {
            log.Add("BP selected");
            return;
        }
        foreach (SPLG? splg in map.Values)
        {
            // Each SPLG gets the first outcome that fits: selected when its display equals
            // result.splg; excluded when its excludes list the primary; quer, noting any entry of
            // result.quer that excludes it; or plain. Lines show a three-digit priority, the
            // display padded to ten characters, then the outcome.
            if (splg?.display == result.splg)
            {
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D3} {1,-10} {2}", splg.priority, splg.display, "selected"));
            }
            else if (splg != null && splg.excludes.Contains(result.splg))
            {
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D3} {1,-10} {2}", splg.priority, splg.display, (splg.quer ? "quer, " : "") + " excluded due to selected SPLG " + result.splg));
            }
            else if (splg != null && splg.quer)
            {
                string? excluder = null;
                foreach (string quer in result.quer)
                {
                    if (splg.excludes.Contains(quer)) // this quer SPLG is excluded
                    {
                        excluder = quer; // save the excluding quer SPLG
                        break;
                    }
                }
                if (excluder != null)
                {
                    log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D3} {1,-10} {2}", splg.priority, splg.display, "quer excluded due to quer " + excluder));
                }
                else
                {
                    log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D3} {1,-10} {2}", splg.priority, splg.display, "quer"));
                }
            }
            else
            {
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:D3} {1,-10}", splg?.priority, splg?.display));
            }
        }
    }

    /// <summary>
    /// Share of the primary operator: 1.0 when exactly one of the two is approved, 0.5 when both
    /// are, and 0 when neither is. The lone-operator case calls it with z2 false.
    /// </summary>
    private double GetPunkte1(bool z1, bool z2)
    {
        if (!z1 && !z2) return 0.0;
        if (z1 && !z2) return 1.0;
        if (!z1 && z2) return 1.0;
        if (z1 && z2) return 0.5;
        return 0.0;
    }

    /// <summary>
    /// Share of the secondary operator: 1.0 only when the second alone is approved, 0.5 when both
    /// are, and 0 otherwise.
    /// </summary>
    private double GetPunkte2(bool z1, bool z2)
    {
        if (!z1 && !z2) return 0.0;
        if (z1 && !z2) return 0.0;
        if (!z1 && z2) return 1.0;
        if (z1 && z2) return 0.5;
        return 0.0;
    }

    /// <summary>
    /// Keeps the first eight characters as yyyyMMdd. An unparsable date yields DateTime's default
    /// of 1 January of year 1 instead of throwing.
    /// </summary>
    private DateTime ParseDate(String date)
    {
        if (date.Length > 8)
        {
            date = date.Substring(0, 8);
        }
        try
        {
            return DateTime.ParseExact(date, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return new DateTime();
        }
    }

    /// <summary>
    /// With no austritt the list is asked without a date; otherwise it is asked for the austritt
    /// date. Lookups use the case's burnr, plz and standort with the shared kanton field. If the
    /// SPLG itself is not listed, any name starting with BP, or NLG, still counts as covered when
    /// BP is listed, so BPE with only BP on the list returns true.
    /// </summary>
    private bool HasLA(Falldaten fall, String splg)
    {
        if (fall.austritt == "")
        {
            if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg)) return true;
        }
        else
        {
            DateTime austritt = ParseDate(fall.austritt);
            if (las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, splg, DateOnly.FromDateTime(austritt))) return true;
        }
        return (splg.StartsWith("BP") || splg == "NLG") && las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BP");
    }

    /// <summary>
    /// SPLGs valid all year pass at once. Otherwise def's year is prefixed to the MMdd bounds and
    /// compared as strings with the first eight characters of austritt, or with the year plus 1231
    /// when austritt is empty. With year 2024, validFrom 0701 and austritt 20240615, lo is
    /// 20240701, so the SPLG is not valid.
    /// </summary>
    private bool IsSPLGValid(SPLG? splg, Falldaten fall)
    {
        if (splg?.validFrom == "0101" && splg?.validTo == "1231") return true;
        String date = fall.austritt;
        if (date == "") date = def?.GetYear() + "1231";
        String lo = def?.GetYear() + splg?.validFrom;
        String hi = def?.GetYear() + splg?.validTo;
        String dt = (date.Length > 8) ? date.Substring(0, 8) : date;
        return lo.CompareTo(dt) <= 0 && dt.CompareTo(hi) <= 0;
    }

    /// <summary>
    /// Collects, sorted and without duplicates, every SPLG name the code can reach through a
    /// non-stop group. NLG and SPLGs not valid at austritt are left out, and an unknown code gives
    /// an empty set.
    /// </summary>
    private SortedSet<String> GetSPLGsForCode(CatalogType catalog, String codename, Falldaten fall)
    {
        SortedSet<String> splgs = new();
        String key = catalog + "_" + codename;
        if (codes.ContainsKey(key))
        {
            foreach (Code code in codes[key])
            {
                if (code.group?.stop == true) continue;
                if (code.group?.rule?.splg?.name == "NLG") continue;
                if (!IsSPLGValid(code.group?.rule?.splg, fall)) continue;
                splgs.Add(code.group?.rule?.splg?.name ?? "");
            }
        }
        return splgs;
    }

    /// <summary>
    /// Same lookup, limited to quer SPLGs.
    /// </summary>
    private SortedSet<String> GetSPLGsForCodeOnlyQuer(CatalogType catalog, String codename, Falldaten fall)
    {
        SortedSet<String> splgs = new();
        String key = catalog + "_" + codename;
        if (codes.ContainsKey(key))
        {
            foreach (Code code in codes[key])
            {
                if (code.group?.stop == true) continue;
                if (code.group?.rule?.splg?.quer != true) continue;
                if (code.group?.rule?.splg?.name == "NLG") continue;
                if (!IsSPLGValid(code.group?.rule?.splg, fall)) continue;
                splgs.Add(code.group?.rule?.splg?.name ?? "");
            }
        }
        return splgs;
    }

    /// <summary>
    /// Same lookup, leaving out quer SPLGs.
    /// </summary>
    private SortedSet<String> GetSPLGsForCodeWithoutQuer(CatalogType catalog, String codename, Falldaten fall)
    {
        SortedSet<String> splgs = new();
        String key = catalog + "_" + codename;
        if (codes.ContainsKey(key))
        {
            foreach (Code code in codes[key])
            {
                if (code.group?.stop == true) continue;
                if (code.group?.rule?.splg?.quer == true) continue;
                if (code.group?.rule?.splg?.name == "NLG") continue;
                if (!IsSPLGValid(code.group?.rule?.splg, fall)) continue;
                splgs.Add(code.group?.rule?.splg?.name ?? "");
            }
        }
        return splgs;
    }

    /// <summary>
    /// Right-pads to the given length so date strings parse as yyyyMMddHHmmss: 20240315 becomes
    /// 20240315000000. Longer strings are returned unchanged.
    /// </summary>
    private String Fill(String s, char fill, int length)
    {
        while (s.Length < length) s += fill;
        return s;
    }

    /// <summary>
    /// Joins with single spaces for log messages; an empty set gives an empty string.
    /// </summary>
    private string AsString(IEnumerable<String> enumerable)
    {
        StringBuilder sb = new();
        foreach (string element in enumerable)
        {
            sb.Append(element);
            sb.Append(" ");
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Checks the other hospitals named in the case's movements. For each hospital stay, codes
    /// linked to triggered SPLGs have to be covered by that hospital's own LA. The first stay with
    /// uncovered codes records state 43 and ends the check. If none is found but some examined code
    /// mapped to an SPLG, state 13 or 12 is recorded, depending on hasPrimaryLA.
    /// </summary>
    private void CheckEpisodes(Falldaten fall, Result result, List<String> triggeredlgs, bool hasPrimaryLA, Dictionary<int, SortedSet<String>> lcstates)
    {
        // A single movement at the case's own hospital needs no check.
        if (fall.bewegungen.Count == 1 && fall.bewegungen[0].burnr == fall.burnr) return;
        // Set once any examined code, in any stay, maps to at least one SPLG. Without it, neither
        // 12 nor 13 is recorded.
        bool codesExamined = false;
        foreach (FalldatenPatientenbewegung bewegung in fall.bewegungen)
        {
            if (bewegung.art != "1") continue; // check only Spitalaufenthalt
            if (bewegung.burnr == null || bewegung.burnr.Equals("")) continue; // no hospital given
            // Copies the case's plz, standort, austritt and wohnkanton and adds the stay's burnr,
            // so HasLA asks that other hospital's list. HasLA still uses the shared kanton field,
            // not this wohnkanton.
            Falldaten einweiser = new();
            einweiser.burnr = bewegung.burnr;
            einweiser.plz = fall.plz;
            einweiser.standort = fall.standort;
            einweiser.austritt = fall.austritt;
            einweiser.wohnkanton = fall.wohnkanton;
            SortedSet<String> segments = new();
            try
            {
                // Stay bounds are padded to full timestamps, so a stay ending 20240312 ends at
                // midnight and a treatment at 202403121030 falls outside it. A bound that fails to
                // parse throws into the catch below and skips the whole stay.
                DateTime beginn = DateTime.ParseExact(Fill(bewegung.beginn, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                DateTime ende = DateTime.ParseExact(Fill(bewegung.ende, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                SortedSet<String> badcodes = new();
                foreach (FalldatenBehandlung behandlung in fall.behandlungen)
                {
                    // Amb-ext treatments and treatments whose beginn cannot be parsed are ignored.
                    if (behandlung.ambExt == "3") continue; // ambulant extern not considered
                    DateTime? behandlungBeginn = null;
                    try
                    {
                        behandlungBeginn = DateTime.ParseExact(Fill(behandlung.beginn, '0', 14), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (Exception) { continue; }

                    if (behandlungBeginn < beginn || behandlungBeginn > ende) continue; // out of range
                    // A treatment inside the stay is uncovered when one of its non-quer SPLGs is
                    // among the triggered LGs but the other hospital has LA for none of them.
                    // Treatments do not have to reach the primary SPLG, unlike the diagnoses and
                    // AD codes below.
                    SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.CHOP, behandlung.code, fall);
                    // Codes without any non-quer SPLG neither set codesExamined nor get checked.
                    if (splglgs.Count == 0) continue;
                    if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                    codesExamined = true;

                    bool applicable = false;
                    foreach (String splg in splglgs)
                        if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                    if (!applicable) continue;

                    bool ok = false;
                    foreach (String splg in splglgs)
                        if (HasLA(einweiser, splg)) { ok = true; break; }
                    if (ok) continue;
                    badcodes.Add(behandlung.code);
                    segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);

                }
                // Diagnoses are not tied to the stay period, so every stay evaluates all of them
                // again.
                foreach (FalldatenDiagnose diagnose in fall.diagnosen)
                {
                    SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.ICD, diagnose.code, fall);
                    if (splglgs.Count == 0) continue;
                    if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                    codesExamined = true;
                    // Diagnoses that do not reach the raw primary SPLG still set codesExamined above but
                    // are not checked against the other hospital.
                    if (!splglgs.Contains(result.splg_raw)) continue;

                    bool applicable = false;
                    foreach (String splg in splglgs)
                        if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                    if (!applicable) continue;

                    bool ok = false;
                    foreach (String splg in splglgs)
                        if (HasLA(einweiser, splg)) { ok = true; break; }
                    if (ok) continue;
                    badcodes.Add(diagnose.code);
                    segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                }
                // Each AD block takes every definition instance of a name with this prefix that
                // belongs to the primary SPLG. It tests the case value against the half-open range
                // min_value ≤ value < max_value, so a range 0 to 28 matches 27 but not 28. A match
                // is then checked the same way as a diagnosis.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseSSW(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // Same check for GGW codes, against the case's GGW value.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseGGW(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // Same check for DMB codes.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseDMB(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // Same check for Alter codes, against the age in years.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseAgeY(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // Same check for Tage codes, against the age in days.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseAgeD(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // Same check for Freiwilligkeit codes.
                foreach (String adcode in adcodes.Keys)
                {
                    if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
                    {
                        foreach (Code code in codes["AD_" + adcode])
                        {
                            if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                            int wert = ParseFreiwilligkeit(fall, result);
                            if (code.min_value <= wert && wert < code.max_value)
                            {
                                SortedSet<String> splglgs = GetSPLGsForCodeWithoutQuer(CatalogType.AD, adcode, fall);
                                if (splglgs.Count == 0) continue;
                                if (splglgs.Count == 1 && splglgs.Contains("NLG")) continue;
                                codesExamined = true;
                                if (!splglgs.Contains(result.splg_raw)) continue;

                                bool applicable = false;
                                foreach (String splg in splglgs)
                                    if (triggeredlgs.Contains(splg)) { applicable = true; break; }
                                if (!applicable) continue;

                                bool ok = false;
                                foreach (String splg in splglgs)
                                    if (HasLA(einweiser, splg)) { ok = true; break; }
                                if (ok) continue;
                                badcodes.Add(adcode);
                                segments.Add(bewegung.beginn + "-" + bewegung.ende + " @ " + bewegung.burnr);
                            }
                        }
                    }
                }
                // The first stay with uncovered codes decides: 43 is stored with that stay's codes
                // and the method returns. Later stays are not checked, and 12 or 13 is not added.
                if (badcodes.Count > 0)
                {
                    lcstates[43] = badcodes;
                    log.Add("43 Missing LA for episodes " + AsString(segments) + " due to codes " + AsString(lcstates[43]));
                    return;
                }
            }
            catch (Exception) { }
        }
        // 12 and 13 record that the episodes were checked and found covered; CalculateLC uses them
        // to pass over 30 or 40.
        if (codesExamined)
        {
            if (hasPrimaryLA)
            {
                lcstates[13] = new SortedSet<String>();
                log.Add("13 All episodes are OK");
            }
            else
            {
                lcstates[12] = new SortedSet<String>();
                log.Add("12 All episodes are OK");
            }
        }
    }

    /// <summary>
    /// Records state 30 with the primary-linked codes that no SPLG on the case's own list covers.
    /// </summary>
    private void Check30(Falldaten fall, Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> codes = GetCodesForSPLG(fall, result);
        if (codes.Count > 0)
        {
            lcstates[30] = codes;
            log.Add("30 No LA for " + result.splg + " due to codes " + AsString(lcstates[30]));
        }
    }

    /// <summary>
    /// State 10 is recorded only when every code linked to the primary has another SPLG with LA.
    /// Codes are tested in turn, and the first one without such an alternative ends the method with
    /// nothing stored, although log lines already written for earlier codes stay. Amb-ext
    /// treatments are not excluded here.
    /// </summary>
    private void Check10AlternateSPLG(Falldaten fall, Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> badcodes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            // Treatments and diagnoses are checked only if they can reach the raw primary SPLG;
            // all others are passed over.
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall);
            if (!splgs.Contains(result.splg_raw)) continue;
            bool any = false;
            foreach (String splg in splgs)
            {
                if (splg != result.splg_raw && HasLA(fall, splg))
                {
                    any = true;
                    log.Add("10 Code " + behandlung.code + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                    break;
                }
            }
            if (!any) return;
            badcodes.Add(behandlung.code);
        }
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code, fall);
            if (!splgs.Contains(result.splg_raw)) continue;
            bool any = false;
            foreach (String splg in splgs)
            {
                if (splg != result.splg_raw && HasLA(fall, splg))
                {
                    any = true;
                    log.Add("10 Code " + diagnose.code + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                    break;
                }
            }
            if (!any) return;
            badcodes.Add(diagnose.code);
        }
        // AD codes follow the same rule, restricted to instances of the primary SPLG whose range
        // holds the case value.
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseSSW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseGGW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseDMB(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseAgeY(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseAgeD(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (splg != result.splg_raw && HasLA(fall, splg))
                            {
                                any = true;
                                log.Add("10 Code " + adcode + " triggers SPLG " + result.splg + " without LA, but alternative SPLG " + splg + " found");
                                break;
                            }
                        }
                        if (!any) return;
                        badcodes.Add(code.name);
                    }
                }
            }
        }
        // Reached only if no code lacked an alternative.
        if (badcodes.Count > 0)
        {
            lcstates[10] = badcodes;
        }
    }

    /// <summary>
    /// State 11 is recorded only when every treatment linked to the primary is amb-ext. Diagnoses
    /// and AD codes are not considered.
    /// </summary>
    private void Check11AmbExt(Falldaten fall, Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> codes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall);
            if (!splgs.Contains(result.splg_raw)) continue;
            // Returning here stores nothing, even if earlier treatments were amb-ext.
            if (behandlung.ambExt != "3") return;
            codes.Add(behandlung.code);
        }
        if (codes.Count > 0)
        {
            lcstates[11] = codes;
            log.Add("11 The codes " + AsString(codes) + " trigger SPLG " + result.splg + " without LA, but they are amb-ext and thus OK");
        }
    }

    /// <summary>
    /// Gathers codes that reach the raw primary SPLG while none of their SPLGs has LA at this
    /// hospital. Diagnoses and matching AD codes are included.
    /// </summary>
    private SortedSet<String> GetCodesForSPLG(Falldaten fall, Result result)
    {
        SortedSet<String> set = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall);
            if (!splgs.Contains(result.splg_raw)) continue;
            bool any = false;
            foreach (String splg in splgs)
            {
                if (HasLA(fall, splg))
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                // Uncovered amb-ext treatments are left out of the set.
                if (behandlung.ambExt != "3") set.Add(behandlung.code);
            }
        }
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.ICD, diagnose.code, fall);
            if (!splgs.Contains(result.splg_raw)) continue;
            bool any = false;
            foreach (String splg in splgs)
            {
                if (HasLA(fall, splg))
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                set.Add(diagnose.code);
            }
        }
        // An AD instance has to belong to the primary SPLG and hold the case value in its range
        // before the LA test is made.
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseSSW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseGGW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseDMB(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseAgeY(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseAgeD(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != result.splg_raw) continue;
                    int wert = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (!splgs.Contains(result.splg_raw)) continue;
                        bool any = false;
                        foreach (String splg in splgs)
                        {
                            if (HasLA(fall, splg))
                            {
                                any = true;
                                break;
                            }
                        }
                        if (!any)
                        {
                            set.Add(code.name);
                        }
                    }
                }
            }
        }
        return set;
    }

    /// <summary>
    /// Records as 40 the treatments, other than amb-ext ones, that do not reach the primary but do
    /// reach another triggered LG, and for which no SPLG has LA. altSplg ends as the last SPLG
    /// tried in sorted order, and that is the name the log shows.
    /// </summary>
    private void Check40AlternateTriggerNoLA(Falldaten fall, Result result, List<String> triggeredlgs, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> codes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            if (behandlung.ambExt == "3") continue; // amb-ext not to be considered
            SortedSet<String> splgs = GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall);
            if (splgs.Contains(result.splg_raw)) continue;
            bool any = false;
            foreach (String splg in splgs)
                if (triggeredlgs.Contains(splg)) { any = true; break; }
            if (!any) continue;
            if (splgs.Count == 1 && splgs.Contains("NLG")) continue;
            bool alt = false;
            String altSplg = "";
            foreach (String splg in splgs)
            {
                altSplg = splg;
                if (HasLA(fall, splg))
                {
                    alt = true;
                    altSplg = "";
                    break;
                };
            }
            if (alt) continue;
            codes.Add(behandlung.code);
            log.Add("40 The code " + behandlung.code + " triggers the SPLG " + result.splg + " with LA, but also the SPLG " + altSplg + " without LA");
        }
        if (codes.Count > 0)
        {
            lcstates[40] = codes;
        }
    }

    /// <summary>
    /// Runs when the list has BPE but not BPM. Any code that can reach BPM is recorded as 41,
    /// whatever its LA. Amb-ext treatments are skipped; diagnoses and AD codes in range are
    /// included.
    /// </summary>
    private void Check41ElectiveBPM(Falldaten fall, Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> badcodes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            if (behandlung.ambExt == "3") continue; // amb-ext not to be considered
            if (GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall).Contains("BPM"))
            {
                badcodes.Add(behandlung.code);
            }
        }
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            if (GetSPLGsForCode(CatalogType.ICD, diagnose.code, fall).Contains("BPM"))
            {
                badcodes.Add(diagnose.code);
            }
        }
        // Unlike the other checks, AD instances here are not restricted to the primary SPLG. Any
        // instance whose range holds the value adds the name, and the set absorbs repeats.
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseSSW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseGGW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseDMB(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseAgeY(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseAgeD(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCode(CatalogType.AD, adcode, fall);
                        if (splgs.Contains("BPM"))
                        {
                            badcodes.Add(adcode);
                        }
                    }
                }
            }
        }
        if (badcodes.Count > 0)
        {
            lcstates[41] = badcodes;
        }
    }

    /// <summary>
    /// Records as 42 every code that reaches an SPLG whose name starts with BPE and that HasLA does
    /// not cover. HasLA treats any BP name as covered when BP is listed, so this fires only when
    /// neither that SPLG nor BP is on the list.
    /// </summary>
    private void Check42ElectiveBPE(Falldaten fall, Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        SortedSet<String> badcodes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            if (behandlung.ambExt == "3") continue;
            foreach (String splg in GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall))
            {
                if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                {
                    badcodes.Add(behandlung.code);
                }
            }
        }
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            foreach (String splg in GetSPLGsForCode(CatalogType.ICD, diagnose.code, fall))
            {
                if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                {
                    badcodes.Add(diagnose.code);
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseSSW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseGGW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseDMB(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseAgeY(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseAgeD(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    int wert = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        foreach (String splg in GetSPLGsForCode(CatalogType.AD, adcode, fall))
                        {
                            if (splg.StartsWith("BPE") && !HasLA(fall, splg))
                            {
                                badcodes.Add(adcode);
                            }
                        }
                    }
                }
            }
        }
        if (badcodes.Count > 0)
        {
            lcstates[42] = badcodes;
        }
    }

    /// <summary>
    /// Collects the codes behind one quer SPLG: treatments, including amb-ext ones, and diagnoses
    /// that can reach it, plus AD instances of that quer SPLG whose range holds the case value.
    /// </summary>
    private SortedSet<String> GetCodesForQUER(Falldaten fall, Result result, String quer)
    {
        SortedSet<String> quercodes = new();
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            if (GetSPLGsForCode(CatalogType.CHOP, behandlung.code, fall).Contains(quer))
            {
                quercodes.Add(behandlung.code);
            }
        }
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            if (GetSPLGsForCode(CatalogType.ICD, diagnose.code, fall).Contains(quer))
            {
                quercodes.Add(diagnose.code);
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("SSW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseSSW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("GGW") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseGGW(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("DMB") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseDMB(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Alter") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseAgeY(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Tage") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseAgeD(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        foreach (String adcode in adcodes.Keys)
        {
            if (adcode.StartsWith("Freiwilligkeit") && codes.ContainsKey("AD_" + adcode))
            {
                foreach (Code code in codes["AD_" + adcode])
                {
                    if (code.group?.rule?.splg?.name != quer) continue;
                    int wert = ParseFreiwilligkeit(fall, result);
                    if (code.min_value <= wert && wert < code.max_value)
                    {
                        SortedSet<String> splgs = GetSPLGsForCodeOnlyQuer(CatalogType.AD, adcode, fall);
                        if (splgs.Count != 0 && splgs.Contains(quer))
                        {
                            quercodes.Add(code.name);
                        }
                    }
                }
            }
        }
        return quercodes;
    }

    /// <summary>
    /// Decides the lactrl state. It gathers candidate states with their codes in lcstates, then
    /// picks one in a fixed order that depends on whether the primary has LA.
    /// </summary>
    private void CalculateLC(Falldaten fall, int agey, int aged, Result result)
    {
        log.Add("");
        log.Add("LACTRL:");
        log.Add("");
        // The list status is looked up in steps: with the full location; with burnr and plz alone;
        // with a one-character standort given a leading zero, so 3 becomes 03; and finally with
        // burnr and an empty plz. The first status other than NO_LIST_EXISTS is stored in slst.
        ListState slstate = las.GetStatus(fall.burnr, fall.plz, fall.standort, kanton);
        if (slstate == ListState.NO_LIST_EXISTS) slstate = las.GetStatus(fall.burnr, fall.plz, kanton);
        if (slstate == ListState.NO_LIST_EXISTS && fall.standort != null && fall.standort.Length == 1) slstate = las.GetStatus(fall.burnr, fall.plz, "0" + fall.standort, kanton);
        if (slstate == ListState.NO_LIST_EXISTS) slstate = las.GetStatus(fall.burnr, "", kanton);
        result.slst = (int)slstate;
        Dictionary<int, SortedSet<String>> lcstates = new();
        // Without any matching list the state is 99 and no further checks run.
        if (slstate == ListState.NO_LIST_EXISTS)
        {
            result.lactrl = 99;
            lcstates[99] = new SortedSet<String>();
            log.Add("no matching list found");
            VisualizeLC(result, lcstates);
            return;
        }

        // The first four characters of austritt have to equal the definition year, and an empty or
        // null austritt passes. With year 2024, austritt 20250102 gives 99.
        String defYear = year.ToString();
        String austritt = fall.austritt ?? "";
        String caseYear = austritt.Length >= 4 ? austritt.Substring(0, 4) : defYear;
        if (caseYear != defYear)
        {
            result.lactrl = 99;
            lcstates[99] = new SortedSet<String>();
            log.Add("case year " + caseYear + " differs from definition year " + defYear);
            VisualizeLC(result, lcstates);
            return;
        }
        // From here the state starts at 0, with no codes.
        result.lactrl = 0;
        result.lactrlcodes.Clear();
        // Compares the display value, which CalculateLGs set from the SPLG's display or from a
        // fallback.
        if (result.splg == "NLG")
        {
            lcstates[0] = new SortedSet<String>();
            log.Add("Set to 0 due to NLG SPLG");
            VisualizeLC(result, lcstates);
            return; // SPLG is NLG, no need for LA
        }
        // All codes take part here, with no filter.
        Dictionary<string, GRule> rules = CollectCodesGroupsRules(fall, result, new CodeFilterAll());
        Dictionary<string, GRule> triggeredRules = GetTriggeredRules(rules, agey, aged);
        GetLGs(triggeredRules, result.splg_raw);
        // The triggered non-quer LGs, minus those excluding the raw primary, are what the episode
        // check and the 40 check treat as relevant.
        List<String> triggeredlgs = new(GetLGsWithoutQuer(triggeredRules, result.splg_raw));
        // The branch decides which checks run. Without LA for the primary: 30, 10, 11 and the
        // episode check. With LA: 40 and the episode check.
        if (!HasLA(fall, result.splg))
        {
            Check30(fall, result, lcstates);
            Check10AlternateSPLG(fall, result, lcstates);
            Check11AmbExt(fall, result, lcstates);
            CheckEpisodes(fall, result, triggeredlgs, false, lcstates);
        }
        else
        {
            Check40AlternateTriggerNoLA(fall, result, triggeredlgs, lcstates);
            CheckEpisodes(fall, result, triggeredlgs, true, lcstates);
        }
        // The 41 and 42 checks run only when the list has BPE but not BPM.
        if (IsBPE(fall))
        {
            Check41ElectiveBPM(fall, result, lcstates);
            Check42ElectiveBPE(fall, result, lcstates);
        }
        // The first quer SPLG without LA that has codes stores them as 31 and stops the loop.
        foreach (String quer in result.quer)
        {
            if (!HasLA(fall, quer))
            {
                SortedSet<String> codes = GetCodesForQUER(fall, result, quer);
                if (codes.Count > 0)
                {
                    if (!lcstates.ContainsKey(31))
                    {
                        lcstates[31] = codes;
                    }
                    else
                    {
                        SortedSet<String> more = new();
                        more.UnionWith(lcstates[31]);
                        more.UnionWith(codes);
                        lcstates[31] = more;
                    }
                    log.Add("31 due to " + quer + ", Codes: " + AsString(lcstates[31]));
                    break;
                }
            }
        }

        // check for newborn chops
        if (bereich == Bereich.Akutsomatik)
        {
            // Runs for Akutsomatik cases whose hospital lacks KINC and whose primary display does
            // not start with NEO. The outcome then depends on whether KINB is listed.
            if (!las.HasLA(fall.burnr, fall.plz, fall.standort ?? "", kanton, "KINC") && !result.splg.StartsWith("NEO"))
            {
                if (las.HasLA(fall.burnr, fall.plz, fall.standort ?? "", kanton, "KINB"))
                {
                    // With KINB listed, each treatment code instance outside NLG has an age limit:
                    // its min_alter, or 16 when that is unset. A younger patient records age plus
                    // that limit, so age 10 with an unset min_alter records age16 and the code.
                    SortedSet<String> alters = new();
                    SortedSet<String> codes = new();
                    foreach (FalldatenBehandlung behandlung in fall.behandlungen)
                    {
                        // Every definition instance of the code is tested, so one treatment can
                        // add several age limits.
                        if (!this.codes.ContainsKey("CHOP_" + behandlung.code)) continue;
                        foreach (Code code in this.codes["CHOP_" + behandlung.code])
                        {
                            if (code.group?.rule?.splg?.name == "NLG") continue;
                            int age = 16;
                            if (code.min_alter != -1) age = code.min_alter;
                            if (agey < age)
                            {
                                alters.Add("age" + age);
                                codes.Add(code.name);
                            }
                        }
                    }
                    // 50 is recorded only if some code's limit is above the age.
                    if (alters.Count > 0)
                    {
                        lcstates[50] = alters;
                        log.Add("50 due to " + AsString(lcstates[50]) + ", Codes: " + AsString(codes));
                    }
                }
                else if (agey < 16)
                {
                    // Without KINB, any patient under 16 years records state 50 with age16.
                    SortedSet<String> codes = new();
                    codes.Add("age16");
                    lcstates[50] = codes;
                    log.Add("50 due to age < 16 and no KINB/KINC");
                }
            }
        }
        if (!HasLA(fall, result.splg))
        {
            // Without LA, the first state present wins, in the order 31, 50, 10, 11, 30, and its
            // codes fill lactrlcodes. 30 is passed over when 12 or 13 shows the episodes were
            // covered, and a chosen 10 or 11 gives way to 41, then to 42. If only 30 and 12 are
            // present, the state stays 0.
            foreach (int state in new int[] { 31, 50, 10, 11, 30 })
            {
                if (state == 30 && (lcstates.ContainsKey(12) || lcstates.ContainsKey(13))) continue;
                if (lcstates.ContainsKey(state))
                {
                    if (state == 10 || state == 11)
                    {
                        // BPE?
                        if (lcstates.ContainsKey(41))
                        {
                            result.lactrl = 41;
                            foreach (String code in lcstates[41])
                            {
                                result.lactrlcodes.Add(code);
                            }
                            VisualizeLC(result, lcstates);
                            return;
                        }
                        if (lcstates.ContainsKey(42))
                        {
                            result.lactrl = 42;
                            foreach (String code in lcstates[42])
                            {
                                result.lactrlcodes.Add(code);
                            }
                            VisualizeLC(result, lcstates);
                            return;
                        }
                    }
                    result.lactrl = state;
                    foreach (String code in lcstates[state])
                    {
                        result.lactrlcodes.Add(code);
                    }
                    VisualizeLC(result, lcstates);
                    return;
                }
            }
        }
        else
        {
            // With LA the order is 41, 42, 40, 43, 31, 50. 40 is passed over when 12 or 13 is
            // present, and a chosen 43 is reported as lactrl 40 with its own codes.
            foreach (int state in new int[] { 41, 42, 40, 43, 31, 50 })
            {
                if (state == 40 && (lcstates.ContainsKey(12) || lcstates.ContainsKey(13))) continue;
                if (lcstates.ContainsKey(state))
                {
                    foreach (String code in lcstates[state])
                    {
                        result.lactrlcodes.Add(code);
                    }
                    if (state == 43) result.lactrl = 40; else result.lactrl = state;
                    VisualizeLC(result, lcstates);
                    return;
                }
            }
        }
        // When no state was chosen, 0 is recorded so the log shows it as selected.
        if (result.lactrl == 0) lcstates[0] = new SortedSet<String>();
        VisualizeLC(result, lcstates);
        return;
    }

    /// <summary>
    /// Prints each candidate state with its codes, in the dictionary's enumeration order, marking
    /// the one equal to lactrl. State 30 with codes C1 and C2 prints as 30: C1 C2  selected, with
    /// the number padded to two places.
    /// </summary>
    private void VisualizeLC(Result result, Dictionary<int, SortedSet<String>> lcstates)
    {
        log.Add("");
        log.Add("Selection");
        foreach (int state in lcstates.Keys)
        {
            SortedSet<String> codes = lcstates[state];
            if (state == result.lactrl)
            {
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,2}: {1}  selected", state, AsString(codes)));
            }
            else
            {
                log.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0,2}: {1}", state, AsString(codes)));
            }
        }
    }

    /// <summary>
    /// True when the list has BPE but not BPM for this case's hospital, location and kanton.
    /// </summary>
    private bool IsBPE(Falldaten fall)
    {
        return las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPE") && !las.HasLA(fall.burnr, fall.plz, fall.standort, kanton, "BPM");
    }

    /// <summary>
    /// Feeds every case code through ProcessCode into a map of partly matched rules keyed
    /// splg_rule. Only the first diagnosis and the first treatment carry first=true, which the hd
    /// and stopIfHD checks rely on.
    /// </summary>
    private Dictionary<string, GRule> CollectCodesGroupsRules(Falldaten fall, Result result, CodeFilter filter)
    {
        Dictionary<string, GRule> rules = new();
        bool first = true;
        // ProcessCode adds warning 31 again when the first diagnosis code is empty.
        if (fall.diagnosen.Count == 0) result.errorcode.Add(new ErrorCode("w", 31));
        foreach (FalldatenDiagnose diagnose in fall.diagnosen)
        {
            CodeData data = new();
            data.laterality = diagnose.seitigkeit;
            data.first = first;
            data.ambExt = false;
            ProcessCode(result, CatalogType.ICD, diagnose.code, data, rules, filter, fall);
            // Only the first diagnosis contributes its zusatz, and it is processed with first
            // cleared, so it cannot count as the first code.
            if (first && diagnose.zusatz != "")
            {
                data.first = false;
                ProcessCode(result, CatalogType.ICD, diagnose.zusatz, data, rules, filter, fall);
            }
            first = false;
        }
        first = true;
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            CodeData data = new();
            data.laterality = behandlung.seitigkeit;
            data.first = first;
            // Only ambExt 3 counts as amb-ext. The treatment's operators are attached to every
            // code instance it matches.
            data.ambExt = behandlung.ambExt != null && behandlung.ambExt == "3";
            if (behandlung.operateure != null) data.operateure.AddRange(behandlung.operateure);
            ProcessCode(result, CatalogType.CHOP, behandlung.code, data, rules, filter, fall);
            first = false;
        }
        // AD codes selected by the case's values share one CodeData with no laterality, no first
        // flag and no operators.
        CodeData ad = new();
        ad.laterality = "";
        ad.first = false;
        ad.ambExt = false;
        foreach (String code in MatchingADCodes(fall, result))
        {
            ProcessCode(result, CatalogType.AD, code, ad, rules, filter, fall);
        }
        return rules;
    }

    /// <summary>
    /// Chooses AD code names whose range contains the matching case value, using the instance
    /// stored in adcodes: with min 0 and max 16, age 15 matches and 16 does not. Missing values
    /// parse to -1, except the ages, which default to 50 years and 0 days. ProcessCode then uses
    /// every instance of a chosen name, whatever that instance's own range.
    /// </summary>
    private SortedSet<String> MatchingADCodes(Falldaten fall, Result result)
    {
        SortedSet<String> set = new();
        foreach (String key in adcodes.Keys)
        {
            if (key.StartsWith("Alter"))
            {
                int wert = ParseAgeY(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
            else if (key.StartsWith("Tage"))
            {
                int wert = ParseAgeD(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
            else if (key.StartsWith("SSW"))
            {
                int wert = ParseSSW(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
            else if (key.StartsWith("GGW"))
            {
                int wert = ParseGGW(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
            else if (key.StartsWith("DMB"))
            {
                int wert = ParseDMB(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
            else if (key.StartsWith("Freiwilligkeit"))
            {
                int wert = ParseFreiwilligkeit(fall, result);
                Code code = adcodes[key];
                if (code.min_value <= wert && wert < code.max_value) set.Add(key);
            }
        }
        return set;
    }

    /// <summary>
    /// Sort rank for funktion: 1 first, then 2, then anything else, including null or empty.
    /// </summary>
    private static int FunktionRank(string? f)
    {
        switch (f)
        {
            case "1":   return 0;
            case "2":   return 1;
            default:    return 2;
        }
    }

    /// <summary>
    /// Sort rank for zulassung: 1, then 0, then anything else.
    /// </summary>
    private static int ZulassungRank(string? z)
    {
        switch (z)
        {
            case "1":   return 0;
            case "0":   return 1;
            default:    return 2;
        }
    }

    /// <summary>
    /// Sort behandlungen[].operateure[] in-place by:
    ///   primary key:   funktion,  "1" before "2" before any other value
    ///   secondary key: zulassung, "1" before "0" before any other value
    ///   tertiary key:  gln,       ordinal
    /// </summary>
    private void NormalizeOperators(Falldaten fall)
    {
        // Sorts each treatment's operators in place. Written as (funktion, zulassung, gln),
        // [(2,1,B), (1,0,C), (1,1,D)] becomes (1,1,D), (1,0,C), (2,1,B). The legacy MFZO method
        // relies on this order when it takes the first two GLNs.
        foreach (FalldatenBehandlung behandlung in fall.behandlungen)
        {
            if (behandlung.operateure == null) continue;
            behandlung.operateure.Sort(delegate (FalldatenOperateur a, FalldatenOperateur b)
            {
                int cmpFunk = FunktionRank(a.funktion).CompareTo(FunktionRank(b.funktion));
                if (cmpFunk != 0) return cmpFunk;
                int cmpZul = ZulassungRank(a.zulassung).CompareTo(ZulassungRank(b.zulassung));
                if (cmpZul != 0) return cmpZul;
                return string.Compare(a.gln, b.gln, StringComparison.Ordinal);
            });
        }
    }

    /// <summary>
    /// A collected rule triggers only if it passes every check in turn, and the first failure drops
    /// it. Triggered rules keep their splg_rule key.
    /// </summary>
    private Dictionary<string, GRule> GetTriggeredRules(Dictionary<string, GRule> rules, int agey, int aged)
    {
        Dictionary<string, GRule> triggeredrules = new();
        foreach (GRule rule in rules.Values)
        {
            bool fail = false;
            SPLG? splg = rule.rule?.splg;
            if (splg != null)
            {
                // icd_only fails the rule when any collected code, across all rules, is not ICD,
                // not AD and not a CHOP belonging to NLG.
                if (splg.icd_only || rule.rule?.icd_only == true)
                {
                    bool onlyicd = true;
                    foreach (GRule r in rules.Values)
                    {
                        foreach (GGroup g in r.groups.Values)
                        {
                            foreach (GCode c in g.codes.Values)
                            {
                                if (c.code?.catalogType == CatalogType.ICD) continue;
                                if (c.code?.catalogType == CatalogType.AD) continue;
                                if (c.code?.catalogType == CatalogType.CHOP && c.code?.group?.rule?.splg?.name == "NLG") continue;
                                onlyicd = false;
                            }
                        }
                    }
                    if (!onlyicd) fail = true;
                }
                // needs_chop asks whether any collected rule holds a CHOP code. The break leaves
                // only the innermost loop, which does not change the result.
                if (rule.rule?.needs_chop == true)
                {
                    bool chopIsThere = false;
                    foreach (GRule r in rules.Values)
                    {
                        foreach (GGroup g in r.groups.Values)
                        {
                            foreach (GCode c in g.codes.Values)
                            {
                                if (c.code?.catalogType == CatalogType.CHOP)
                                {
                                    chopIsThere = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!chopIsThere) fail = true;
                }
                if (!fail)
                {
                    // Pre-check on the number of groups, leaving out stop groups and stopIfHD
                    // groups that hold a first code; minGroupsRequired defaults to 1.
                    if (GetGroupCount(rule) < (rule.rule?.minGroupsRequired ?? 1)) fail = true;
                    if (!fail)
                    {
                        // Age bounds come from the SPLG, with -1 meaning unset, replaced by 0 and
                        // 200. Both bounds 0 is a special case: agey has to be 0 and aged 0 to 28.
                        // Otherwise min ≤ agey < max, so min 16 accepts 16 but not 15, and max 16
                        // accepts 15 but not 16.
                        if (splg.min_alter != -1 || splg.max_alter != -1)
                        {
                            int min = (splg.min_alter == -1) ? 0 : splg.min_alter;
                            int max = (splg.max_alter == -1) ? 200 : splg.max_alter;
                            if (min == 0 && max == 0)
                            {
                                if (agey != 0 || aged < 0 || aged > 28) fail = true;
                            }
                            else
                            {
                                if (min > agey || agey >= max) fail = true;
                            }
                        }
                        if (!fail)
                        {
                            // An hd rule needs the first ICD code to sit in one of its hdGroup
                            // groups.
                            if (rule.rule?.hd == true)
                            {
                                bool hasHD = false;
                                foreach (GGroup group in rule.groups.Values)
                                {
                                    if (group.group?.hdGroup == true)
                                    {
                                        foreach (GCode code in group.codes.Values)
                                        {
                                            if (code.code?.catalogType == CatalogType.ICD && code.first)
                                            {
                                                hasHD = true;
                                                break;
                                            }
                                        }
                                        if (hasHD) break;
                                    }
                                }
                                if (!hasHD) fail = true;
                            }
                            if (!fail)
                            {
                                // Every group the rule defines as mustGroup has to have been
                                // collected for this rule, matched by group name and rule name.
                                if (rule.rule?.groups != null)
                                {
                                    foreach (Group group in rule.rule?.groups.Values)
                                    {
                                        if (group.mustGroup)
                                        {
                                            bool found = false;
                                            foreach (GGroup rulegroup in rule.groups.Values)
                                            {
                                                if (rulegroup.group?.name == group.name)
                                                {
                                                    if (rulegroup.group?.rule?.name == group.rule?.name)
                                                    {
                                                        found = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            if (!found)
                                            {
                                                fail = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if (!fail)
                                {
                                    // Final count: a group counts if it has at least
                                    // minCodesRequired codes and, when needsBilateral is set,
                                    // consolidates to laterality 0. A stop group that reaches its
                                    // minimum, or a stopIfHD group holding the first ICD, fails
                                    // the whole rule.
                                    int count = 0;
                                    foreach (GGroup group in rule.groups.Values)
                                    {
                                        bool groupFail = false;
                                        // If minCodesRequired is null, the comparison is false and
                                        // this test does not fail the group.
                                        if (group.codes.Count < group.group?.minCodesRequired) groupFail = true;
                                        if (!groupFail)
                                        {
                                            if (group.group?.mustGroup == true && group.codes.Count == 0) { fail = true; break; }
                                            if (group.group?.stop == true && group.codes.Count >= group.group.minCodesRequired) { fail = true; break; }
                                            if (group.group?.stopIfHD == true)
                                            {
                                                bool isFirst = false;
                                                foreach (GCode code in group.codes.Values)
                                                {
                                                    if (code.code?.catalogType == CatalogType.ICD && code.first)
                                                    {
                                                        isFirst = true;
                                                        break;
                                                    }
                                                }
                                                if (isFirst) { fail = true; break; }
                                            }
                                            if (group.group?.needsBilateral == true)
                                            {
                                                string lat = "";
                                                foreach (GCode code in group.codes.Values)
                                                {
                                                    lat = ConsolidateLaterality(code.laterality, lat);
                                                }
                                                if (lat != "0") groupFail = true;
                                            }
                                            if (!groupFail) count++;
                                        }
                                    }
                                    if (count < rule.rule?.minGroupsRequired) fail = true;
                                    if (!fail)
                                    {
                                        // The key is splg_rule, matching the keys used during
                                        // collection.
                                        triggeredrules[rule.rule?.splg?.name + "_" + rule.rule?.name] = rule;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return triggeredrules;
    }

    /// <summary>
    /// Counts groups for the pre-check, skipping stop groups and stopIfHD groups that contain any
    /// code marked first. Here the first treatment counts as first too, while the later stopIfHD
    /// test in GetTriggeredRules looks only at the first ICD code.
    /// </summary>
    private int GetGroupCount(GRule rule)
    {
        int count = 0;
        foreach (GGroup group in rule.groups.Values)
        {
            if (group.group?.stop == true) continue;
            if (group.group?.stopIfHD == true)
            {
                bool isFirst = false;
                foreach (GCode code in group.codes.Values)
                {
                    if (code.first)
                    {
                        isFirst = true;
                        break;
                    }
                }
                if (isFirst) continue;
            }
            count++;
        }
        return count;
    }

    /// <summary>
    /// Returns triggered SPLG names sorted by ascending priority. A stop_splg rule removes its
    /// whole SPLG, including that SPLG's other rules. With a primary given, SPLGs whose excludes
    /// list it are dropped. Priorities key the map, so of two SPLGs with the same priority only the
    /// last one seen survives. X (20), Y (5) and a stopped Z give Y, X.
    /// </summary>
    private List<String> GetLGs(Dictionary<string, GRule> triggeredRules, String? primary = null)
    {
        HashSet<string> stops = new();
        SortedDictionary<int, string> map = new();
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.stop_splg == true) stops.Add(rule.rule?.splg?.name ?? "");
        }
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.splg == null) continue;
            if (stops.Contains(rule.rule?.splg?.name ?? "")) continue;
            if (primary != null && rule.rule?.splg?.excludes?.Contains(primary) == true) continue;
            map[rule.rule?.splg.priority ?? 999] = rule.rule?.splg?.name ?? "";
        }
        return new List<string>(map.Values);
    }

    /// <summary>
    /// Same as GetLGs, keeping only quer SPLGs.
    /// </summary>
    private List<String> GetLGsOnlyQuer(Dictionary<string, GRule> triggeredRules, String? primary = null)
    {
        HashSet<string> stops = new();
        SortedDictionary<int, string> map = new();
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.stop_splg == true) stops.Add(rule.rule?.splg?.name ?? "");
        }
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.splg == null) continue;
            if (stops.Contains(rule.rule?.splg?.name ?? "")) continue;
            if (primary != null && rule.rule?.splg?.excludes?.Contains(primary) == true) continue;
            if (rule.rule?.splg.quer == true) map[rule.rule?.splg.priority ?? 999] = rule.rule?.splg?.name ?? "";
        }
        return new List<string>(map.Values);
    }

    /// <summary>
    /// Same as GetLGs, keeping only non-quer SPLGs; CalculateLC passes the raw primary.
    /// </summary>
    private List<String> GetLGsWithoutQuer(Dictionary<string, GRule> triggeredRules, String? primary = null)
    {
        HashSet<string> stops = new();
        SortedDictionary<int, string> map = new();
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.stop_splg == true) stops.Add(rule.rule?.splg?.name ?? "");
        }
        foreach (GRule rule in triggeredRules.Values)
        {
            if (rule.rule?.splg == null) continue;
            if (stops.Contains(rule.rule?.splg?.name ?? "")) continue;
            if (primary != null && rule.rule?.splg?.excludes?.Contains(primary) == true) continue;
            if (rule.rule?.splg.quer != true) map[rule.rule?.splg.priority ?? 999] = rule.rule?.splg?.name ?? "";
        }
        return new List<string>(map.Values);
    }

    /// <summary>
    /// Adds one case code to the rule map, once for every definition instance with its key that the
    /// filter keeps and whose SPLG is valid at austritt. Rule, group and code entries are created
    /// on first sight and merged on later ones.
    /// </summary>
    private void ProcessCode(Result result, CatalogType catalog, String codename, CodeData data, Dictionary<string, GRule> rules, CodeFilter filter, Falldaten fall)
    {
        if (codename == "")
        {
            // An empty code warns only for the first diagnosis; other empty codes are ignored
            // without a warning.
            if (data.first && catalog == CatalogType.ICD) result.errorcode.Add(new ErrorCode("w", 31));
            return;
        }

        string key = catalog + "_" + codename;
        if (!codes.ContainsKey(key)) return;
        foreach (Code code in codes[key])
        {
            // The nnb warning is added before the filter runs, so it appears even when this pass
            // skips the code, and once per instance and pass.
            if (code.nnb) result.errorcode.Add(new ErrorCode("w", 10));
            if (filter.skip(code)) continue;
            SPLG? splg = code?.group?.rule?.splg;
            // Same date window as IsSPLGValid: def's year plus the MMdd bounds, compared as
            // strings with the first eight characters of austritt, or with the year plus 1231 when
            // austritt is empty.
            if (splg?.validFrom != "0101" || splg?.validTo != "1231")
            {
                String date = fall.austritt;
                if (date == "") date = def?.GetYear() + "1231";
                String lo = def?.GetYear() + splg?.validFrom;
                String hi = def?.GetYear() + splg?.validTo;
                String dt = (date.Length > 8) ? date.Substring(0, 8) : date;
                if (dt.CompareTo(lo) < 0 || hi.CompareTo(dt) < 0) continue;
            }
            String rulename = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name;
            if (!rules.ContainsKey(rulename)) { GRule grule = new(); grule.rule = code?.group?.rule; rules[rulename] = grule; }
            GRule rule = rules[rulename];
            String groupname = code?.group?.rule?.splg?.name + "_" + code?.group?.rule?.name + "_" + code?.group?.name;
            if (!rule.groups.ContainsKey(groupname)) {GGroup ggroup = new(); ggroup.group = code?.group; rule.groups[groupname] = ggroup; }
            GGroup group = rule.groups[groupname];
            String laterality = data.laterality;
            // Laterality values other than 0, 1 and 2 are stored as empty.
            if (laterality != "0" && laterality != "1" && laterality != "2") laterality = "";
            // The first occurrence fixes the first flag. A repeat merges laterality, so 1 then 2
            // becomes 0, and the code stays amb-ext only if every occurrence was amb-ext.
            if (!group.codes.ContainsKey(key)) { GCode gcode = new(); gcode.code = code; gcode.first = data.first; gcode.laterality = laterality; gcode.ambExt = data.ambExt; group.codes[key] = gcode;  }
            else { GCode gcode = group.codes[key]; gcode.laterality = ConsolidateLaterality(gcode.laterality, laterality); gcode.ambExt = gcode.ambExt && data.ambExt; }
            GCode? cd = group.codes[key];
            // AD entries store the case value for the log. The catch removes the entry and any
            // group or rule it leaves empty.
            if (cd != null && cd.code?.catalogType == CatalogType.AD)
            {
                try
                {
                    if (cd.code.name.StartsWith("Alter"))
                    {
                        cd.value = ParseAgeY(fall, result);
                    }
                    else if (cd.code.name.StartsWith("Tage"))
                    {
                        cd.value = ParseAgeD(fall, result);
                    }
                    else if (cd.code.name.StartsWith("SSW"))
                    {
                        cd.value = ParseSSW(fall, result);
                    }
                    else if (cd.code.name.StartsWith("GGW"))
                    {
                        cd.value = ParseGGW(fall, result);
                    }
                    else if (cd.code.name.StartsWith("DMB"))
                    {
                        cd.value = ParseDMB(fall, result);
                    }
                    else if (cd.code.name.StartsWith("Freiwilligkeit"))
                    {
                        cd.value = ParseFreiwilligkeit(fall, result);
                    }
                }
                catch (Exception)
                {
                    group.codes.Remove(key);
                    if (group.codes.Count == 0) rule.groups.Remove(groupname);
                    if (rule.groups.Count == 0) rules.Remove(rulename);
                }
            }
            // Operators with a GLN are appended each time the code is processed, so one code found
            // in two treatments collects both sets. An empty funktion or zulassung defaults to 1.
            foreach (FalldatenOperateur op in data.operateure)
            {
                if (op.gln != null && op.gln != "")
                {
                    string funk = string.IsNullOrEmpty(op.funktion) ? "1" : op.funktion;
                    string zul  = string.IsNullOrEmpty(op.zulassung) ? "1" : op.zulassung;
                    cd?.operateure.Add(new Operateur(op.gln.Trim(), funk.Trim(), zul.Trim()));
                }
            }
        }
    }

    /// <summary>
    /// Truncates to maxlength characters; shorter strings are returned as they are.
    /// </summary>
    private String Limit(String s, int maxlength)
    {
        if (s.Length <= maxlength) return s;
        return s.Substring(0, maxlength);
    }

    /// <summary>
    /// Merges two laterality values. Anything other than 0, 1 or 2, including null, counts as
    /// empty. Any 0 gives 0, and 1 with 2 also gives 0; otherwise the non-empty value wins. So 1
    /// and empty give 1, 1 and 1 give 1, and empty and empty give empty.
    /// </summary>
    private String ConsolidateLaterality(String a, String b)
    {
        if (a != "0" && a != "1" && a != "2") a = "";
        if (b != "0" && b != "1" && b != "2") b = "";
        if (a == "0" || b == "0") return "0";
        if (a != "" && b != "" && a != b) return "0";
        if (a != "") return a;
        return b;
    }

    /// <summary>
    /// Warning 11 is added for a missing or unparsable age, or one outside 0 to 200. Only a missing
    /// value is replaced, by 50; an out-of-range number such as 250 is returned unchanged.
    /// </summary>
    private int ParseAgeY(Falldaten fall, Result result)
    {
        int? age = ParseIntValue(fall.agey);
        if (age == null || age < 0 || age > 200)
        {
            result.errorcode.Add(new ErrorCode("w", 11));
        }
        return age ?? 50;
    }

    /// <summary>
    /// For agey 0, aged has to be 0 to 365, or warning 12 is added. Days above 0 together with
    /// years above 0 add warning 21. Calling ParseAgeY here can repeat warning 11. Missing days
    /// give 0.
    /// </summary>
    private int ParseAgeD(Falldaten fall, Result result)
    {
        int? age = ParseIntValue(fall.aged);
        if (fall.agey != null && fall.agey == "0")
        {
            if (age == null || age < 0 || age > 365) result.errorcode.Add(new ErrorCode("w", 12));
        }
        if (age != null && age > 0 && ParseAgeY(fall, result) > 0) result.errorcode.Add(new ErrorCode("w", 21));
        return age ?? 0;
    }

    /// <summary>
    /// Only the first two characters are parsed, so 381 reads as 38. Values outside 0 to 52 add
    /// warning 13 but are still returned; a missing value gives -1.
    /// </summary>
    private int ParseSSW(Falldaten fall, Result result)
    {
        int? ssw = ParseIntValue(Limit(fall.ssw, 2));
        if (ssw != null && (ssw < 0 || ssw > 52))
        {
            result.errorcode.Add(new ErrorCode("w", 13));
        }
        return ssw ?? -1;
    }

    /// <summary>
    /// Warning 14 outside 250 to 20000. A missing value gives -1, which lies below any range
    /// starting at 0.
    /// </summary>
    private int ParseGGW(Falldaten fall, Result result)
    {
        int? ggw = ParseIntValue(fall.ggw);
        if (ggw != null && (ggw < 250 || ggw > 20000))
        {
            result.errorcode.Add(new ErrorCode("w", 14));
        }
        return ggw ?? -1;
    }

    /// <summary>
    /// Warning 15 outside 0 to 10000; a missing value gives -1.
    /// </summary>
    private int ParseDMB(Falldaten fall, Result result)
    {
        int? dmb = ParseIntValue(fall.dmb);
        if (dmb != null && (dmb < 0 || dmb > 10000))
        {
            result.errorcode.Add(new ErrorCode("w", 15));
        }
        return dmb ?? -1;
    }

    /// <summary>
    /// No range check; a missing or unparsable value gives -1.
    /// </summary>
    private int ParseFreiwilligkeit(Falldaten fall, Result result)
    {
        return ParseIntValue(fall.freiwilligkeit) ?? -1;
    }

    /// <summary>
    /// Null, empty, non-numeric and overflowing input all give null, which callers replace with
    /// their own defaults. int.Parse uses the current culture and accepts surrounding whitespace
    /// and a sign.
    /// </summary>
    private int? ParseIntValue(String value)
    {
        if (value == null) return null;
        if (value == "") return null;
        try
        {
            return int.Parse(value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A non-empty override replaces the case's wohnkanton for every list lookup of the case.
    /// </summary>
    private String GetKanton(Falldaten fall)
    {
        if (kantonOverride != "")
        {
            return kantonOverride;
        }
        return fall.wohnkanton;
    }

    /// <summary>
    /// Skips codes flagged lc, so the SPLG pass uses only unflagged codes.
    /// </summary>
    class CodeFilterLC : CodeFilter
    {
        public bool skip(Code code)
        {
            return code.lc;
        }
    }

    /// <summary>
    /// Keeps only codes flagged mfzs.
    /// </summary>
    class CodeFilterMFZS : CodeFilter
    {
        public bool skip(Code code)
        {
            return !code.mfzs;
        }
    }

    /// <summary>
    /// Keeps only codes flagged mfzo.
    /// </summary>
    class CodeFilterMFZO : CodeFilter
    {
        public bool skip(Code code)
        {
            return !code.mfzo;
        }
    }

    /// <summary>
    /// Keeps every code; CalculateLC uses it.
    /// </summary>
    class CodeFilterAll : CodeFilter
    {
        public bool skip(Code code)
        {
            return false;
        }
    }

    /// <summary>
    /// ProcessCode skips a definition code whenever skip returns true.
    /// </summary>
    private interface CodeFilter
    {
        bool skip(Code code);
    }

}
