/*
 * Reads a catalogue document, from plain JSON or gzip, into a tree of blocks, groups, rules, rule
 * groups and codes, where each child points back to its parent. After loading, Update flattens all
 * groups of all blocks into one dictionary keyed by name, and the lookup, sorting and name-list
 * methods read from it. Every level is stored in a dictionary keyed by name, so a later entry with
 * the same name replaces an earlier one. Code parsing also derives numeric ranges from AD code
 * names.
 */
using System.IO.Compression;

namespace splg
{
    public class SplgDefinition
    {
        /// <summary>
        /// Also the source of GetYear: its second '_'-separated part must be a number.
        /// </summary>
        public string defVersion = "";
        public string? baseVersion;
        public int icdYear;
        public int chopYear;
        public int adYear;
        public string? descriptionDE;
        public string? descriptionFR;
        public Dictionary<string, SPLB> splbs = [];
        /// <summary>
        /// Flat index built by Update from splbs. It goes stale if splbs changes until Update is
        /// called again.
        /// </summary>
        public Dictionary<string, SPLG> splgs = [];

        // Load a definition from a json file 
        public static SplgDefinition Load(string file)
        {
            // A ".json" suffix, in any case, means plain UTF-8 JSON; any other name is read as
            // gzip-compressed JSON.
            if (file.ToLower().EndsWith(".json"))
            {
                using var sr = new System.IO.StreamReader(System.IO.File.OpenRead(file), System.Text.Encoding.UTF8);
                return FromJSON(new JsonParser(sr).ParseObject());
            }
            else
            {
                using var sr = new System.IO.StreamReader(new GZipStream(System.IO.File.OpenRead(file), CompressionMode.Decompress), System.Text.Encoding.UTF8);
                return FromJSON(new JsonParser(sr).ParseObject());
            }

        }

        public static SplgDefinition Load(System.IO.StreamReader reader)
        {
            return FromJSON(new JsonParser(reader).ParseObject());
        }

        // Create a definition from a JSON stream
        private static SplgDefinition FromJSON(JsonObject obj)
        {
            SplgDefinition sd = new();

            // The "id" check runs before any field is read; a mismatch throws instead of returning
            // a partial definition.
            if (obj.GetString("id", "") != "splg-definition")
            {
                throw new Exception("Invalid splg-definition format");
            }

            sd.defVersion = obj.GetString("defversion");
            // Left null when the entry is absent, unlike the descriptions, which are read without
            // a default.
            sd.baseVersion = obj.HasEntry("baseversion") ? obj.GetString("baseversion") : null;
            sd.icdYear = obj.GetInt("icd_year", 0);
            sd.chopYear = obj.GetInt("chop_year", 0);
            sd.adYear = obj.GetInt("ad_year", 0);
            sd.descriptionDE = obj.GetString("description_de");
            sd.descriptionFR = obj.GetString("description_fr");

            foreach (JsonValue item in obj.GetList("splbs"))
            {
                SPLB splb = SPLB.FromJSON(item.AsObject(), sd);
                sd.splbs[splb.name] = splb;
            }
            // Must run after all blocks are added; otherwise splgs stays empty and every lookup
            // fails.
            sd.Update();
            return sd;
        }


        public SplgDefinition()
        { }

        private SplgDefinition(string defVersion)
        {
            this.defVersion = defVersion;
        }

        // Build internal data structures
        public void Update()
        {
            // The index is cleared and rebuilt, so deleted groups disappear. A group name that
            // occurs in two blocks keeps the one from the block enumerated last.
            splgs.Clear();
            foreach (SPLB splb in splbs.Values)
            {
                foreach (SPLG splg in splb.splgs.Values)
                {
                    splgs[splg.name] = splg;
                }
            }
        }

        // overall interface to support older code

        // Get SPLG by name from the Dictionaries
        public SPLG? GetSPLG(string splg)
        {
            // The indexer throws KeyNotFoundException for an unknown name; only null returns null.
            return splg == null ? null : splgs[splg];
        }

        // Get flat list of all SPLGs
        public List<SPLG> GetAllSPLGs()
        {
            List<SPLG> l = [];
            foreach (SPLG splg in splgs.Values)
            {
                l.Add(splg);
            }
            return l;
        }

        // Get all SPLGs sorted by sort order
        public List<SPLG> GetSortedSPLGs()
        {
            // Uses OrderBy, a stable sort, so groups with equal sort values (999 when missing)
            // keep their index order.
            return [.. GetAllSPLGs().OrderBy(x => x.sort)];
        }

        // Get SPLGs sorted by priority
        public List<SPLG> GetPrioritizedSPLGs()
        {
            return [.. GetAllSPLGs().OrderBy(x => x.priority)];
        }

        public List<string> GetSPLGNames()
        {
            // "BP" always comes first. Other display values follow in sort order, skipping "BP" so
            // it appears only once; repeated display values from different groups are kept.
            List<string> splgNames = ["BP"];
            foreach (SPLG s in GetSortedSPLGs())
            {
                if (s.display != "BP")
                {
                    splgNames.Add(s.display);
                }
            }
            return splgNames;
        }

        // generally used in the GUI to display the SPLBs
        public List<string> GetSPLBLabels(string language)
        {
            // One label per block in the dictionary's enumeration order. Only "fr" selects French;
            // any other language gives German.
            List<string> labels = [];
            foreach (SPLB splb in splbs.Values)
            {
                if (language == "fr")
                {
                    labels.Add(splb.labelFR);
                }
                else
                {
                    labels.Add(splb.labelDE);
                }
            }
            return labels;
        }

        public override string ToString()
        {
            return defVersion;
        }

        public int GetYear()
        {
            // For example, defVersion "X_2024_1" gives 2024. A version without '_' throws
            // IndexOutOfRangeException, and a non-numeric part throws FormatException.
            return int.Parse(defVersion.Split('_')[1]);
        }


    }

    public class SPLB
    {
        public SplgDefinition? splgDefinition;

        public string name = "";
        public int sort;
        public string labelDE = "";
        public string descriptionDE = "";
        public string labelFR = "";
        public string descriptionFR = "";

        public Dictionary<string, SPLG> splgs = new();

        public override string ToString()
        {
            return name + " " + labelDE;
        }

        public static SPLB FromJSON(JsonObject obj, SplgDefinition splgDefinition)
        {
            SPLB splb = new();
            splb.splgDefinition = splgDefinition;
            splb.name = obj.GetString("name");
            // Missing sort values default to 999, which places such blocks last.
            splb.sort = obj.GetInt("sort", 999);
            splb.labelDE = obj.GetString("label_de");
            splb.labelFR = obj.GetString("label_fr");
            splb.descriptionDE = obj.GetString("description_de");
            splb.descriptionFR = obj.GetString("description_fr");
            foreach (JsonValue item in obj.GetList("splgs"))
            {
                SPLG splg = SPLG.FromJSON(item.AsObject(), splb);
                splb.splgs[splg.name] = splg;
            }

            return splb;
        }
    }

    /// <summary>
    /// One service group: age limits of -1 mean none were given, and each rule in rules can qualify
    /// a case for this group.
    /// </summary>
    public class SPLG
    {
        public SPLB? splb;

        public string name = "";

        // The value shown in the results for cumulative groupings (formerly "label")
        // defaults to the splg name
        public string display = "";

        public int sort;

        // just used for cumulative groupings
        public int priority;
        public string labelDE = "";
        public string notesDE = "";
        public string labelFR = "";
        public string notesFR = "";
        public int mfz_spital;
        public int mfz_operateur;
        public int min_alter;
        public int max_alter;
        public bool icd_only;
        public string validFrom = "0101";
        public string validTo = "3112";

        // List of incompatible SPLGs. Not yet used.
        public HashSet<string> excludes = [];

        // Show in quer screen
        public bool quer;
        public bool avs;
        // Show height in chart [1-6]
        public int heightDE;  // Height of the bar in a German-language chart
        public int heightFR;  // Height of the bar in a French-language chart

        /// <summary>
        /// Keyed by rule name; a second rule with the same name in the JSON replaces the first.
        /// </summary>
        public Dictionary<string, Rule> rules = new();

        private Rule? GetRule(string rulename)
        {
            foreach (Rule rule in rules.Values)
            {
                if (rule.name == rulename)
                {
                    return rule;
                }
            }
            return null;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new(name);
            // The name is padded to 10 characters so labels line up; a longer name is not
            // truncated.
            while (sb.Length < 10)
            {
                sb.Append(' ');
            }
            sb.Append(labelDE);
            return sb.ToString();
        }
        public static SPLG FromJSON(JsonObject obj, SPLB splb)
        {
            SPLG splg = new();
            splg.splb = splb;
            splg.name = obj.GetString("name");
            // When "display" is missing, the group's own name is used, so GetSPLGNames always has
            // a value.
            splg.display = obj.GetString("display", splg.name);
            splg.sort = obj.GetInt("sort", 999);
            // Priority defaults to 999, so groups without one sort last in GetPrioritizedSPLGs.
            splg.priority = obj.GetInt("priority", 999);
            splg.mfz_spital = obj.GetInt("mfzs", 0);
            splg.mfz_operateur = obj.GetInt("mfzo", 0);
            splg.icd_only = obj.GetBool("icd_only", false);
            splg.quer = obj.GetBool("quer", false);
            splg.min_alter = obj.GetInt("min_alter", -1);
            splg.max_alter = obj.GetInt("max_alter", -1);
            splg.labelDE = obj.GetString("label_de");
            splg.labelFR = obj.GetString("label_fr");
            splg.notesDE = obj.GetString("notes_de");
            splg.notesFR = obj.GetString("notes_fr");
            splg.heightDE = obj.GetInt("height_de", -1);
            splg.heightFR = obj.GetInt("height_fr", -1);
            splg.validFrom = obj.GetString("valid_from", "0101");
            // Dates are four-digit strings; when absent, the range covers "0101" to "1231".
            splg.validTo = obj.GetString("valid_to", "1231");
            splg.avs = obj.GetBool("avs", false);
            // "excludes" is optional, unlike "rules", which is read without this check.
            if (obj.HasEntry("excludes"))
            {
                foreach (JsonValue item in obj.GetList("excludes"))
                {
                    splg.excludes.Add(item.AsString().value);
                }
            }

            foreach (JsonValue item in obj.GetList("rules"))
            {
                Rule rule = Rule.FromJSON(item.AsObject(), splg);
                splg.rules[rule.name] = rule;
            }

            return splg;
        }
    }

    public class Rule
    {
        public SPLG? splg;

        public string name = "";
        public int minGroupsRequired;
        public bool hd;
        public bool icd_only;
        // In fact is treated the same as icd_only, but needs a chop catalogue
        public bool needs_chop;
        // Unused
        public bool stop_splg;
        public Dictionary<string, Group> groups = new();

        private Group? GetGroup(string groupname)
        {
            foreach (Group group in groups.Values)
            {
                if (group.name == groupname)
                {
                    return group;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts only groups with neither stop flag, so stop groups do not add to the number of
        /// groups that count toward a match.
        /// </summary>
        private int GetEffectiveGroupCount()
        {
            int c = 0;
            foreach (Group g in groups.Values)
            {
                if (!g.stop && !g.stopIfHD)
                {
                    c++;
                }
            }
            return c;
        }

        public override string ToString()
        {
            return name + " " + minGroupsRequired + (hd ? " hd" : "") + (icd_only ? " icd-only" : "") + (needs_chop ? " needs-chop" : "") + (stop_splg ? " stop-splg" : "");
        }

        public static Rule FromJSON(JsonObject obj, SPLG splg)
        {
            Rule rule = new();
            rule.splg = splg;
            rule.name = obj.GetString("name");
            // When absent, one matching group is enough for the rule.
            rule.minGroupsRequired = obj.GetInt("min_groups_required", 1);
            rule.hd = obj.GetBool("hd", false);
            rule.icd_only = obj.GetBool("icd_only", false);
            rule.needs_chop = obj.GetBool("needs_chop", false);
            rule.stop_splg = obj.GetBool("stop_splg", false);

            foreach (JsonValue item in obj.GetList("groups"))
            {
                Group group = Group.FromJSON(item.AsObject(), rule);
                rule.groups[group.name] = group;
            }

            return rule;
        }
    }

    public class Group
    {
        public Rule? rule;

        public string name = "";

        /// <summary>
        /// Read from "stop". Like stopIfHD, it removes the group from the count in
        /// GetEffectiveGroupCount.
        /// </summary>
        public bool stop;           // New: stop if at least one code is matched
        public bool stopIfHD;       // Stop only when HD present (old: stop in all cases)
        public int minCodesRequired;

        public bool needsBilateral;
        public bool hdGroup;
        public bool mustGroup;

        public Dictionary<string, Code> codes = new();

        public override string ToString()
        {
            return name + " " + minCodesRequired + (stop ? " stop" : "") + (stopIfHD ? " stop-if-hd" : "") + (mustGroup ? " must-group" : "") + (hdGroup ? " hd-group" : "") + (needsBilateral ? " bilateral" : "");
        }

        public static Group FromJSON(JsonObject obj, Rule rule)
        {
            Group group = new();
            group.rule = rule;
            group.name = obj.GetString("name");
            // When absent, one matching code is enough for the group.
            group.minCodesRequired = obj.GetInt("min_codes_required", 1);
            group.stop = obj.GetBool("stop", false);
            group.stopIfHD = obj.GetBool("stop_if_hd", false);
            group.needsBilateral = obj.GetBool("need_bilateral", false);
            group.hdGroup = obj.GetBool("hd_group", false);
            group.mustGroup = obj.GetBool("must_group", false);

            foreach (JsonValue item in obj.GetList("codes"))
            {
                Code code = Code.FromJSON(item.AsObject(), group);
                group.codes[code.name] = code;
            }

            return group;
        }
    }

    public class Code : IComparable<Code>
    {
        public Group? group;

        public CatalogType catalogType;
        public string name = "";  // Long names are possible
        /// <summary>
        /// Derived in FromJSON from the dot-separated parts of an AD code name; they stay -1 for
        /// other catalogues.
        /// </summary>
        public int min_value = -1, max_value = -1;  // For AD only
        public bool lc;
        public bool mfzo;
        public bool mfzs;
        public bool nnb;
        public int min_alter;
        public int max_alter;
        public string notes = "";

        public override string ToString()
        {
            System.Text.StringBuilder sb = new();

            sb.Append(catalogType);
            // The catalogue type is padded to 4 characters, and the name is padded so the flags
            // start at column 15.
            while (sb.Length < 4)
            {
                sb.Append(' ');
            }
            sb.Append(' ');
            sb.Append(name);
            while (sb.Length < 15)
            {
                sb.Append(' ');
            }
            if (mfzs)
            {
                sb.Append(" mfzs");
            }
            if (mfzo)
            {
                sb.Append(" mfzo");
            }
            if (lc)
            {
                sb.Append(" lc");
            }
            if (nnb)
            {
                sb.Append(" nnb");
            }

            return sb.ToString();
        }

        public static Code FromJSON(JsonObject obj, Group group)
        {
            Code code = new();
            code.group = group;
            // Enum.Parse is case-sensitive and throws for a catalogue name that is not in
            // CatalogType.
            code.catalogType = Enum.Parse<CatalogType>(obj.GetString("catalog"));
            code.name = obj.GetString("name");
            code.lc = obj.GetBool("lc", false);
            code.mfzo = obj.GetBool("mfzo", false);
            code.mfzs = obj.GetBool("mfzs", false);
            code.nnb = obj.GetBool("nnb", false);
            code.min_alter = obj.GetInt("min_alter", -1);
            code.max_alter = obj.GetInt("max_alter", -1);

            if (code.catalogType == CatalogType.AD)
            {
                // For "X.5.10" the range is 5 to 10. For "X.5" it is 5 to 6, since max is min + 1.
                // A name without a dot throws IndexOutOfRangeException, and a non-numeric part
                // throws FormatException.
                string[] parts = code.name.Split('.');
                if (parts.Length >= 3)
                {
                    code.min_value = int.Parse(parts[1]);
                    code.max_value = int.Parse(parts[2]);
                }
                else
                {
                    code.min_value = int.Parse(parts[1]);
                    code.max_value = code.min_value + 1;
                }
            }

            code.notes = obj.GetString("notes", "");

            return code;
        }

        int IComparable<Code>.CompareTo(Code? other)
        {
            // Sorts first by catalogue type, then by name using the culture-sensitive string
            // comparison.
            int result = catalogType.CompareTo(other?.catalogType);
            if (result == 0)
            {
                result = name.CompareTo(other?.name);
            }
            return result;
        }
    }
}
