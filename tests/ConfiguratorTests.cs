/*
 * Tests how Configurator finds definitions and hospital lists in folders and zip archives, all
 * built in a temporary directory. Def, Sl and Record build JSON text, and Write and Zip put it on
 * disk under names each test picks. This lets every test control which file names, versions and
 * cantons the lookup must accept or reject. Two tests use the example files of the repository
 * through Repo.Path instead.
 */
using System.IO.Compression;
using System.Text;

namespace splg;

public class ConfiguratorTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts with its own empty temporary
    /// directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The id defaults to the value the definition loader accepts. Passing another id produces a
    /// file that is refused as a definition.
    /// </summary>
    private static string Def(string version, string id = "splg-definition")
    {
        return "{\"id\": \"" + id + "\", \"defversion\": \"" + version
            + "\", \"description_de\": \"\", \"description_fr\": \"\", \"splbs\": []}";
    }

    private static string Sl(string canton, params string[] records)
    {
        // Records are joined verbatim into the lists array, so each must already be a complete
        // JSON object.
        return "{\"id\": \"spitalliste\", \"type\": \"akutsomatik\", \"year\": 2024, \"lists\": ["
            + string.Join(", ", records) + "]}";
    }

    private static string Record(string burnr, string plz, string location, string canton, bool reference, string splg)
    {
        // An empty plz or location is written as an empty string, which lets the fallback tests
        // build records that match only on burnr.
        return "{\"burnr\": \"" + burnr + "\", \"plz\": \"" + plz + "\", \"location\": \"" + location
            + "\", \"canton\": \"" + canton + "\", \"reference\": " + (reference ? "true" : "false")
            + ", \"splgs\": [{\"splg\": \"" + splg + "\"}]}";
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Entries are written in the order given, which the first-match test relies on. Names ending
    /// in .dat are gzip-compressed inside the archive, while others hold plain UTF-8.
    /// </summary>
    private string Zip(string name, params (string entry, string text)[] entries)
    {
        string path = Path.Combine(dir, name);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach ((string entry, string text) in entries)
        {
            using Stream s = zip.CreateEntry(entry).Open();
            using Stream w = entry.EndsWith(".dat") ? new GZipStream(s, CompressionMode.Compress) : s;
            // Disposing w before s flushes the gzip trailer into the entry before the entry stream
            // closes.
            w.Write(Encoding.UTF8.GetBytes(text));
        }
        return path;
    }

    [Fact]
    public void FindDefinitionTakesTheHighestVersionInAFolderAndTheSuffixAsked()
    {
        // Versions 1 and 2 have no suffix, and version 3 carries suffix x. The plain release must
        // yield 2, not 3, because a suffixed file counts only when the release asks for that
        // suffix.
        Write("splg_A_2024_1.json", Def("A_2024_1"));
        Write("splg_A_2024_2.json", Def("A_2024_2"));
        Write("splg_A_2024_3_x.json", Def("A_2024_3_x"));
        Configurator c = Configurator.Create().WithDefinitionsDir(dir);

        Assert.Equal("A_2024_2", c.FindDefinition("A_2024").defVersion);
        Assert.Equal("A_2024_3_x", c.FindDefinition("A_2024_x").defVersion);
        // With no file for 2025 the lookup returns null rather than throwing.
        Assert.Null(c.FindDefinition("A_2025"));
    }

    [Fact]
    public void FindDefinitionTakesTheFirstMatchOfAZipAndReadsDatThroughGzip()
    {
        // The .dat entry comes first and has the lower version. The expected A_2024_1 shows that
        // the first matching entry in an archive wins over a higher version, and that its gzip
        // content is read.
        string zip = Zip("defs.zip", ("splg_A_2024_1.dat", Def("A_2024_1")), ("splg_A_2024_2.json", Def("A_2024_2")));

        Assert.Equal("A_2024_1", Configurator.Create().WithDefinitionsDir(zip).FindDefinition("A_2024").defVersion);
    }

    [Fact]
    public void AWrongDefinitionGivesNullAndAnInvalidReleaseThrows()
    {
        // The file has a definition file name but the id spitalliste. FindDefinition skips it and
        // returns null, while SplgDefinition.Load throws on the same file.
        string file = Write("splg_A_2024_1.json", Def("A_2024_1", "spitalliste"));
        Configurator c = Configurator.Create().WithDefinitionsDir(dir);

        Assert.Null(c.FindDefinition("A_2024"));
        Assert.Equal("Invalid splg-definition format", Assert.Throws<Exception>(() => SplgDefinition.Load(file)).Message);
        // A missing year, a different area letter, the year 2011, a non-numeric year and two
        // suffixes each make FindDefinition throw instead of returning null.
        foreach (string release in new[] { "A", "X_2024", "A_2011", "A_year", "A_2024_x_y" })
        {
            Assert.StartsWith("Invalid release " + release, Assert.Throws<Exception>(() => c.FindDefinition(release)).Message);
        }
    }

    [Fact]
    public void TheExampleDefinitionSortsItsGroupsAndReadsAgeRanges()
    {
        SplgDefinition def = Configurator.Create().WithDefinitionsDir(Repo.Path("example/defs")).FindDefinition("A_2024");

        Assert.Equal(2024, def.GetYear());
        // HER1 is last in the name order but first in the prioritized order, so the two lists are
        // sorted differently.
        Assert.Equal(new[] { "BP", "PAE1", "HER1" }, def.GetSPLGNames());
        Assert.Equal("HER1", def.GetPrioritizedSPLGs()[0].name);
        Assert.Equal(new[] { "Basis" }, def.GetSPLBLabels("de"));
        // The age code key Alter.0.16 is read into the range min_value 0 and max_value 16.
        Code age = def.GetSPLG("PAE1")!.rules["R1"].groups["G1"].codes["Alter.0.16"];
        Assert.Equal((0, 16), (age.min_value, age.max_value));
    }

    [Fact]
    public void FindSpitallistenMergesZipFolderAndCodeListsFilteredByCanton()
    {
        // The third folder file has no list prefix before the area letter, so burnr 333 must not
        // appear. The sl_ prefix of the BE file is accepted.
        string folder = Directory.CreateDirectory(Path.Combine(dir, "sl")).FullName;
        File.WriteAllText(Path.Combine(folder, "Spitalliste_A_2024_111_ZH.json"), Sl("ZH", Record("111", "8000", "", "ZH", false, "BP")));
        File.WriteAllText(Path.Combine(folder, "sl_A_2024_222_BE.json"), Sl("BE", Record("222", "3000", "", "BE", false, "BP")));
        File.WriteAllText(Path.Combine(folder, "A_2024_333.json"), Sl("ZH", Record("333", "8000", "", "ZH", false, "BP")));
        string zip = Zip("sl.zip", ("Spitalliste_A_2024_444_ZH.json", Sl("ZH", Record("444", "8000", "", "ZH", false, "BP"))),
            ("Spitalliste_A_2024_666_ZH.json", Sl("ZH", Record("666", "8000", "", "ZH", false, "BP"))));
        // The zip is registered before the folder, and WithSpitalliste adds burnr 555 in code.
        // Each With call returns the configurator, so the calls chain.
        Configurator c = Configurator.Create().WithSpitallistenDir(zip).WithSpitallistenDir(folder)
            .WithSpitalliste(Bereich.Akutsomatik, 2024, "555", "8000", "", false, "ZH", "BP");

        List<string> all = c.FindSpitallisten("A_2024").spitaeler;
        // The sorted comparison checks the set of sources without depending on their order.
        Assert.Equal(new[] { "111", "222", "444", "555", "666" }, all.Order());
        // Zip archives, every matching entry, load before folders, and lists given in code come last.
        Assert.Equal(("444", "666", "555"), (all[0], all[1], all[4]));
        // The canton suffix keeps only ZH sources, dropping 222 from the BE file, while the ZH
        // list added in code stays.
        Assert.Equal(new[] { "111", "444", "555", "666" }, c.FindSpitallisten("A_2024_ZH").spitaeler.Order());
        // A year with no sources yields an empty hospital list, not null.
        Assert.Empty(c.FindSpitallisten("A_2025").spitaeler);
    }

    [Theory]
    [InlineData("Spitalliste_A_2024_123_ZH.dat", "", true)]
    [InlineData("spitallisten_A_2024_123_ZH.json", "ZH", true)]
    [InlineData("Spitalliste_A_2024_123_ZH.json", "BE", false)]
    [InlineData("Spitalliste_A_2024_123_ZH.JSON", "", false)]
    [InlineData("splg_A_2024_123_ZH.json", "", false)]
    [InlineData("Spitalliste_A_2024_123.json", "", false)]
    [InlineData("Spitalliste_P_2024_123_ZH.json", "", false)]
    [InlineData("Spitalliste_A_2023_123_ZH.json", "", false)]
    [InlineData("Spitalliste_A_2024_x_ZH.json", "", false)]
    public void MatchingFilenameSLAcceptsOnlyListNamesOfTheAreaYearAndCanton(string name, string kanton, bool expected)
    {
        // Both list prefixes and both .dat and .json match, but an upper-case extension does not.
        // The canton must equal the one asked unless none is asked. A missing canton, another area
        // letter, another year or a non-numeric burnr each reject the name.
        Assert.Equal(expected, Configurator.Create().MatchingFilenameSL(Bereich.Akutsomatik, 2024, kanton, name));
    }

    [Fact]
    public void GetListFallsBackFromSiteToPlzToBurnrAndToTheReferenceList()
    {
        // Burnr 111 has two records at different plz and location, 333 has one record, and 222 is
        // the reference record without a plz.
        Write("Spitalliste_A_2024_1_ZH.json", Sl("ZH",
            Record("111", "8000", "01", "ZH", false, "SITE"),
            Record("111", "8001", "", "ZH", false, "PLZ"),
            Record("333", "8000", "", "ZH", false, "BURNR"),
            Record("222", "", "", "ZH", true, "REF")));
        Spitalliste sl = Configurator.Create().WithSpitallistenDir(dir).FindSpitallisten("A_2024");

        // Burnr, plz and location 01 all match, so the site record answers.
        Assert.Equal("SITE", sl.GetList("111", "8000", "01", "ZH")![0].splg);
        // No record has location 02, so the lookup falls back to burnr with plz 8001.
        Assert.Equal("PLZ", sl.GetList("111", "8001", "02", "ZH")![0].splg);
        // Plz 9999 matches no record of 333, so its only burnr record answers.
        Assert.Equal("BURNR", sl.GetList("333", "9999", "", "ZH")![0].splg);
        // Two records of burnr 111 share its burnr key, which then allows nothing.
        Assert.Empty(sl.GetList("111", "9999", "", "ZH")!);
        // Burnr 222 is asked with plz 8000 and canton BE, which its record does not carry, and the
        // reference record still answers.
        Assert.Equal("REF", sl.GetList("222", "8000", "", "BE")![0].splg);
        // A burnr with no record yields null, unlike the empty list returned for the shared burnr
        // key of 111.
        Assert.Null(sl.GetList("444", "8000", "", "ZH"));
    }
}
