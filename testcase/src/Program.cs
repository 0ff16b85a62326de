using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using splg;

public class Program {
    #region Main
    /// <summary>
    /// With no arguments only the usage text is shown; any argument at all starts a run.
    /// </summary>
    static private void Main(String[] args) {
        if (args.Length == 0) {
            Help();
            return;
        }

        Test(args);
    }

    /// <summary>
    /// Option names are compared exactly and case-sensitively in Test. Tokens that match no option
    /// are skipped without any message.
    /// </summary>
    static private void Help() {
        Console.WriteLine("testcase.exe [<option> ...]");
        Console.WriteLine("Runs the grouper with a test case");
        Console.WriteLine("<option>");
        Console.WriteLine("input <filename>");
        Console.WriteLine("output <filename>");
        Console.WriteLine("licfile <filename>");
        Console.WriteLine("deffile <filename>");
        Console.WriteLine("slfile <filename>");
        Console.WriteLine("release <release>");
        Console.WriteLine("sl <burnr,plz,standort,referenz,kanton,jahr,splg:valid_from:valid_to,...>");
        Console.WriteLine("kantonsoverride <wert>");
        Console.WriteLine("with-log");
        Console.WriteLine("burnr <wert>");
        Console.WriteLine("plz <wert>");
        Console.WriteLine("standort <wert>");
        Console.WriteLine("wohnkanton <wert>");
        Console.WriteLine("austritt <wert>");
        Console.WriteLine("agey <wert>");
        Console.WriteLine("aged <wert>");
        Console.WriteLine("ssw <wert>");
        Console.WriteLine("ggw <wert>");
        Console.WriteLine("dmb <wert>");
        Console.WriteLine("freiwilligkeit <wert>");
        Console.WriteLine("diagnose <code,seitigkeit>");
        Console.WriteLine("behandlung <code,seitigkeit,beginn,ambext>");
        Console.WriteLine("op <gln,funktion,zulassung>");
        Console.WriteLine("bewegung <beginn,ende,art,burnr>");
    }

    /// <summary>
    /// Appends the whitespace-separated tokens of one file to input, replacing each "input
    /// &lt;name&gt;" pair by the tokens of that file at the same position. For example, the line
    /// "input b.txt release X" adds b.txt's tokens first and then "release" and "X".
    /// </summary>
    static private void ReadInput(string parent, string path, List<string> input, ISet<string> inputFiles) {
        // remember file that was read so we can warn about recursion:
        string canonicalPath = Path.GetFullPath(path);
        if (inputFiles.Contains(canonicalPath)) {
            Console.WriteLine("ERR: input recursion found in " + parent + ": " + path + " included but was already included");
            Environment.Exit(1);
        }
        inputFiles.Add(canonicalPath);

        // check that file exists:
        if (!Path.Exists(canonicalPath)) {
            Console.WriteLine("ERR: input string " + path + " included in " + parent + " but string not found");
            Environment.Exit(1);
        }

        // A line is skipped when it is blank or when its first non-blank character is '#'. A '#'
        // later in a line is kept as an ordinary token.
        foreach (string line in File.ReadAllLines(canonicalPath, Encoding.UTF8)) {
            if (line.Trim().StartsWith("#")) continue;
            if (line.Trim().Length == 0) continue;
            bool inputFound=false;
            // A line with leading whitespace yields an empty first token. Test ignores it because
            // it matches no option.
            foreach (string arg in Regex.Split(line, @"[ \r\n\t]+")) {
                if (inputFound) {
                    // The parent passed on is the path as written, not the canonical one, so error
                    // messages show the include chain as the user typed it.
                    ReadInput(path, arg, input, inputFiles);
                    inputFound=false;
                } else if (arg=="input") {
                    inputFound=true;
                } else {
                    input.Add(arg);
                }
            }
        }
    }

    /// <summary>
    /// Each value option takes the next token via ++i, so an option given as the last token throws
    /// IndexOutOfRangeException. A later occurrence of a scalar option overwrites an earlier one.
    /// </summary>
    static private void Test(String[] args) {
        string? lic = null;
        string? def = null;
        string? sl = null;
        Grouper? grouper = null;
        Falldaten falldaten = new Falldaten();
        var slSettings = new List<string>();
        var slInputLines = new List<string>();
        var input = new List<string>();
        var inputFiles = new HashSet<string>();
        for (int i = 0; i < args.Length; ++i) {
            if (args[i] == "input") {
                // Only the top level is scanned here. Nested includes are resolved inside
                // ReadInput, and "<args>" names the command line in its messages.
                ReadInput("<args>", args[++i], input, inputFiles);
            } else {
                input.Add(args[i]);
            }
        }
        string release = "";
        bool withLog = false;
        string kantonOverride = "";
        string? outputFilename = null;
        for (int i = 0; i < input.Count; ++i) {
            string arg = input[i];
            if (arg == "output") {
                outputFilename = input[++i];
            } else if (arg == "licfile") {
                lic = input[++i];
                // Creating the grouper here means deffile and slfile given before licfile are
                // recorded for the output but never applied, because grouper is still null at that
                // point.
                grouper = Grouper.Create(lic);
            } else if (arg == "deffile") {
                def = input[++i];
                grouper?.SetDefdir(def);
            } else if (arg == "slfile") {
                sl = input[++i];
                grouper?.SetSldir(sl);
            } else if (arg == "kantonsoverride") {
                kantonOverride = input[++i];
                // A "-" stands for "no override", so that an empty value can be written as a
                // token.
                if (kantonOverride == "-") kantonOverride = "";
            } else if (arg == "with-log") {
                withLog = true;
            } else if (arg == "burnr") {
                falldaten.burnr = input[++i];
            } else if (arg == "plz") {
                falldaten.plz = input[++i];
            } else if (arg == "standort") {
                falldaten.standort = input[++i];
            } else if (arg == "wohnkanton") {
                falldaten.wohnkanton = input[++i];
            } else if (arg == "agey") {
                falldaten.agey = input[++i];
            } else if (arg == "aged") {
                falldaten.aged = input[++i];
            } else if (arg == "ggw") {
                falldaten.ggw = input[++i];
            } else if (arg == "ssw") {
                falldaten.ssw = input[++i];
            } else if (arg == "dmb") {
                falldaten.dmb = input[++i];
            } else if (arg == "freiwilligkeit") {
                falldaten.freiwilligkeit = input[++i];
            } else if (arg == "austritt") {
                falldaten.austritt = input[++i];
            } else if (arg == "release") {
                release = input[++i];
            } else if (arg == "diagnose") {
                // Takes up to three comma-separated fields, which are code, seitigkeit and zusatz.
                // Missing trailing fields become empty strings.
                string[] parts = input[++i].Split(",");
                string code = parts[0];
                string seitigkeit = "";
                if (parts.Length>1) seitigkeit = parts[1];
                string zusatz = "";
                if (parts.Length>2) zusatz = parts[2];
                AddDiagnose(falldaten, code, seitigkeit, zusatz);
            } else if (arg == "behandlung") {
                string[] parts = input[++i].Split(",");
                string code = parts[0];
                string seitigkeit = "";
                if (parts.Length>1) seitigkeit = parts[1];
                string beginn = "";
                if (parts.Length>2) beginn = parts[2];
                string ambext = "";
                if (parts.Length>3) ambext = parts[3];
                AddBehandlung(falldaten, code, seitigkeit, beginn, ambext);
            } else if (arg == "op") {
                // All three fields are required. Fewer fields throw IndexOutOfRangeException,
                // which is not caught.
                string[] parts = input[++i].Split(",");
                string gln = parts[0];
                string funktion = parts[1];
                string zulassung = parts[2];
                AddOp(falldaten, gln, funktion, zulassung);
            } else if (arg == "bewegung") {
                // All four fields are required, as for op.
                string[] parts = input[++i].Split(",");
                string beginn = parts[0];
                string ende = parts[1];
                string art = parts[2];
                string burnr = parts[3];
                AddEpisode(falldaten, beginn, ende, art, burnr);
            } else if (arg == "sl") {
                string value = input[++i];
                string[] parts = value.Split(",");
                string burnr = parts[0];
                string plz = parts[1];
                string standort = parts[2];
                string referenz = parts[3];
                string kanton = parts[4];
                string jahrString = parts[5];

                var slLAs = new List<LA>();
                for (int j=6; j<parts.Length; j++) {
                    string[] laParts = parts[j].Split(":");
                    string la = laParts[0];
                    string validFromString = "01.01.";
                    string validToString = "31.12.";
                    if (laParts.Length > 1) {
                        // An empty from field, as in "x::ddMM", keeps the start-of-year default
                        // while still allowing a to value.
                        if (laParts[1] == "") {
                            validFromString = "01.01.";
                        } else if (laParts[1].Length == 4) {
                            string tag = laParts[1].Substring(0,2);
                            string monat = laParts[1].Substring(2);
                            validFromString = tag +"."+ monat +".";
                        } else {
                            validFromString = laParts[1];
                            if (!validFromString.EndsWith(".")) validFromString += ".";
                        }
                    }
                    if (laParts.Length > 2) {
                        if (laParts[2] == "") {
                            validToString = "31.12.";
                        } else if (laParts[2].Length == 4) {
                            string tag = laParts[2].Substring(0,2);
                            string monat = laParts[2].Substring(2);
                            validToString = tag +"."+ monat +".";
                        } else {
                            validToString = laParts[2];
                            if (!validToString.EndsWith(".")) validToString += ".";
                        }
                    }
                    validFromString += jahrString;
                    validToString += jahrString;
                    // Any entry that fails to parse, including a jahr that is not four digits,
                    // stops the run and shows the offending entry.
                    try {
                        DateOnly validFrom = DateOnly.ParseExact(validFromString, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                        DateOnly validTo = DateOnly.ParseExact(validToString, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                        slLAs.Add(new LA(la, validFrom, validTo));
                    } catch (Exception) {
                        Console.WriteLine("ERR: invalid LA " + parts[j] + " in SL " + value);
                        Environment.Exit(1);
                    }
                }

                // These checks run only after the entries have been parsed, so a malformed entry
                // is reported even when licfile or release is missing.
                if (grouper == null) {
                    Console.WriteLine("ERR: please provide the 'license' option before adding a custom spitalliste using the 'sl' option");
                    Environment.Exit(1);
                }
                if (release == null || release == "") {
                    Console.WriteLine("ERR: please provide the 'release' option before adding a custom spitalliste using the 'sl' option");
                    Environment.Exit(1);
                }
                // The list is registered under the release that is current at this point. The
                // referenz field counts as true only when it is exactly "1".
                grouper.AddSpitalliste(release, burnr, plz, standort, referenz=="1", kanton, slLAs);

                // Builds a readable summary of the form "la|from-to,la|from-to" for the output,
                // then drops the final comma.
                var slLASummary = new StringBuilder();
                foreach (var la in slLAs) {
                    slLASummary.Append(la.splg);
                    slLASummary.Append('|');
                    slLASummary.Append(la.validFrom.ToString("dd.MM.yyyy"));
                    slLASummary.Append('-');
                    slLASummary.Append(la.validTo.ToString("dd.MM.yyy"));
                    slLASummary.Append(',');
                }
                if (slLASummary.ToString().EndsWith(','))slLASummary.Length--;
                slSettings.Add(release +","+ burnr +","+ plz +","+ standort +","+ kanton +","+ referenz +": "+ slLASummary.ToString());
                // The raw value is kept as well, so the output can show both the parsed form and
                // what was typed.
                slInputLines.Add(value);
            }
        }
        // Only a missing release ends the run. Without a license the grouper stays null, every
        // grouper call below is skipped, and the result falls back to an empty Result with -1.
        if (lic == null) {
            Console.WriteLine("ERR: please provide the license using the 'licfile' option");
        }
        if (def == null) {
            Console.WriteLine("ERR: please provide the Definition using the 'deffile' option");
        }
        if (release == "") {
            Console.WriteLine("ERR: please select a release using the 'release' option");
            Environment.Exit(1);
        }
        try {
            // The cache is cleared before the release is set. An exception from either call is
            // reported with its message and ends the run.
            grouper?.ClearCache();
            grouper?.SetRelease(release);
        } catch (Exception e) {
            Console.WriteLine("ERR: " + e.Message);
            Environment.Exit(1);
        }
        grouper?.SetKantonOverride(kantonOverride);
        var result = grouper?.Group(falldaten) ?? new Result("", -1);
        // The log is emptied before printing unless with-log was given, so PrintInfos receives an
        // empty log instead of null.
        if (!withLog && grouper != null) grouper.log.Clear();
        string? kantonWohn = falldaten.wohnkanton;
        // The overriding kanton, when one is set, replaces the patient's wohnkanton for the list
        // lookup.
        if (kantonOverride != null && kantonOverride != "") kantonWohn = kantonOverride;
        var las = grouper?.las.GetList(falldaten.burnr, falldaten.plz, falldaten.standort, kantonWohn);
        if (outputFilename == null) {
            var output = Console.Out;
            Testcase.PrintInfos(output, falldaten, result, release, kantonOverride ?? "", lic, def, sl, slSettings, slInputLines, las, grouper?.log);
            output.Flush();
        } else {
            // The using block disposes the writer, which flushes the file. The console path needs
            // the explicit Flush instead.
            using (var output = new StreamWriter(outputFilename)) {
                Testcase.PrintInfos(output, falldaten, result, release, kantonOverride ?? "", lic, def, sl, slSettings, slInputLines, las, grouper?.log);
            }
        }
    }

    /// <summary>
    /// Empty seitigkeit and zusatz are stored as empty strings, not null. Diagnoses keep the order
    /// in which they were given.
    /// </summary>
    static private void AddDiagnose(Falldaten falldaten, string code, string seitigkeit, string zusatz) {
        var diagnose = new FalldatenDiagnose();
        diagnose.code = code;
        diagnose.seitigkeit = seitigkeit;
        diagnose.zusatz = zusatz;
        falldaten.diagnosen.Add(diagnose);
    }

    /// <summary>
    /// Fields that were not given arrive as empty strings. The order of treatments matters, because
    /// op attaches to the last one.
    /// </summary>
    static private void AddBehandlung(Falldaten falldaten, string code, string seitigkeit, string beginn, string ambext) {
        var behandlung = new FalldatenBehandlung();
        behandlung.code = code;
        behandlung.seitigkeit = seitigkeit;
        behandlung.beginn = beginn;
        behandlung.ambExt = ambext;
        falldaten.behandlungen.Add(behandlung);
    }

    /// <summary>
    /// An op must follow at least one behandlung. It is attached to the most recently added
    /// treatment, and with no treatment yet, indexing Count-1 throws.
    /// </summary>
    static private void AddOp(Falldaten falldaten, string gln, string funktion, string zulassung) {
        var behandlung = falldaten.behandlungen[falldaten.behandlungen.Count-1];
        // The list is created lazily, so treatments without an op keep operateure as null.
        if (behandlung.operateure == null) {
            behandlung.operateure = new List<FalldatenOperateur>();
        }
        var operateur = new FalldatenOperateur();
        operateur.gln = gln;
        operateur.funktion = funktion;
        operateur.zulassung = zulassung;
        behandlung.operateure.Add(operateur);
    }

    /// <summary>
    /// Episodes are stored in input order with the values exactly as given. No date or type checks
    /// are done here.
    /// </summary>
    static private void AddEpisode(Falldaten falldaten, string beginn, string ende, string art, string burnr) {
        var episode = new FalldatenPatientenbewegung();
        episode.beginn = beginn;
        episode.ende = ende;
        episode.art = art;
        episode.burnr = burnr;
        falldaten.bewegungen.Add(episode);
    }
    #endregion
}
