/*
 * The licence in front of every grouping. The constructor reads the licence file, a JSON object
 * with its type (a GrouperLicenseType name), its modules (GrouperLicenseModule names), the grouper
 * major version it is issued for and the first and last definition year it covers. It does not
 * throw: a file that cannot be read is remembered, and Check refuses it like any other licence
 * that does not fit.
 */
namespace splg;

public class GrouperLicense
{
    private string licfile;
    private string? error;
    private GrouperLicenseType type;
    private HashSet<GrouperLicenseModule> modules = new();
    private int major;
    private int yearFrom;
    private int yearTo;

    public GrouperLicense(string licfile)
    {
        this.licfile = licfile;
        try
        {
            using var sr = new StreamReader(File.OpenRead(licfile), System.Text.Encoding.UTF8);
            JsonObject obj = new JsonParser(sr).ParseObject();
            type = Enum.Parse<GrouperLicenseType>(obj.GetString("type"));
            foreach (JsonValue item in obj.GetList("modules"))
            {
                modules.Add(Enum.Parse<GrouperLicenseModule>(item.AsString().value));
            }
            major = int.Parse(obj.GetString("major"));
            yearFrom = int.Parse(obj.GetString("year_from"));
            yearTo = int.Parse(obj.GetString("year_to"));
        }
        catch (Exception e)
        {
            error = e.Message;
        }
    }

    /// <summary>
    /// Throws an Exception whose message starts with "License" unless the licence was read, is
    /// issued for this major version, holds the module Grouper_&lt;bereich&gt; and covers the
    /// definition's year.
    /// </summary>
    public void Check(int major, Bereich bereich, SplgDefinition def)
    {
        if (error != null)
        {
            throw new Exception("License file " + licfile + " could not be read: " + error);
        }
        if (major != this.major)
        {
            throw new Exception("License " + type + " is issued for grouper version " + this.major + ", not " + major);
        }
        if (!modules.Contains(Enum.Parse<GrouperLicenseModule>("Grouper_" + bereich)))
        {
            throw new Exception("License " + type + " lacks the module Grouper_" + bereich);
        }
        int year = def.GetYear();
        if (year < yearFrom || yearTo < year)
        {
            throw new Exception("License " + type + " does not cover the definition year " + year);
        }
    }
}
