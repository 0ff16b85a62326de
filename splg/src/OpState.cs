/*
 * The primary and secondary operator of one service group in the legacy MFZO calculation, with
 * their roles (r1, r2) and approvals (z1, z2).
 */
namespace splg;

public class OpState
{
    public OpStateOperateur? primaryOp;
    public OpStateOperateur? secondaryOp;
    public string r1 = "";
    public string r2 = "";
    public bool z1;
    public bool z2;

    public OpState(OpStateOperateur? op1, OpStateOperateur? op2)
    {
        primaryOp = op1;
        secondaryOp = op2;
    }

    public bool IsEmpty()
    {
        return primaryOp == null && secondaryOp == null;
    }

    public bool Has1()
    {
        return primaryOp != null;
    }

    public bool Has2()
    {
        return secondaryOp != null;
    }

    public bool Hasfkt1(string funktion)
    {
        return primaryOp?.GetFunktion() == funktion;
    }

    public bool Hasfkt2(string funktion)
    {
        return secondaryOp?.GetFunktion() == funktion;
    }

    public void SwitchOperateure()
    {
        (primaryOp, secondaryOp) = (secondaryOp, primaryOp);
    }

    public string Gln1()
    {
        return primaryOp?.gln ?? "";
    }

    public string Gln2()
    {
        return secondaryOp?.gln ?? "";
    }
}
