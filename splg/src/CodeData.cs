/*
 * What a case says about one of its codes, handed to ProcessCode.
 */
namespace splg;

public class CodeData
{
    public string laterality = "";
    public bool first;
    public bool ambExt;
    public List<FalldatenOperateur> operateure = new();
}
