/*
 * A definition code met in one case: whether it was the first code, amb-ext, its merged
 * laterality, the case value of an AD code and the operators of its treatments.
 */
namespace splg;

public class GCode
{
    public Code? code;
    public bool first;
    public bool ambExt;
    public string laterality = "";
    public int value;
    public List<Operateur> operateure = new();
}
