/*
 * Builds, for one service area and year, a table that maps keys of the form
 * burnr_plz_standort_kanton_flag to the service-group entries a hospital may provide, loading it
 * from JSON records or semicolon-separated legacy lines. Both loaders also fill the lists of
 * hospital numbers and sites. All files passed to one instance merge into the same table, and the
 * first record for a local key wins. Queries try six keys, from the most to the least specific,
 * checking the cantonal key before the reference key at each level, and answer from the first list
 * found.
 */
using System.Text.RegularExpressions;
using System.Collections;

namespace splg
{
    /// <summary>
    /// Enumerating an instance yields the keys of las, not hospital numbers or service-group names.
    /// </summary>
    public class Spitalliste : IEnumerable<string>
    {
        public List<string> filenames = [];
        /// <summary>
        /// Key is burnr_plz_standort_kanton_flag, where flag is 1 for a reference list. A local key
        /// and its reference key can hold the same list instance, so adding to one also changes the
        /// other.
        /// </summary>
        public Dictionary<string, List<LA>> las = [];
        /// <summary>
        /// Distinct hospital numbers in load order; Contains checks keep it free of duplicates.
        /// </summary>
        public List<string> spitaeler = [];
        /// <summary>
        /// Distinct sites: burnr_plz, plus _standort in JSON or -zusatz in legacy files.
        /// </summary>
        public List<string> standorte = [];
        public Bereich bereich;
        /// <summary>
        /// Default year for HasLA without a date and for the legacy validity dates; each JSON file
        /// overwrites it with its "year" field.
        /// </summary>
        public int year;

        // Load from single file (JSON or legacy)
        public static Spitalliste Load(string spitalliste, Bereich bereich, int year)
        {
            return Load(new List<string>() { spitalliste }, bereich, year);
        }

        
        // Load from StreamReader
        public static Spitalliste Load(System.IO.StreamReader reader, Bereich bereich, int year, string filename)
        {
            // The year and bereich passed in are replaced by the JSON "type" and "year" fields
            // (year defaults to 1970), so they matter only if parsing fails.
            Spitalliste sl = new()
            {
                year = year,
                bereich = bereich,
                filenames = { filename }
            };
            sl.FromJSON(new JsonParser(reader).ParseObject());
            return sl;
        }


        // Load from multiple files (JSON and/or legacy)
        public static Spitalliste Load(List<string> spitallisten, Bereich bereich, int year)
        {
            Spitalliste sl = new()
            {
                bereich = bereich,
                year = year
            };
            // Files are read in order into one table, so a local key already filled by an earlier
            // file is kept. Each JSON file also resets bereich and year.
            foreach (string file in spitallisten)
            {
                // The case-insensitive ".json" suffix picks the loader; any other name is read as
                // a legacy text file.
                if (file.ToLower().EndsWith(".json"))
                {
                    sl.FromJSON(file);
                }
                else
                {
                    sl.FromLegacy(file);
                }
                // The name is recorded only after a successful load, so a file that throws is not
                // listed.
                sl.filenames.Add(file);
            }
            return sl;
        }

        // Load additional data (rebuild support)
        public void LoadAdditional(string spitalliste)
        {
            FromJSON(spitalliste);
            filenames.Add(spitalliste);
        }

        public void LoadAdditional(System.IO.StreamReader reader, string filename)
        {
            FromJSON(new JsonParser(reader).ParseObject());
            filenames.Add(filename);
        }

        // JSON loading
        private void FromJSON(string file)
        {
            using var sr = new System.IO.StreamReader(System.IO.File.OpenRead(file), System.Text.Encoding.UTF8);
            FromJSON(new JsonParser(sr).ParseObject());
        }

        /// <summary>
        /// The "id" check runs before any field is read, so a wrong document leaves the table
        /// unchanged.
        /// </summary>
        public void FromJSON(JsonObject obj)
        {
            if (obj.GetString("id", "") != "spitalliste")
            {
                throw new Exception("Invalid spitalliste format");
            }

            string typeStr = obj.GetString("type", "akutsomatik");
            bereich = typeStr switch
            {
                "akutsomatik" => Bereich.Akutsomatik,
                "rehabilitation" => Bereich.Rehabilitation,
                "psychiatrie" => Bereich.Psychiatrie,
                _ => Bereich.Akutsomatik
            };

            // Year must be set before the loop because the validity dates below append it.
            year = obj.GetInt("year", 1970);

            foreach (JsonValue item in obj.GetList("lists"))
            {
                JsonObject record = item.AsObject();
                string burnr = record.GetString("burnr");
                string plz = record.GetString("plz", "");
                string standort = record.GetString("location", "");
                bool reference = record.GetBool("reference", false);
                string kanton = record.GetString("canton");

                string localKey = Key(burnr, plz, standort, kanton, reference);
                List<LA> localSplgs = [];

                foreach (JsonValue splgItem in record.GetList("splgs"))
                {
                    JsonObject splgRecord = splgItem.AsObject();
                    string splgValue = splgRecord.GetString("splg");
                    // Dates are stored as "dd.MM." and completed with the year: "15.03." with year
                    // 2024 gives 15.03.2024. A missing field means 1 January or 31 December of
                    // that year.
                    DateOnly validFrom = DateOnly.ParseExact(splgRecord.GetString("valid_from", "01.01.") + year, "dd.MM.yyyy");
                    DateOnly validTo = DateOnly.ParseExact(splgRecord.GetString("valid_to", "31.12.") + year, "dd.MM.yyyy");
                    localSplgs.Add(new(splgValue, validFrom, validTo));
                }

                // The reference key (without plz/standort)
                string referenceKey = Key(burnr, "", "", kanton, reference);
                // When plz and standort are empty, the reference key equals the local key and only
                // the local entry is written.
                if (referenceKey != localKey)
                {
                    if (!las.ContainsKey(referenceKey))
                    {
                        las[referenceKey] = localSplgs;
                    }
                    else
                    {
                        // A second record with the same reference key replaces the shared
                        // reference entry with an empty list, so that fallback then allows
                        // nothing.
                        las[referenceKey] = [];
                    }
                }
                // The first record for a local key wins, both within a file and across files.
                if (!las.ContainsKey(localKey))
                {
                    las[localKey] = localSplgs;
                }

                if (!spitaeler.Contains(burnr))
                {
                    spitaeler.Add(burnr);
                }
                string standortkey = burnr + "_" + plz;
                if (standort != "")
                {
                    standortkey += "_" + standort;
                }
                if (!standorte.Contains(standortkey))
                {
                    standorte.Add(standortkey);
                }
            }
        }


        // Legacy loading
        private void FromLegacy(string file)
        {
            // The file name supplies the year. "SpitallisteXY_20240101.dat" gives year 2024 from
            // the first four characters of the date part. Without a match, bereich and year keep
            // their earlier values.
            var match = Regex.Match(file, @"Spitalliste(..)_([0-9.]+)\.dat", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                bereich = Bereich.Akutsomatik;
                string datum = match.Groups[2].Value;
                year = int.Parse(datum[..4]);
            }

            // Legacy files are read as Latin-1, not UTF-8.
            using var sr = new System.IO.StreamReader(System.IO.File.OpenRead(file), System.Text.Encoding.Latin1);
            string? line = sr.ReadLine();
            while (line != null)
            {
                line = line.Trim();
                if (line != "")
                {
                    // Each non-empty line needs at least four fields: burnr; plz[-zusatz];
                    // reference flag; canton. Every field after these names one service group.
                    string[] items = line.Split(';');
                    string burnr = items[0];
                    string plz = items[1];
                    string plz_zusatz = "";
                    // A plz such as "8000-2" is split into plz "8000" and zusatz "2". The zusatz
                    // then takes the site's place in the key.
                    if (plz.IndexOf('-') != -1)
                    {
                        string[] plzParts = plz.Split('-');
                        plz = plzParts[0];
                        plz_zusatz = plzParts[1];
                    }
                    // Only the exact text "1" marks a reference list; any other value makes it
                    // local.
                    bool reference = items[2] == "1";
                    string kanton = items[3];

                    List<LA> localSplgs = [];
                    for (int i = 4; i < items.Length; i++)
                    {
                        string splg = items[i];
                        LA? la = null;
                        // An entry such as "X-0103-3006" gives group X, valid from 01.03 to 30.06
                        // of the year. A date part that is not exactly four characters long leaves
                        // the date set by the LA constructor unchanged.
                        if (splg.IndexOf('-') != -1)
                        {
                            string[] splgParts = splg.Split('-');
                            splg = splgParts[0];
                            la = new(splg, year);
                            if (splgParts.Length > 1)
                            {
                                string date = splgParts[1];
                                if (date.Length == 4)
                                {
                                    date = date[..2] + "." + date[2..] + "." + year;
                                    la.validFrom = DateOnly.ParseExact(date, "dd.MM.yyyy");
                                }
                            }
                            if (splgParts.Length > 2)
                            {
                                string date = splgParts[2];
                                if (date.Length == 4)
                                {
                                    date = date[..2] + "." + date[2..] + "." + year;
                                    la.validTo = DateOnly.ParseExact(date, "dd.MM.yyyy");
                                }
                            }
                        }
                        else
                        {
                            la = new(splg, year);
                        }
                        localSplgs.Add(la);
                    }

                    // Unlike FromJSON, the local entry is written before the reference entry. The
                    // duplicate rules are the same.
                    string localKey = Key(burnr, plz, plz_zusatz, kanton, reference);
                    if (!las.ContainsKey(localKey))
                    {
                        las[localKey] = localSplgs;
                    }
                    // also add reference list
                    string referenceKey = Key(burnr, "", "", kanton, reference);
                    if (referenceKey != localKey)
                    {
                        if (!las.ContainsKey(referenceKey))
                        {
                            las[referenceKey] = localSplgs;
                        }
                        else
                        {
                            las[referenceKey] = [];
                        }
                    }

                    if (!spitaeler.Contains(burnr))
                    {
                        spitaeler.Add(burnr);
                    }

                    // Legacy sites join plz and zusatz with '-', whereas JSON sites use '_'.
                    if (plz_zusatz == "")
                    {
                        if (!standorte.Contains(burnr + "_" + plz))
                        {
                            standorte.Add(burnr + "_" + plz);
                        }
                    }
                    else
                    {
                        if (!standorte.Contains(burnr + "_" + plz + "-" + plz_zusatz))
                        {
                            standorte.Add(burnr + "_" + plz + "-" + plz_zusatz);
                        }
                    }

                }
                line = sr.ReadLine();
            }
        }

        public ListState GetStatus(string burnr, string plz, string wohnkanton)
        {
            return GetStatus(burnr, plz, "", wohnkanton);
        }

        public ListState GetStatus(string burnr, string plz, string standort, string wohnkanton)
        {
            // Only the cantonal key with the full site is checked. There is no fallback to shorter
            // keys as in GetList.
            if (las.ContainsKey(Key(burnr, plz, standort, wohnkanton, false)))
            {
                return ListState.LOCAL_LIST_EXISTS;
            }
            // A reference list is matched on burnr, plz and site only, and the patient's canton is
            // ignored.
            if (las.ContainsKey(Referenz_key(burnr, plz, standort)))
            {
                return ListState.REFERENCE_LIST_EXISTS;
            }
            return ListState.NO_LIST_EXISTS;
        }

        public List<LA>? GetList(string burnr, string plz, string standort, string wohnkanton)
        {
            // Fallback order: cantonal key with site, then reference key with site. The same two
            // keys follow with plz only, then with the hospital number only.
            string key = Key(burnr, plz, standort, wohnkanton, false);
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, plz, standort);
            }
            if (!las.ContainsKey(key))
            {
                key = Key(burnr, plz, "", wohnkanton, false);
            }
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, plz, "");
            }
            if (!las.ContainsKey(key))
            {
                key = Key(burnr, "", "", wohnkanton, false);
            }
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, "", "");
            }
            if (!las.ContainsKey(key))
            {
                return null;
            }

            return las[key];
        }

        public bool HasLA(string burnr, string plz, string standort, string wohnkanton, string splg, DateOnly date)
        {
            string key = Key(burnr, plz, standort, wohnkanton, false);
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, plz, standort);
            }
            if (!las.ContainsKey(key))
            {
                key = Key(burnr, plz, "", wohnkanton, false);
            }
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, plz, "");
            }
            if (!las.ContainsKey(key))
            {
                key = Key(burnr, "", "", wohnkanton, false);
            }
            if (!las.ContainsKey(key))
            {
                key = Referenz_key(burnr, "", "");
            }
            if (!las.ContainsKey(key))
            {
                return false;
            }

            List<LA> splgs = las[key];
            foreach (LA la in splgs)
            {
                if (la.splg == splg && la.IsValid(date))
                {
                    return true;
                }
            }
            // On a second pass, any group starting with "BP", and "NLG", is accepted when the list
            // holds plain "BP". For example, "BP1" is allowed if "BP" is listed and valid on that
            // date.
            if (splg.StartsWith("BP") || splg == "NLG")
            {
                splg = "BP";
            }
            foreach (LA la in splgs)
            {
                if (la.splg == splg && la.IsValid(date))
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasLA(string burnr, string plz, string standort, string wohnkanton, string splg)
        {
            // With no date given, the check uses 1 January of the list year.
            DateOnly date = DateOnly.ParseExact("01.01." + year, "dd.MM.yyyy");
            return HasLA(burnr, plz, standort, wohnkanton, splg, date);

        }



        // Key helpers
        private string Key(string burnr, string plz, string standort, string kanton, bool referenz)
        {
            // Local keys are always built with flag 0 in queries, so a reference entry is found
            // only through Referenz_key.
            return burnr + "_" + plz + "_" + standort + "_" + kanton + "_" + (referenz ? "1" : "0");
        }

        private string Referenz_key(string burnr, string plz, string standort)
        {
            // Linear scan over all keys, returning the first match in dictionary order and
            // ignoring the canton. It returns an empty string when no reference key matches.
            foreach (string key in las.Keys)
            {
                string[] parts = key.Split('_');
                if (parts[0] == burnr && parts[1] == plz && parts[2] == standort && parts[4] == "1")
                {
                    return key;
                }
            }
            return "";
        }

        public void AddLA(string key, string splg)
        {
            AddLA(key, new LA(splg));
        }

        /// <summary>
        /// Creates the list on first use. If the key shares its list instance with a reference key,
        /// that entry grows too.
        /// </summary>
        public void AddLA(string key, LA la)
        {
            if (!las.ContainsKey(key))
            {
                las[key] = [];
            }
            las[key].Add(la);
        }

        public List<LA> Get(string las_key)
        {
            // Throws KeyNotFoundException for an unknown key; GetList offers a lookup with
            // fallbacks instead.
            return las[las_key];
        }

        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            return las.Keys.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return las.Keys.GetEnumerator();
        }
    }

}
