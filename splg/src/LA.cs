/*
 * One entry of a hospital list (Leistungsauftrag): a service group and the dates, both included,
 * between which the hospital may provide it. LA(splg) is valid at all times, LA(splg, year) for
 * that whole year.
 */
namespace splg;

public class LA
{
    public string splg;
    public DateOnly validFrom;
    public DateOnly validTo;

    public LA(string splg) : this(splg, DateOnly.MinValue, DateOnly.MaxValue)
    {
    }

    public LA(string splg, int year) : this(splg, new DateOnly(year, 1, 1), new DateOnly(year, 12, 31))
    {
    }

    public LA(string splg, DateOnly validFrom, DateOnly validTo)
    {
        this.splg = splg;
        this.validFrom = validFrom;
        this.validTo = validTo;
    }

    public bool IsValid(DateOnly date)
    {
        return validFrom <= date && date <= validTo;
    }

    /// <summary>
    /// NAME, NAME:ddMM, NAME::ddMM or NAME:ddMM:ddMM, the form the testcase option sl reads; a date
    /// is written only where it differs from 0101 or 3112.
    /// </summary>
    public string GetShortString()
    {
        string from = validFrom.ToString("ddMM");
        string to = validTo.ToString("ddMM");
        if (to != "3112")
        {
            return splg + ":" + (from != "0101" ? from : "") + ":" + to;
        }
        return from != "0101" ? splg + ":" + from : splg;
    }
}
