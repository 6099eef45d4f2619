/*
 * Generates random uppercase alphanumeric strings and five-dot-three file names that avoid a given
 * set of names.
 */
namespace VELTETRA.Utils.Random;

public class RandomStringsGenerator : IRandomStringsGenerator
{
    public string RandomAlphanumericString(int length)
    {
        return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
            .Select(s => s[new System.Random().Next(s.Length)])
            .ToArray());
    }

    public string NewFileName(IEnumerable<string> existingFiles)
    {
        var newName = RandomAlphanumericString(5) + "." + RandomAlphanumericString(3);
        // On a collision the method calls itself and draws a fresh name until it finds one not in
        // existingFiles.
        if(existingFiles.Contains(newName))
        {
            return NewFileName(existingFiles);
        }
        return newName;
    }
}
