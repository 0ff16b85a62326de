/*
 * Renders one hospital case as a plain-text record. Lines starting with # hold the environment,
 * the grouper version, the definition version and the hospital lists. Name/value lines hold the
 * settings and the case data, and a final # block holds the classification output and the log.
 * GetInfos runs PrintInfos into a StringWriter and returns the text, while PrintInfos can write to
 * any TextWriter. Name/value lines go through a Println overload that drops empty values, so
 * absent fields leave no line, and Join and List flatten field groups into single lines.
 */
using System.Globalization;
using System.Text;

namespace splg;

public class Testcase {


    /// <summary>
    /// Passes null for the file paths and customsls, so licfile, deffile and slfile lines never
    /// appear here; an IOException while writing yields an empty string instead of a partial
    /// record.
    /// </summary>
    public static string GetInfos(Falldaten falldaten, Result result, string release, string kantonsoverride, List<string> customslsraw, List<LA>? las, List<string> log) {

        try {
            var b = new StringWriter();
            PrintInfos(b, falldaten, result, release, kantonsoverride, null, null, null,
                    null, customslsraw, las, log);
            return b.ToString();
        } catch (IOException) {
            return "";
        }
    }

    /// <summary>
    /// Writes sections in a fixed order: environment header, optional LA summary, settings, case
    /// fields, diagnoses, treatments with their operators, movements, output, log; each section
    /// after the header is separated by a blank line.
    /// </summary>
    public static void PrintInfos(TextWriter writer, Falldaten falldaten, Result? result, string release, string kantonsoverride, string? licfile, string? deffile,
            string? slfile, List<string>? customsls, List<string>? customslsraw, List<LA>? las, List<string> log) {

        Println(writer, "# SPLG Testcase");
        Println(writer, "# Timestamp   " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Println(writer, "# .NET        " + System.Environment.Version.ToString());
        Println(writer, "# Platform    " + System.Environment.OSVersion.Platform.ToString());
        Println(writer, "# OS          " + System.Environment.OSVersion.VersionString);
        Println(writer, "# CPU         " + System.Environment.ProcessorCount + " cores");
        var memoryInfo = GC.GetGCMemoryInfo();
        // Converts bytes to MiB by two integer divisions, e.g. 8589934592 bytes prints as 8192
        // MiB.
        Println(writer, "# Memory      " + (memoryInfo.TotalAvailableMemoryBytes / 1024L / 1024L) + " MiB");
        Println(writer, "# Grouper     " + Version.Get());
        if (result != null) {
            Println(writer, "# Defversion  " + result.defversion);
            foreach (string spit in result.spitallisten) {
                Println(writer, "# Spitalliste " + spit);
            }
        }
        Println(writer);

        // Builds one summary line such as "burnr,plz,standort 2024: a,b", skipping empty plz or
        // standort; the year comes from the first entry's validFrom only.
        if (las != null) {
            StringBuilder sb = new StringBuilder();
            sb.Append(falldaten.burnr);
            if (falldaten.plz != "") {
                sb.Append(',');
                sb.Append(falldaten.plz);
            }
            if (falldaten.standort != "") {
                sb.Append(',');
                sb.Append(falldaten.standort);
            }
            if (las.Count > 0) {
                sb.Append(' ').Append(las[0].validFrom.ToString("yyyy"));
            }
            sb.Append(": ");
            foreach (LA la in las) {
                // Entries whose splg is BPN are left out of the summary.
                if (la.splg == "BPN") {
                    continue;
                }
                sb.Append(la.GetShortString());
                sb.Append(',');
            }
            // Drops the last appended character: the trailing comma after the last entry, or the
            // space after the colon when every entry was skipped or the list was empty.
            sb.Length = sb.Length - 1;
            Println(writer, "# LA " + sb);
            Println(writer);
        }
        if (licfile != null) {
            Println(writer, "licfile", licfile);
        }
        if (deffile != null) {
            Println(writer, "deffile", deffile);
        }
        if (slfile != null) {
            Println(writer, "slfile", slfile);
        }
        Println(writer, "release", release);
        if (customslsraw != null) {
            foreach (string raw in customslsraw) {
                Println(writer, "sl", raw);
            }
        }
        Println(writer, "kantonsoverride", kantonsoverride);
        Println(writer);
        Println(writer, "burnr", falldaten.burnr);
        Println(writer, "plz", falldaten.plz);
        Println(writer, "standort", falldaten.standort);
        Println(writer, "wohnkanton", falldaten.wohnkanton);
        Println(writer, "austritt", falldaten.austritt);
        Println(writer, "agey", falldaten.agey);
        Println(writer, "aged", falldaten.aged);
        Println(writer, "ssw", falldaten.ssw);
        Println(writer, "ggw", falldaten.ggw);
        Println(writer, "dmb", falldaten.dmb);
        Println(writer, "freiwilligkeit", falldaten.freiwilligkeit);

        if (falldaten.diagnosen.Count > 0) {
            Println(writer);
            foreach (var diagnose in falldaten.diagnosen) {
                // Each diagnosis becomes one line; trailing empty subfields vanish because Join
                // strips trailing commas.
                Println(writer, string.Format(CultureInfo.InvariantCulture, "diagnose {0}",
                        Join(",", diagnose.code, diagnose.seitigkeit, diagnose.zusatz)));
            }
        }
        if (falldaten.behandlungen.Count > 0) {
            Println(writer);
            foreach (var behandlung in falldaten.behandlungen) {
                Println(writer, string.Format(CultureInfo.InvariantCulture, "behandlung {0}",
                        Join(",", behandlung.code, behandlung.seitigkeit, behandlung.beginn, behandlung.ambExt)));
                // Operator lines follow directly under the treatment they belong to.
                if (behandlung.operateure != null) {
                    foreach (var operateur in behandlung.operateure) {
                        Println(writer, string.Format(CultureInfo.InvariantCulture, "op {0}",
                                Join(",", operateur.gln, operateur.funktion, operateur.zulassung)));
                    }
                }
            }
        }
        if (falldaten.bewegungen.Count > 0) {
            Println(writer);
            foreach (var bew in falldaten.bewegungen) {
                Println(writer, string.Format(CultureInfo.InvariantCulture, "bewegung {0}",
                        Join(",", bew.beginn, bew.ende, bew.art, bew.burnr)));
            }
        }
        if (result != null) {
            // Joins the list-state code with its text, e.g. 2 gives "2 Liste des Wohnkantons";
            // codes without text keep a trailing space.
            var slst = result.slst + " " + SlstText(result.slst);
            Println(writer);
            Println(writer, "# Output:");
            Println(writer, "# SPLG:        " + result.splg);
            Println(writer, "# Quer:        " + List(result.quer));
            Println(writer, "# MFZS:        " + List(result.mfzs));
            Println(writer, "# MFZO:        " + List(result.mfzo));
            Println(writer, "# Operateure:  " + result.GetMFZOString());
            Println(writer, "# LACTRL:      " + result.lactrl);
            // The codes are copied into a List so the List helper can format them.
            Println(writer, "# Lactrlcodes: " + List(result.lactrlcodes.ToList()));
            Println(writer, "# SLST:        " + slst);
            Println(writer, "# Errorcode:   " + result.GetErrorCode());
        }
        // Each log entry is written as a # line so it stays a comment in the record.
        if (log != null && log.Count > 0) {
            Println(writer);
            Println(writer, "# Log-Details");
            Println(writer, "# ===========");
            foreach(var entry in log) {
                Println(writer, "# " + entry);
            }
        }
    }

    /// <summary>
    /// Maps list-state codes to German labels; only 1, 2, 3 and 9 have text.
    /// </summary>
    private static string SlstText(int slst) {
        switch ((ListState)slst) {
            case ListState.LOCAL_LIST_EXISTS:
                return "Liste des Standortkantons";
            case ListState.FOREIGN_LIST_EXISTS:
                return "Liste des Wohnkantons";
            case ListState.REFERENCE_LIST_EXISTS:
                return "Referenzliste des Standortkantons";
            case ListState.NO_LIST_EXISTS:
                return "Keine Liste gefunden";
            default:
                return "";
        }
    }

    /// <summary>
    /// Appends every value plus a comma, then strips all trailing commas, so ("A","","") gives "A"
    /// while ("","B") keeps ",B".
    /// </summary>
    private static string Join(string sep, params string[] values) {
        StringBuilder b = new StringBuilder();
        foreach (var v in values) {
            b.Append(v);
            b.Append(",");
        }
        var s = b.ToString();
        while (s.EndsWith(",")) {
            s = s.Substring(0, s.Length - 1);
        }
        return s;
    }

    /// <summary>
    /// Space-separates the items; Trim removes the last space and gives "" for an empty list.
    /// </summary>
    private static string List(List<string> list) {
        StringBuilder b = new StringBuilder();
        foreach (string item in list) {
            b.Append(item);
            b.Append(" ");
        }
        return b.ToString().Trim();
    }

    /// <summary>
    /// Null or empty values print nothing; otherwise the name is left-padded to 15 characters, so
    /// "plz","8000" prints plz, 12 padding spaces, one space, then 8000.
    /// </summary>
    private static void Println(TextWriter writer, string name, string value) {
        if (value == null || value == "") {
            return;
        }
        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,-15} {1}", name, value));
    }

    private static void Print(TextWriter writer, string value) {
        writer.Write(value);
    }

    private static void Println(TextWriter writer, string value) {
        writer.WriteLine(value);
    }

    private static void Println(TextWriter writer) {
        writer.WriteLine();
    }
}
