/*
 * The result of grouping one case: service groups, list control, operator points, error codes and
 * the configuration that produced them. splg and splg_raw stay empty until the case is grouped.
 */
using System.Globalization;

namespace splg;

public class Result
{
    public string fallid;
    public int slst;
    public string splg = "";
    public string splg_raw = "";
    public List<string> lgs = new();
    public List<string> quer = new();
    public List<string> mfzs = new();
    public List<string> mfzo = new();
    public int lactrl;
    public SortedSet<string> lactrlcodes = new();
    public List<ErrorCode> errorcode = new();
    public List<MFZOPoints> points = new();
    public string defversion = "";
    public string zusatz = "";
    public List<string> spitallisten = new();
    public int yearShiftDelta;
    public List<string> notes = new();

    public Result(string fallid, int listStatus)
    {
        this.fallid = fallid;
        slst = listStatus;
    }

    public void AddPoints(string gln, string lg, double points)
    {
        this.points.Add(new MFZOPoints(gln, lg, points));
    }

    /// <summary>
    /// Adds to the entry with the same gln and lg, or appends one where there is none.
    /// </summary>
    public void SumPoints(string gln, string lg, double points)
    {
        MFZOPoints? entry = this.points.Find(p => p.gln == gln && p.lg == lg);
        if (entry == null)
        {
            AddPoints(gln, lg, points);
        }
        else
        {
            entry.points += points;
        }
    }

    /// <summary>
    /// The code of the highest priority, the entry that ErrorCode's CompareTo sorts first; "0" when
    /// there is none.
    /// </summary>
    public string GetErrorCode()
    {
        return errorcode.Count == 0 ? "0" : errorcode.Min()!.GetCode();
    }

    /// <summary>
    /// One gln:lg:points entry for each points entry, joined by spaces, points with one decimal.
    /// </summary>
    public string GetMFZOString()
    {
        return string.Join(" ", points.Select(p => p.gln + ":" + p.lg + ":" + p.points.ToString("F1", CultureInfo.InvariantCulture)));
    }
}
