/*
 * Reads the running assembly's file version, either as a whole string or as one numeric part;
 * "---" marks a missing version, and GetPart then returns 0.
 */
using System.Diagnostics;
using System.Reflection;

namespace splg;

public class Version {

    public static string Get() {
        var v = Assembly.GetExecutingAssembly().Location;
        var vers = FileVersionInfo.GetVersionInfo(v);
        return vers?.FileVersion ?? "---" ;
    }

    /** Return the major part of the running assembly's file version */
    public static int GetMajor() {
        return GetPart(0);
    }

    public static int GetMinor() {
        return GetPart(1);
    }

    public static int GetBuild() {
        return GetPart(2);
    }

    /* Return the nth part of the assembly's file version */
    private static int GetPart(int part) {
        if (part < 0 || part > 2) {
            throw new Exception("part must be between 0 and 2");
        }
        string v = Get();
        if (v == "---") {
            return 0;
        }
        string[] split = v.Split('.');
        return int.Parse(split[part]);
    }
}
