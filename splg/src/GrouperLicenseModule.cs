/*
 * Lists license modules: three areas plus two Akutsomatik LC variants.
 */
namespace splg;

public enum GrouperLicenseModule {
    Grouper_Akutsomatik,
    Grouper_Rehabilitation,
    Grouper_Psychiatrie,
    Akutsomatik_LC_Basis,
    Akutsomatik_LC_AVS
}
