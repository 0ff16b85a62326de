/*
 * Operator points of one GLN for one service group.
 */
namespace splg;

public class MFZOPoints
{
    public string gln;
    public string lg;
    public double points;

    public MFZOPoints(string gln, string lg, double points)
    {
        this.gln = gln;
        this.lg = lg;
        this.points = points;
    }
}
