/*
 * Declares four RandomInteger overloads, with or without min and max bounds, each form also taking
 * an optional RandomIntegerType.
 */
namespace VELTETRA.Utils.Random;

public interface IRandomIntegerGenerator
{
    public int RandomInteger();
    public int RandomInteger(int min, int max);

    public int RandomInteger(RandomIntegerType type);
    public int RandomInteger(RandomIntegerType type, int min, int max);
}
