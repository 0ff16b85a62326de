/*
 * Names the three care areas: Akutsomatik, Rehabilitation and Psychiatrie.
 */
namespace splg;

public enum Bereich {
    Akutsomatik,
    Rehabilitation,
    Psychiatrie
}
