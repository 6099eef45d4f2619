/*
 * Declares random alphanumeric strings of a given length, and a new file name chosen against a
 * sequence of existing names.
 */
namespace VELTETRA.Utils.Random;

public interface IRandomStringsGenerator
{
    public string RandomAlphanumericString(int length);
    public string NewFileName(IEnumerable<string> existingFiles);
}
