/*
 * Runs the testcase program as a separate process and checks its output and exit code. WriteInput
 * writes a case file that names a release and includes a second file holding the case data. This
 * exercises nested input, comments and several options on one line. CaseLines holds the record
 * lines the program must print for that case.
 */
namespace splg;

public class TestcaseProgramTests
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Single-value fields are padded to a fixed column, while diagnose, behandlung, op and
    /// bewegung are followed by one space.
    /// </summary>
    private static readonly string[] CaseLines =
    [
        "burnr           12345", "plz             8000", "wohnkanton      ZH", "austritt        20240315",
        "agey            45", "diagnose I2510", "behandlung 361011,,20240310", "op 7601,1,1", "bewegung 20240308,20240315,1,12345",
    ];

    private void WriteInput()
    {
        File.WriteAllText(Path.Combine(dir, "case.txt"), "# the case\nrelease A_2024\ninput more.txt\n");
        // One line carries two options, and an indented comment must be skipped like a top-level
        // one.
        File.WriteAllText(Path.Combine(dir, "more.txt"), "burnr 12345 plz 8000\n  # indented comment\nwohnkanton ZH\n"
            + "austritt 20240315\nagey 45\ndiagnose I2510\nbehandlung 361011,,20240310\nop 7601,1,1\n"
            + "bewegung 20240308,20240315,1,12345\n");
    }

    [Fact]
    public void NoArgumentsPrintTheUsage()
    {
        Assert.StartsWith("testcase.exe [<option> ...]", Repo.Run("testcase", dir).output);
    }

    [Fact]
    public void NestedInputPrintsTheRecordAfterTheMissingOptions()
    {
        WriteInput();
        (int code, string output) = Repo.Run("testcase", dir, "input", "case.txt");

        Assert.Equal(0, code);
        // Without licfile or deffile the program reports both missing options. It still prints the
        // record and exits with 0.
        Assert.StartsWith("ERR: please provide the license using the 'licfile' option\n"
            + "ERR: please provide the Definition using the 'deffile' option\n# SPLG Testcase\n", output);
        Assert.All(CaseLines, line => Assert.Contains(line + "\n", output));
        Assert.Contains("release         A_2024\n", output);
    }

    [Fact]
    public void OutputWritesTheRecordToTheFile()
    {
        WriteInput();
        (int code, string output) = Repo.Run("testcase", dir, "input", "case.txt", "output", "record.txt");

        Assert.Equal(0, code);
        // With output, the record goes to the file and not to standard output.
        Assert.DoesNotContain("# SPLG Testcase", output);
        string record = File.ReadAllText(Path.Combine(dir, "record.txt"));
        Assert.StartsWith("# SPLG Testcase", record);
        Assert.All(CaseLines, line => Assert.Contains(line + "\n", record));
    }

    [Theory]
    [InlineData("input {dir}/self.txt", "ERR: input recursion found in {dir}/self.txt: {dir}/self.txt included")]
    [InlineData("input {dir}/nothere.txt", "ERR: input string {dir}/nothere.txt included in <args>")]
    [InlineData("burnr 12345", "ERR: please select a release using the 'release' option")]
    [InlineData("licfile {dir}/none.lic deffile example/defs slfile example/sl release A_2024", "ERR: License")]
    [InlineData("release A_2024 sl 12345,8000,,0,ZH,2024,BP,HER1:3202", "ERR: invalid LA HER1:3202 in SL 12345,8000,,0,ZH,2024,BP,HER1:3202")]
    public void AFaultyRunEndsWithAnErrorAndExitCode1(string args, string error)
    {
        // self.txt includes itself, so the first case triggers recursion detection. The file is
        // written for every case.
        File.WriteAllText(Path.Combine(dir, "self.txt"), "input " + dir + "/self.txt\n");
        (int code, string output) = Repo.Run("testcase", Repo.Root, args.Replace("{dir}", dir).Split(' '));

        Assert.Equal(1, code);
        Assert.Contains(error.Replace("{dir}", dir), output);
    }
}
