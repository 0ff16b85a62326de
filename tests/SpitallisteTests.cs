/*
 * Checks how a loaded list answers HasLA and GetStatus. One test uses a legacy semicolon file with
 * a dated HER1 entry. The other uses the example JSON list, whose HER1 entry has a first and a
 * last day.
 */
namespace splg;

public class SpitallisteTests
{
    [Fact]
    public void ALegacyListHoldsDatedEntriesAndCoversBPGroupsByBP()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SpitallisteXY_20240101.dat");
        // A single record for burnr 12345 in ZH that lists BP and a dated HER1 entry.
        File.WriteAllText(file, "12345;8000;0;ZH;BP;HER1-0103-3006\n");
        Spitalliste sl = Spitalliste.Load(file, Bereich.Akutsomatik, 2000);

        // The asserts show the HER1 entry allows mid-March 2024 but not mid-July.
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "HER1", new DateOnly(2024, 3, 15)));
        Assert.False(sl.HasLA("12345", "8000", "", "ZH", "HER1", new DateOnly(2024, 7, 15)));
        // BP1 is not listed itself but is allowed through the BP entry.
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "BP1"));
        // A burnr with a record reports a local list, while an unknown burnr reports that none
        // exists.
        Assert.Equal(ListState.LOCAL_LIST_EXISTS, sl.GetStatus("12345", "8000", "ZH"));
        Assert.Equal(ListState.NO_LIST_EXISTS, sl.GetStatus("99999", "8000", "ZH"));
    }

    [Fact]
    public void AJsonListEntryIsValidFromItsFirstToItsLastDay()
    {
        Spitalliste sl = Configurator.Create().WithSpitallistenDir(Repo.Path("example/sl")).FindSpitallisten("A_2024");

        // 1 March and 30 June are allowed and 1 July is not, so both end days are inclusive.
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "HER1", new DateOnly(2024, 3, 1)));
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "HER1", new DateOnly(2024, 6, 30)));
        Assert.False(sl.HasLA("12345", "8000", "", "ZH", "HER1", new DateOnly(2024, 7, 1)));
        // Without a date the list is asked for 1 January of its year.
        Assert.False(sl.HasLA("12345", "8000", "", "ZH", "HER1"));
        // BP has no date range here and is allowed without a date.
        Assert.True(sl.HasLA("12345", "8000", "", "ZH", "BP"));
    }
}
