/*
 * Tests that Grouper.SetRelease loads definitions and lists from the example folders and then
 * refuses to group without a valid licence. It also checks that a licence is refused for another
 * major version, module or year. Each instance points at a licence path in its own temporary
 * directory, which a test either leaves absent or fills with text.
 */
namespace splg;

public class GrouperTests
{
    private readonly string lic = Path.Combine(Directory.CreateTempSubdirectory().FullName, "grouper.lic");

    private Grouper Create()
    {
        Grouper grouper = Grouper.Create(lic);
        grouper.SetDefdir(Repo.Path("example/defs"));
        grouper.SetSldir(Repo.Path("example/sl"));
        return grouper;
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not a licence")]
    public void SetReleaseLoadsTheReleaseAndThenRefusesWithoutALicence(string? content)
    {
        if (content != null)
        {
            File.WriteAllText(lic, content);
        }
        Grouper grouper = Create();

        Assert.StartsWith("License", Assert.Throws<Exception>(() => grouper.SetRelease("A_2024")).Message);
        // The licence error comes after loading, so the single example list file is already
        // recorded.
        Assert.EndsWith("Spitalliste_A_2024_12345_ZH.json", Assert.Single(grouper.las.filenames));
        Assert.Equal("Invalid release A_2030, no def found", Assert.Throws<Exception>(() => grouper.SetRelease("A_2030")).Message);
    }

    [Theory]
    [InlineData("[\"Grouper_Akutsomatik\"]", 99, 2024, "version")]
    [InlineData("[\"Grouper_Psychiatrie\"]", 0, 2024, "module")]
    [InlineData("[\"Grouper_Akutsomatik\"]", 0, 2023, "year")]
    public void ALicenceIsRefusedForAnotherVersionModuleOrYear(string modules, int major, int year, string reason)
    {
        // A major of 0 stands for the current major version, so the module and year rows differ
        // from a valid licence only in the field they test.
        File.WriteAllText(lic, "{\"type\": \"Interne_Lizenz\", \"modules\": " + modules + ", \"major\": "
            + (major == 0 ? Version.GetMajor() : major) + ", \"year_from\": " + year + ", \"year_to\": " + year + "}");

        string message = Assert.Throws<Exception>(() => Create().SetRelease("A_2024")).Message;
        Assert.StartsWith("License", message);
        Assert.Contains(reason, message);
    }
}
