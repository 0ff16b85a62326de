/*
 * Checks that all date fields of a case from 2024 move one year to 2025, including a date with a
 * time of day. Each 29 February in the case becomes 28 February, since 2025 has no leap day.
 */
namespace splg;

public class YearShiftTests
{
    [Fact]
    public void ShiftsAllCaseDatesByTheDeltaToTheDefinitionYear()
    {
        Falldaten fall = new() { austritt = "20240229" };
        fall.behandlungen.Add(new FalldatenBehandlung { beginn = "202402291030" });
        fall.bewegungen.Add(new FalldatenPatientenbewegung { beginn = "20240228", ende = "20240229" });

        // 2025 minus the case's year 2024 gives a delta of 1.
        int delta = YearShift.ComputeDelta(fall, 2025);
        YearShift.ShiftFalldaten(fall, delta);

        Assert.Equal(1, delta);
        Assert.Equal("20250228", fall.austritt);
        Assert.Equal("202502281030", fall.behandlungen[0].beginn);
        Assert.Equal("20250228", fall.bewegungen[0].beginn);
        Assert.Equal("20250228", fall.bewegungen[0].ende);
    }
}
