/*
 * A group of a rule as far as one case's codes reach it; codes are keyed catalog_code.
 */
namespace splg;

public class GGroup
{
    public Group? group;
    public Dictionary<string, GCode> codes = new();
}
