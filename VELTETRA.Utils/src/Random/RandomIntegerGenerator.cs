/*
 * Hands out random integers from one shared System.Random, with a port-number mode that fills in
 * default bounds.
 */
namespace VELTETRA.Utils.Random;

public class RandomIntegerGenerator : IRandomIntegerGenerator
{
    private static readonly System.Random _rnd = new System.Random();
    public int RandomInteger()
    {
        return _rnd.Next();
    }

    public int RandomInteger(int min, int max)
    {
        return _rnd.Next(min, max);
    }

    public int RandomInteger(RandomIntegerType type)
    {
        return RandomInteger(type, 0, 0);
    }

    public int RandomInteger(RandomIntegerType type, int min, int max)
    {
        // For PortNumber each zero bound is replaced on its own, so (0,0) yields 1024 to 65535 and
        // (2000,0) yields 2000 to 65535.
        if(type == RandomIntegerType.PortNumber)
        {
            if(min == 0)
            {
                min = 1024;
            }
            if(max == 0)
            {
                max = 65536; // Next excludes its upper bound; 65535 is a port too
            }
        }
        else
        {
            // For other types, zero for both bounds means no range, and any non-negative int is
            // returned.
            if(min == 0 && max == 0)
            {
                return _rnd.Next();
            }
        }
        return _rnd.Next(min, max);
    }
}
