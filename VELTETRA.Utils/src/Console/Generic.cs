/*
 * Sets the console to white text on a black background, without saving the previous colors.
 */
namespace VELTETRA.Utils.Console;

public class Generic
{
    public static void SetupConsoleStyles()
    {
        System.Console.ForegroundColor = ConsoleColor.White;
        System.Console.BackgroundColor = ConsoleColor.Black;
    }
}
