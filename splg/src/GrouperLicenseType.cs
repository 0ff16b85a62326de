/*
 * Enumerates the license kinds, from internal and cantonal to developer licenses.
 */
namespace splg;

public enum GrouperLicenseType {
    Interne_Lizenz,
    ZH_Listenspital,
    Kantonslizenz,
    Kantonslizenz_Sammel,
    Hplus_Lizenz,
    Andere_Lizenz,
    IT_Partner_Lizenz,
    Entwicklerlizenz
}
