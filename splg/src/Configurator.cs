/*
 * Builds a Configurator step by step with one definitions source, any number of hospital-list
 * sources and lists given in code, then answers lookups by care area, year and an optional canton
 * or suffix. A hospital-list lookup merges every match into one Spitalliste: first from zip
 * archives, then from folders, then from the in-code dictionary. A definition lookup reads one
 * source: in a folder the highest version wins, in a zip archive the first match wins. Strings
 * such as "A_2012" or "A_2012_ZH" are parsed into area, year and third part before either lookup
 * runs. Files ending in .dat are read through gzip decompression, .json files directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;


namespace splg;


// Configuration class
// ###################

public class Configurator
{
    // directory or zip file with definitions
    private string defdir;

    // directories or zip files with spitälerlisten
    private List<string> sldirs = new List<string>();

    // optionally: spitälerlisten hard coded in the program
    internal Dictionary<string, List<LA>> sls = new Dictionary<string, List<LA>>();

    public static Configurator Create()
    {
        return new Configurator();
    }


    public Configurator WithDefinitionsDir(string defdir)
    {
        // Replaces any earlier source; a path that is not an existing directory is later opened as
        // a zip archive.
        this.defdir = defdir;
        return this;
    }

    public Configurator WithSpitallistenDir(string sldir)
    {
        // Sources accumulate. Each is later checked as an existing file (read as zip) or an
        // existing directory, and paths that are neither are skipped.
        sldirs.Add(sldir);
        return this;
    }

    public Configurator WithSpitalliste(Bereich bereich, int year, string burnr, string plz, string standort, bool reference, string canton, params string[] splgs)
    {
        // Calls with the same area, year, hospital, postcode, site, canton and reference flag
        // build the same key, so the later list replaces the earlier one.
        string key = Slkey(bereich, year, burnr, plz, standort, canton, reference);
        List<LA> las = new List<LA>();
        foreach (string splg in splgs)
        {
            las.Add(new LA(splg));
        }
        sls[key] = las;
        return this;
    }

    public Configurator WithSpitalliste(Bereich bereich, int year, string burnr, string plz, string standort, bool reference, string canton, List<LA> las)
    {
        string key = Slkey(bereich, year, burnr, plz, standort, canton, reference);
        // A new list is built, so later changes to the caller's list do not reach the stored one,
        // though the LA objects themselves are shared.
        List<LA> slas = new List<LA>();
        foreach (LA la in las)
        {
            slas.Add(la);
        }
        sls[key] = slas;
        return this;
    }

    public Configurator ClearDefinitions()
    {
        // With no definitions source, FindDefinition returns null without searching.
        defdir = null;
        return this;
    }

    public Configurator ClearSpitallisten()
    {
        sldirs.Clear();
        // Drops both folder or archive sources and in-code lists; the definitions source stays.
        sls.Clear();
        return this;
    }

    private string Slkey(Bereich bereich, int year, string burnr, string plz, string standort, string kanton, bool referenz)
    {
        // Fields are joined with underscores and later split on them, so none may contain an
        // underscore or the positions read back in FindSpitallisten shift. Example: Akutsomatik,
        // 2012, burnr 123, plz 1000, empty standort, canton ZH, reference true gives
        // "Akutsomatik_2012_123_1000__ZH_1". The area is the full enum name here, not the single
        // letter used in file names.
        return bereich.ToString() + "_" + year + "_" + burnr + "_" + plz + "_" + standort + "_" + kanton + "_" + (referenz ? "1" : "0");
    }

    // Spitalliste methods
    // ###################

    public Spitalliste FindSpitallisten(string slversion)
    {
        // Accepts "area_year" or "area_year_canton". For example "P_2012_BE" searches psychiatry
        // lists for 2012 in canton BE only, while "P_2012" searches all cantons.
        string[] parts = slversion.Split('_');
        if (parts.Length < 2)
        {
            throw new Exception("Invalid slversion " + slversion);
        }

        Bereich bereich;
        switch (parts[0])
        {
            case "A":
                bereich = Bereich.Akutsomatik;
                break;
            case "P":
                bereich = Bereich.Psychiatrie;
                break;
            case "R":
                bereich = Bereich.Rehabilitation;
                break;
            default:
                throw new Exception("Invalid slversion " + slversion);
        }

        int year;
        // Any parse failure, including overflow, is rethrown as the same invalid-version
        // exception.
        try
        {
            year = int.Parse(parts[1]);
        }
        catch (Exception)
        {
            throw new Exception("Invalid slversion " + slversion);
        }
        // Years outside 2012 to 2099 are rejected even when they parse.
        if (year < 2012 || 2099 < year)
        {
            throw new Exception("Invalid slversion " + slversion);
        }


        if (parts.Length == 2)
        {
            return FindSpitallisten(bereich, year);
        }
        else if (parts.Length == 3)
        {
            return FindSpitallisten(bereich, year, parts[2]);
        }
        else
        {
            throw new Exception("Invalid slversion " + slversion);
        }
    }

    public Spitalliste FindSpitallisten(Bereich bereich, int year)
    {
        // An empty canton turns off the canton filter in every source.
        return FindSpitallisten(bereich, year, "");
    }

    public bool MatchingFilenameSL(Bereich bereich, int year, string kanton, string filename)
    {
        string basename = Path.GetFileNameWithoutExtension(filename);
        string ext = Path.GetExtension(filename);

        // Definition files can share the same folders and archives, so names starting with splg
        // (in any case) are excluded here.
        if (basename.ToLower().StartsWith("splg"))
        {
            return false;
        }

        // The extension check is case-sensitive, so ".JSON" is skipped.
        if (ext != ".json" && ext != ".dat")
        {
            return false;
        }

        // The prefix is optional and matched without case. The rest must be area letter, year,
        // hospital number and canton.
        if (basename.ToLower().StartsWith("spitalliste_"))
        {
            basename = basename.Substring("spitalliste_".Length);
        }
        else if (basename.ToLower().StartsWith("spitallisten_"))
        {
            basename = basename.Substring("spitallisten_".Length);
        }
        else if (basename.ToLower().StartsWith("sl_"))
        {
            basename = basename.Substring("sl_".Length);
        }

        // Example: "Spitalliste_A_2012_123_ZH.dat" becomes "A_2012_123_ZH", four parts that match
        // Akutsomatik, 2012, and canton ZH or an empty canton filter. "A_2012_123" has only three
        // parts and is rejected even without a canton filter.
        string[] parts = basename.Split('_');
        if (parts.Length < 4)
        {
            return false;
        }

        // bereich
        if (parts[0] != bereich.ToString().Substring(0, 1))
        {
            return false;
        }

        // jahr
        int? istyear = ParseIntOptional(parts[1]);
        if (istyear == null)
        {
            return false;
        }
        if (istyear != year)
        {
            return false;
        }

        // burnr
        int? isburnr = ParseIntOptional(parts[2]);
        // The hospital number only has to be an integer; it is not compared with anything.
        if (isburnr == null)
        {
            return false;
        }
        if (kanton != "")
        {
            // kanton
            string iskanton = parts[3];
            if (kanton != iskanton)
            {
                return false;
            }
        }

        return true;
    }

    public virtual Spitalliste FindSpitallisten(Bereich bereich, int year, string kanton)
    {
        // One result collects every source. When nothing matches, a Spitalliste is still returned
        // with only area and year set, never null.
        Spitalliste sl = new Spitalliste();
        sl.bereich = bereich;
        sl.year = year;

        foreach (string sldir in sldirs)
        {
            // Zip archives are read before folders, so their entries are loaded first.
            if (File.Exists(sldir))
            {
                using (ZipArchive zip = ZipFile.OpenRead(sldir))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (MatchingFilenameSL(bereich, year, kanton, entry.FullName))
                        {
                            using (Stream stream = entry.Open())
                            {
                                try
                                {
                                    // Entries ending in .dat are gzip-compressed and are
                                    // decompressed while reading; other matching entries are read
                                    // as UTF-8 text.
                                    if (entry.FullName.EndsWith(".dat"))
                                    {
                                        sl.LoadAdditional(new StreamReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8), entry.FullName);
                                    }
                                    else
                                    {
                                        sl.LoadAdditional(new StreamReader(stream, Encoding.UTF8), entry.FullName);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing entry is printed and skipped; the search carries
                                    // on with the next source.
                                    Console.Out.WriteLine(e);
                                }
                            }
                        }
                    }
                }
            }
        }

        foreach (string sldir in sldirs)
        {
            if (Directory.Exists(sldir))
            {
                // As in archives, every matching file in a folder is loaded, in the order the
                // file system lists them.
                string[] files = Directory.GetFiles(sldir);
                foreach (string file in files)
                {
                    if (MatchingFilenameSL(bereich, year, kanton, file))
                    {
                        try
                        {
                            sl.LoadAdditional(file);
                        }
                        catch (IOException e)
                        {
                            // Only IOException is caught here, so other failures while loading a
                            // folder file reach the caller.
                            Console.Out.WriteLine(e);
                        }
                    }
                }
            }
        }

        foreach (string key in sls.Keys)
        {
            // Key layout from Slkey: 0 area name, 1 year, 2 burnr, 3 plz, 4 standort, 5 canton, 6
            // reference flag.
            string[] parts = key.Split('_');
            if (parts[0] != bereich.ToString())
            {
                continue;
            }
            if (int.Parse(parts[1]) != year)
            {
                continue;
            }
            if (kanton != "")
            {
                if (parts[5] != kanton)
                {
                    continue;
                }
            }


            // The location drops area and year, so the Slkey example gives "123_1000__ZH_1".
            string loc = parts[2] + "_" + parts[3] + "_" + parts[4] + "_" + parts[5] + "_" + parts[6];
            foreach (LA la in sls[key])
            {
                sl.AddLA(loc, la);
            }
            // A hospital number is added once, even when several keys name the same hospital.
            if (!sl.spitaeler.Contains(parts[2]))
            {
                sl.spitaeler.Add(parts[2]);
            }
            // The site id is burnr_plz, plus _standort only when a site is set, so the example
            // gives "123_1000".
            string standort = parts[2] + "_" + parts[3];
            if (parts[4].Length > 0)
            {
                standort += "_" + parts[4];
            }
            if (!sl.standorte.Contains(standort))
            {
                sl.standorte.Add(standort);
            }
        }

        return sl;
    }


    // Definition methods
    // ##################

    public SplgDefinition FindDefinition(string release)
    {
        // Parses like FindSpitallisten, but the third part is a file-name suffix rather than a
        // canton.
        string[] parts = release.Split('_');
        if (parts.Length < 2)
        {
            throw new Exception("Invalid release " + release);
        }

        Bereich bereich;
        switch (parts[0])
        {
            case "A":
                bereich = Bereich.Akutsomatik;
                break;
            case "P":
                bereich = Bereich.Psychiatrie;
                break;
            case "R":
                bereich = Bereich.Rehabilitation;
                break;
            default:
                throw new Exception("Invalid release " + release);
        }

        int year;
        try
        {
            year = int.Parse(parts[1]);
        }
        catch (Exception)
        {
            throw new Exception("Invalid release " + release);
        }
        if (year < 2012 || 2099 < year)
        {
            throw new Exception("Invalid release " + release);
        }


        if (parts.Length == 2)
        {
            return FindDefinition(bereich, year);
        }
        else if (parts.Length == 3)
        {
            return FindDefinition(bereich, year, parts[2]);
        }
        else
        {
            throw new Exception("Invalid release " + release);
        }
    }


    public SplgDefinition FindDefinition(Bereich bereich, int year)
    {
        // An empty suffix matches only files whose name has no fourth part.
        return FindDefinition(bereich, year, "");
    }

    public bool MatchingFilenameDef(Bereich bereich, int year, string suffix, string filename)
    {
        string basename = Path.GetFileNameWithoutExtension(filename);
        string ext = Path.GetExtension(filename);

        // Hospital-list files are excluded, without case, since both kinds may share a source.
        if (basename.ToLower().StartsWith("spitalliste"))
        {
            return false;
        }

        if (ext != ".json" && ext != ".dat")
        {
            return false;
        }

        // Unlike hospital-list names, these prefixes are case-sensitive.
        if (basename.StartsWith("splg_"))
        {
            basename = basename.Substring("splg_".Length);
        }
        else if (basename.StartsWith("def_"))
        {
            basename = basename.Substring("def_".Length);
        }

        // Example: "splg_R_2012_4_x.json" becomes R, 2012, 4, x and matches Rehabilitation, 2012,
        // suffix x with version 4. A request with an empty suffix does not match it.
        string[] parts = basename.Split('_');
        if (parts.Length < 3)
        {
            return false;
        }

        // bereich
        if (parts[0] != bereich.ToString().Substring(0, 1))
        {
            return false;
        }

        // jahr
        int? istyear = ParseIntOptional(parts[1]);
        if (istyear == null)
        {
            return false;
        }
        if (istyear != year)
        {
            return false;
        }

        // version
        int? isversion = ParseIntOptional(parts[2]);
        if (isversion == null)
        {
            return false;
        }

        // suffix
        string issuffix = "";
        if (parts.Length >= 4)
        {
            issuffix = parts[3];
        }
        if (suffix != issuffix)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Strips prefixes the same way as MatchingFilenameDef, so it may only be given names that
    /// method accepted; those always have a third part.
    /// </summary>
    private int GetDefVersion(string filename)
    {
        string basename = Path.GetFileNameWithoutExtension(filename);
        if (basename.StartsWith("splg_"))
        {
            basename = basename.Substring("splg_".Length);
        }
        else if (basename.StartsWith("def_"))
        {
            basename = basename.Substring("def_".Length);
        }

        string[] parts = basename.Split('_');
        int? isversion = ParseIntOptional(parts[2]);
        return isversion == null ? 0 : isversion.Value; // it has to be a number by here
        
    }
    public virtual SplgDefinition FindDefinition(Bereich bereich, int year, String suffix)
    {
        if (defdir == null)
        {
            return null;
        }

        // A definitions source that is not a directory is opened as a zip archive.
        if (Directory.Exists(defdir))
        {
            string lastfile = null;
            int lastversion = 0;
            string[] files = Directory.GetFiles(defdir);
            foreach (string file in files)
            {
                if (MatchingFilenameDef(bereich, year, suffix, file))
                {
                    int isversion = GetDefVersion(file);
                    // The comparison is strict and starts from 0, so versions of 0 or below are
                    // never chosen, and among equal versions the first file listed wins.
                    if (isversion > lastversion)
                    {
                        lastfile = file;
                        lastversion = isversion;
                    }
                }
            }

            if (lastfile != null)
            {
                try
                {
                    // A load failure is printed and gives null; no lower version is tried.
                    return SplgDefinition.Load(lastfile);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e);
                    return null;
                }
            }
            else
            {
                return null;
            }

        }
        else
        {
            using (ZipArchive zip = ZipFile.OpenRead(defdir))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // In an archive the first matching entry is returned, with no version
                    // comparison.
                    if (MatchingFilenameDef(bereich, year, suffix, entry.FullName))
                    {
                        using (Stream stream = entry.Open())
                        {
                            try
                            {
                                if (entry.FullName.EndsWith(".dat"))
                                {
                                    return SplgDefinition.Load(new StreamReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8));
                                }
                                else
                                {
                                    return SplgDefinition.Load(new StreamReader(stream, Encoding.UTF8));
                                }
                            }
                            catch (Exception e)
                            {
                                Console.Out.WriteLine(e);
                                return null;
                            }
                        }
                    }
                }

                return null;
            }
        }
    }

    private int? ParseIntOptional(string s)
    {
        try
        {
            // Returns null instead of throwing for text that is not an int, such as "x" or a value
            // beyond int range.
            return int.Parse(s);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
