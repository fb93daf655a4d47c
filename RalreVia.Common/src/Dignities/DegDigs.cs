/*
 * Wraps one TDegDigs value in a class, filled in by the constructor.
 */
namespace RalreVia.Common.Dignities;

public class DegDigs
{
    public  TDegDigs  degree;

    public DegDigs()
    {
    }

    public DegDigs(TDegDigs digs)
    {
        degree = digs;
    }
}
