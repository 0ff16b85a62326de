/*
 * A rule of the definition as far as one case's codes reach it; groups are keyed
 * splg_rule_group.
 */
namespace splg;

public class GRule
{
    public Rule? rule;
    public Dictionary<string, GGroup> groups = new();
}
