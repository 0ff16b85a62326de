/*
 * Tests the testcase helpers directly. Fall builds a case with one diagnosis, one treatment with
 * one operator and one stay. WriteTestcase writes that case to a file. PrintInfos summarises the
 * same case together with a hand-built result and LA list.
 */
namespace splg;

public class TestcaseTests
{
    private static Falldaten Fall()
    {
        Falldaten fall = new() { burnr = "12345", plz = "8000", fallid = "7", wohnkanton = "ZH" };
        fall.diagnosen.Add(new FalldatenDiagnose { code = "I2510" });
        fall.behandlungen.Add(new FalldatenBehandlung
        {
            code = "361011", beginn = "20240310",
            operateure = [new FalldatenOperateur { gln = "7601", funktion = "1", zulassung = "1" }],
        });
        fall.bewegungen.Add(new FalldatenPatientenbewegung { beginn = "20240308", ende = "20240315", art = "1", burnr = "12345" });
        return fall;
    }

    [Fact]
    public void WriteTestcaseWritesTheCaseRecordUnderTheNamedFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        // The placeholders {burnr} and {fallid} in the path are replaced by the case's values,
        // giving 12345_7.txt.
        Grouper.Create(Path.Combine(dir, "none.lic")).WriteTestcase(Fall(), Path.Combine(dir, "{burnr}_{fallid}.txt"));

        string text = File.ReadAllText(Path.Combine(dir, "12345_7.txt"));
        Assert.StartsWith("# SPLG Testcase", text);
        Assert.Contains("burnr           12345", text);
        Assert.Contains("diagnose I2510", text);
        // Line endings are normalised because the file may use the platform's newline. The op line
        // must directly follow its behandlung line.
        Assert.Contains("behandlung 361011,,20240310\nop 7601,1,1", text.ReplaceLineEndings("\n"));
        Assert.Contains("bewegung 20240308,20240315,1,12345", text);
    }

    [Fact]
    public void PrintInfosWritesTheLASummaryAndTheOutputBlock()
    {
        Result result = new("7", 1) { splg = "HER1" };
        result.errorcode.Add(new ErrorCode("w", 32));
        result.errorcode.Add(new ErrorCode("e", 1001));
        // The two calls for 7601 of 0.5 each appear as 1.0, and the single 2 for 7602 appears as
        // 2.0.
        result.AddPoints("7601", "HER1", 0.5);
        result.SumPoints("7601", "HER1", 0.5);
        result.SumPoints("7602", "HER1", 2);
        List<LA> las =
        [
            new("BP", 2024), new("BPN", 2024), new("HER1", new DateOnly(2024, 3, 1), new DateOnly(2024, 6, 30)),
            new("GEF1", new DateOnly(2024, 1, 1), new DateOnly(2024, 6, 30)), new("KAR1", new DateOnly(2024, 4, 1), new DateOnly(2024, 12, 31)), new("NEO"),
        ];
        StringWriter w = new();
        Testcase.PrintInfos(w, Fall(), result, "A_2024", "", null, null, null, null, null, las, []);

        string text = w.ToString();
        // The expected line omits BPN and shows NEO, which has no dates, without any suffix.
        Assert.Contains("# LA 12345,8000 2024: BP,HER1:0103:3006,GEF1::3006,KAR1:0104,NEO" + Environment.NewLine, text);
        Assert.Contains("# SPLG:        HER1", text);
        Assert.Contains("# Operateure:  7601:HER1:1.0 7602:HER1:2.0", text);
        // The result was created with 1 as its second argument, which is printed as SLST 1 with
        // its label.
        Assert.Contains("# SLST:        1 Liste des Standortkantons", text);
        Assert.Contains("# Errorcode:   e1001", text);
    }
}
