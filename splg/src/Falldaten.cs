/*
 * Mutable data records for one hospital case, with no behaviour. Text fields start as empty
 * strings instead of null. A case holds child lists of diagnoses, treatments and patient
 * movements, and each treatment can carry its operating staff.
 */
using System.Collections.Generic;

namespace splg;

/// <summary>
/// Case data (Falldaten).
/// </summary>
public class Falldaten
{
    /// <summary>
    /// Every string field defaults to an empty string, so a field that was never set reads as ""
    /// rather than null.
    /// </summary>
    public string burnr = "";

    public string plz = "";

    public string standort = "";

    public string wohnkanton = "";

    public string statistikfall = "";

    public string behandlungsart = "";

    public string tarifsystem = "";

    public string fallid = "";

    public string agey = "";

    public string aged = "";

    public string ssw = "";

    public string ggw = "";

    public string dmb = "";

    public string freiwilligkeit = "";

    public string austritt = "";

    /// <summary>
    /// These child lists start empty, never null, so a case without diagnoses, treatments or
    /// movements can be iterated directly.
    /// </summary>
    public List<FalldatenDiagnose> diagnosen = new List<FalldatenDiagnose>();

    public List<FalldatenBehandlung> behandlungen = new List<FalldatenBehandlung>();

    public List<FalldatenPatientenbewegung> bewegungen = new List<FalldatenPatientenbewegung>();

    public string ave = "";

    public string weg = "";

    public string sn = "";

    public string skz = "";

    public string ea = "";

    public string ad = "";

    public string ana = "";

    public string ed = "";

    public string mk = "";

    public string ei = "";

    public string gew = "";

    public string hktr = "";

    public string drg = "";

    public string pcg = "";

    public string rcg = "";

    public string mdc = "";

    public string cw = "";

    public string pccl = "";

    public string ecwt = "";

    public string zusatz = "";

    public string erhebungsjahr = "";

    public string standortkanton = "";
}

/// <summary>
/// Falldaten/Diagnosen, sub structure of Falldaten.
/// </summary>
public class FalldatenDiagnose
{
    /// <summary>
    /// Rank defaults to 0 when not set.
    /// </summary>
    public int rang;

    public string code = "";

    public string seitigkeit = "";

    public string zusatz = "";
}

/// <summary>
/// Falldaten/Behandlungen/Operateure, sub structure of Falldaten.
/// </summary>
public class FalldatenOperateur
{
    public string gln = "";

    public string funktion = "";

    public string zulassung = "";
}

/// <summary>
/// Falldaten/Behandlungen, sub structure of Falldaten.
/// </summary>
public class FalldatenBehandlung
{
    public int rang;

    public string code = "";

    public string seitigkeit = "";

    public string ambExt = "";

    public string beginn = "";

    /// <summary>
    /// Unlike the case's lists, this list starts as null and must be checked before use.
    /// </summary>
    public List<FalldatenOperateur>? operateure;
}

/// <summary>
/// One entry of Falldaten.bewegungen; its fields also default to empty strings.
/// </summary>
public class FalldatenPatientenbewegung
{
    public string beginn = "";

    public string ende = "";

    public string art = "";

    public string burnr = "";
}
