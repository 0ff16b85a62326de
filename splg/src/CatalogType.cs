/*
 * Names the three catalog kinds: CHOP, ICD and AD.
 */
namespace splg;

public enum CatalogType {
    CHOP,
    ICD,
    AD
}
