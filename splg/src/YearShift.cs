/*
 * Moves case dates by whole years. ComputeDelta takes a target year minus the discharge year, and
 * ShiftFalldaten applies that delta through ShiftYYYYMMDD to every date field of the case. Values
 * without eight leading digits pass through untouched.
 */
namespace splg;

/// <summary>
/// Verschiebt Daten auf ein anderes Jahr.
/// </summary>
public static class YearShift {

    private static bool IsLeap(int year) {
        return year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);
    }

    private static bool AllDigits(string s) {
        foreach (char c in s) {
            if (c < '0' || c > '9') {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Verschiebt einen YYYYMMDD-String um <paramref name="delta"/> Jahre.
    /// </summary>
    public static string ShiftYYYYMMDD(string s, int delta) {
        if (s == null || s.Length < 8) {
            // Null becomes an empty string; strings under eight characters come back unchanged.
            return s ?? "";
        }
        if (!AllDigits(s.Substring(0, 8))) {
            return s;
        }
        int year = int.Parse(s.Substring(0, 4));
        string mm = s.Substring(4, 2);
        string dd = s.Substring(6, 2);
        int newYear = year + delta;
        // Feb 29 survives only into a leap year: 20240229 shifted by +1 gives 20250228, by +4
        // gives 20280229.
        if (mm == "02" && dd == "29" && !IsLeap(newYear)) {
            dd = "28";
        }
        string newYearStr = newYear.ToString("D4");
        // Anything after the eighth character is appended unchanged.
        return newYearStr + mm + dd + s.Substring(8);
    }

    /// <summary>
    /// Verschiebt alle datumsartigen Felder des Falldaten-Blocks um
    /// <paramref name="delta"/> Jahre (Austritt, ED, Behandlungen, Bewegungen).
    /// Nicht-Dataset-Felder (burnr, plz, standort, agey, code etc.) bleiben
    /// unverändert.
    /// </summary>
    public static void ShiftFalldaten(Falldaten fall, int delta) {
        // A delta of 0 or a null case changes nothing; otherwise the fields are overwritten in
        // place.
        if (delta == 0 || fall == null) {
            return;
        }
        fall.austritt = ShiftYYYYMMDD(fall.austritt, delta);
        fall.ed = ShiftYYYYMMDD(fall.ed, delta);
        foreach (var beh in fall.behandlungen) {
            beh.beginn = ShiftYYYYMMDD(beh.beginn, delta);
        }
        foreach (var bew in fall.bewegungen) {
            bew.beginn = ShiftYYYYMMDD(bew.beginn, delta);
            bew.ende = ShiftYYYYMMDD(bew.ende, delta);
        }
    }

    /// <summary>
    /// Berechnet die Verschiebung so, dass der Austritt auf das Referenzjahr
    /// landet. Liegt der Austritt z. B. 2009, ist defYear 2011 → Delta = 2.
    /// </summary>
    public static int ComputeDelta(Falldaten fall, int defYear) {
        if (fall == null || fall.austritt == null || fall.austritt.Length < 4) {
            return 0;
        }
        var y = fall.austritt.Substring(0, 4);
        if (!AllDigits(y)) {
            return 0;
        }
        // An austritt year after defYear gives a negative delta; missing or non-numeric years give
        // 0, so nothing shifts.
        return defYear - int.Parse(y);
    }
}
