/*
 * Holds a type letter and a priority; GetCode joins them, so type "e" with prio 3 gives "e3".
 */
using System;

namespace splg;

public class ErrorCode : IComparable<ErrorCode>
{
    private string type;
    private int prio;

    public ErrorCode(string type, int prio)
    {
        this.type = type;
        this.prio = prio;
    }

    public string GetCode()
    {
        return type + prio;
    }

    public bool IsOK()
    {
        return prio == 0;
    }

    public bool IsWarning()
    {
        return type == "w";
    }

    public bool IsError()
    {
        return type == "e";
    }

    public override string ToString()
    {
        return GetCode();
    }

    public int CompareTo(ErrorCode? other)
    {
        if (other == null)
        {
            return 0;
        }

        // The operands are swapped, so sorting puts higher priorities first; a null other counts
        // as equal.
        return other.prio.CompareTo(prio);
    }
}
