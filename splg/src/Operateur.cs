/*
 * An operator of a treatment, as collected for a code.
 */
namespace splg;

public class Operateur
{
    public string gln;
    public string funktion;
    public string zulassung;

    public Operateur(string gln, string funktion, string zulassung)
    {
        this.gln = gln;
        this.funktion = funktion;
        this.zulassung = zulassung;
    }
}
