/*
 * An operator while the legacy MFZO points are computed: its laterality factor (1.0 until set)
 * and its points (0 until set).
 */
namespace splg;

public class OpStateOperateur
{
    public string gln;
    private string funktion;
    private string zulassung;
    private double faktor = 1.0;
    private double punkte;

    public OpStateOperateur(string gln, string funktion, string zulassung)
    {
        this.gln = gln;
        this.funktion = funktion;
        this.zulassung = zulassung;
    }

    public string GetFunktion()
    {
        return funktion;
    }

    public string GetZulassung()
    {
        return zulassung;
    }

    public void SetSeitigkeitsFaktor(double faktor)
    {
        this.faktor = faktor;
    }

    public double GetFaktor()
    {
        return faktor;
    }

    public void SetPunkte(double punkte)
    {
        this.punkte = punkte;
    }

    public double GetPunkte()
    {
        return punkte;
    }
}
