/*
 * Renders chat-style console output in three voices and also serves as an ILogger that routes log
 * entries to those voices by level. The voices are a named speaker line printed word by word with
 * a delay and optional bracket highlighting, system blocks wrapped to the console width, and
 * subsystem blocks shown only when OutputDebug is on. Each public output method takes
 * _messageLock, ends any in-place progress line and re-reads the console width before writing.
 * Each low-level write takes colorLock, sets a color, writes, then restores the colors captured at
 * construction. _lastWritten decides whether a closing period is added, and _lastMessageType
 * decides whether a blank line separates a block from a preceding speaker line.
 */
using VELTETRA.Extensions;
using Microsoft.Extensions.Logging;
using VELTETRA.Meta;
using System.Text;
using System.Text.RegularExpressions;

namespace VELTETRA.Utils.Console;

public class ChatSimulator : IChatSimulator, ILogger
{
    /// <summary>
    /// Milliseconds slept after each word in VELTETRASays; the parameterless constructor uses 50.
    /// </summary>
    private readonly int _delay;

    /// <summary>
    /// Full line width. _writableCount is this minus the 6-character SYSTEM_INTRO, so a width of 75
    /// leaves 69 characters for text.
    /// </summary>
    private int _maxCharsPerLine;
    private const string SYSTEM_INTRO = "    : ";
    private const string SUBSYSTEM_INTRO = "    :: ";
    private int _writableCount;
    /// <summary>
    /// Records which kind of block was printed last, so the next block knows whether it needs a
    /// separating blank line.
    /// </summary>
    private LastMessageType _lastMessageType = LastMessageType.None;
    private readonly ConsoleColor _defaultForeground;
    private readonly ConsoleColor _defaultBackground;
    
    private const int MIN_CONSOLE_WIDTH = 40;
    private const int MAX_CONSOLE_WIDTH = 200;
    private const int DEFAULT_WIDTH = 75;

    /// <summary>
    /// Text passed to the most recent Write or WriteLine; SkipLine does not change it. VELTETRASays
    /// checks it to decide whether to append a period.
    /// </summary>
    private string _lastWritten = "";

    // Tracks whether the mutable last response line is active and must be finalized before printing anything else.
    private bool _progressLineActive = false;

    // ANSI escape to clear to end-of-line.
    private const string AnsiClearToEol = "\x1b[K";
    
    /// <summary>
    /// When output is redirected, WriteProgress prints nothing, because carriage-return rewrites
    /// only make sense on a live console.
    /// </summary>
    private readonly bool _isInteractive;
    
    public bool OutputDebug { get; set; }

    public ChatSimulator() : this(50, 0){}
    public ChatSimulator(int delay) : this(delay, 0){}
    /// <summary>
    /// _messageLock keeps a whole message together and colorLock guards each set-color, write,
    /// restore sequence; they are always taken in that order. Monitor locks are reentrant, so Log
    /// can call SystemSays while already holding _messageLock.
    /// </summary>
    private readonly object colorLock = new();
    private readonly object _messageLock = new();
    /// <summary>
    /// A maxCharsPerLine of zero or less means the width is read from the console window; otherwise
    /// the given width is used.
    /// </summary>
    public ChatSimulator(int delay, int maxCharsPerLine)
    {
        _delay = delay;
        if (maxCharsPerLine <= 0)
        {
            UpdateConsoleWidth();
        }
        else
        {
            _maxCharsPerLine = maxCharsPerLine;
            _writableCount = _maxCharsPerLine - SYSTEM_INTRO.Length;
        }

        // These colors are what DefaultColors restores after every colored write.
        _defaultBackground = System.Console.BackgroundColor;
        _defaultForeground = System.Console.ForegroundColor;
        
        // Determine interactivity safely (avoid exceptions in redirected environments)
        try { _isInteractive = !System.Console.IsOutputRedirected; } catch { _isInteractive = false; }

        OutputDebug = false;
    }

    /// <summary>
    /// Rewrites a single console line in place. It stays marked active until the next message, log
    /// entry or art call finalizes it with FinalizeProgressLineIfActive.
    /// </summary>
    public void WriteProgress(string message)
    {
        // In non-interactive (redirected) environments, suppress transient progress output
        if (!_isInteractive)
        {
            return;
        }

        lock (_messageLock)
        {
            UpdateConsoleWidth();

            // Ensure we don't exceed the available writable width; reserve space for an ellipsis if needed
            if (message.Length > _writableCount)
            {
                // Truncation keeps the output within the writable width. With 69 writable
                // characters, an 80-character message becomes its first 68 characters plus "…", 69
                // in total.
                message = message[..Math.Max(0, _writableCount - 1)] + "…";
            }

            lock (colorLock)
            {
                // Return cursor to the beginning of the line
                System.Console.Write('\r');

                // Print a fresh SYSTEM intro for the progress line
                System.Console.ForegroundColor = ConsoleColor.White;
                System.Console.Write(SYSTEM_INTRO);

                // Print the progress text
                System.Console.ForegroundColor = ConsoleColor.DarkCyan;
                System.Console.Write(message);

                // Clear anything from previous longer progress text
                System.Console.Write(AnsiClearToEol);

                DefaultColors();
            }
            // Setting _lastWritten here does not affect VELTETRASays, because that method judges
            // its period only by words it has written itself.
            _progressLineActive = true;
            _lastWritten = message; // Avoid forcing an extra '.' on next line
        }
    }

    /// <summary>
    /// Ends an in-place progress line with one newline and adds a blank spacer line. Every caller
    /// already holds _messageLock, so the flag is read and cleared under that lock.
    /// </summary>
    private void FinalizeProgressLineIfActive()
    {
        if (!_progressLineActive)
        {
            return;
        }

        lock (colorLock)
        {
            // Terminate the in-place progress line and add a blank spacer line before next output
            System.Console.WriteLine();
            System.Console.WriteLine();
        }
        _progressLineActive = false;
    }

    /// <summary>
    /// Reads the current console window width, clamps it within predefined min/max constraints,
    /// and updates the maximum number of characters allowed per line along with the writable character count.
    /// </summary>
    /// <remarks>
    /// If reading the console window width fails, the method defaults to a fallback width of 75 characters.
    /// The minimum console width is set to 40 characters, and the maximum console width is set to 200 characters.
    /// </remarks>
    private void UpdateConsoleWidth()
    {
        // Clamping example: a 30-column window gives 40 (34 writable), a 250-column window gives
        // 200 (194 writable), and a failed read, such as when no console is attached, gives 75 (69
        // writable).
        try
        {
            int width = System.Console.WindowWidth;
            if (width < MIN_CONSOLE_WIDTH) width = MIN_CONSOLE_WIDTH;
            else if (width > MAX_CONSOLE_WIDTH) width = MAX_CONSOLE_WIDTH;
            _maxCharsPerLine = width;
        }
        catch
        {
            _maxCharsPerLine = DEFAULT_WIDTH;
        }
        _writableCount = _maxCharsPerLine - SYSTEM_INTRO.Length;
    }

    /// <summary>
    /// Prints a blank line, then the ASCIISKBXText art in cyan, then the text passed as appName in
    /// dark magenta.
    /// </summary>
    public void ArtOutTheApp(string appName)
    {
        lock (_messageLock)
        {
            FinalizeProgressLineIfActive();

            var veltetraAscii = Constants.ASCIISKBXText;
            SkipLine();
            WriteLine(veltetraAscii, ConsoleColor.Cyan);
            WriteLine(appName, ConsoleColor.DarkMagenta);
        }
    }

    /// <summary>
    /// Writes a raw newline outside colorLock, leaving both the colors and _lastWritten untouched.
    /// </summary>
    private void SkipLine()
    { 
        System.Console.Write(Environment.NewLine);
    }
    
    /// <summary>
    /// Writes a line of text to the console with the specified color.
    /// </summary>
    /// <param name="line">The text to be printed to the console.</param>
    /// <param name="color">The color of the text to be written to the console.</param>
    private void WriteLine(string line, ConsoleColor color)
    {
        lock (colorLock)
        {
            SetColor(color);
            System.Console.WriteLine(line);
            _lastWritten = line;
            DefaultColors();
        }
    }

    /// <summary>
    /// All three writers record what they printed in _lastWritten, which is the only state
    /// VELTETRASays uses for its period check.
    /// </summary>
    private void Write(string message, ConsoleColor color)
    {
        lock (colorLock)
        {
            SetColor(color);
            System.Console.Write(message);
            _lastWritten = message;
            DefaultColors();
        }
    }

    private void Write(char character, ConsoleColor color)
    {
        lock (colorLock)
        {
            SetColor(color);
            System.Console.Write(character);
            _lastWritten = character.ToString();
            DefaultColors();
        }
    }

    private void SetColor(ConsoleColor color)
    {
        System.Console.ForegroundColor = color;
    }

    /// <summary>
    /// SetColor changes only the foreground, but both foreground and background are restored here.
    /// </summary>
    private void DefaultColors()
    {
        System.Console.ForegroundColor = _defaultForeground;
        System.Console.BackgroundColor = _defaultBackground;
    }

    /// <summary>
    /// Outputs a message to the console with a specified mood and optional highlighting of certain words.
    /// </summary>
    /// <param name="message">The message to be displayed on the console.</param>
    /// <param name="mood">The mood that determines the color scheme for the output. Defaults to Happy.</param>
    /// <param name="highlightSquared">Determines if words enclosed in square brackets (e.g., [text]) should be highlighted. Defaults to false.</param>
    public void VELTETRASays(string message, Mood mood = Mood.Happy, bool highlightSquared = false)
    {
        // Holding the lock during the per-word sleeps makes every other output wait until the
        // whole line has been typed out.
        lock (_messageLock)
        {
            FinalizeProgressLineIfActive();

            UpdateConsoleWidth();
            
            ConsoleColor boringColor = ConsoleColor.Cyan;
            ConsoleColor highlightColor = ConsoleColor.Yellow;
            
            switch (mood)
            {
                case Mood.Happy:
                    boringColor = ConsoleColor.Cyan;
                    break;
                case Mood.Sad:
                    boringColor = ConsoleColor.Yellow;
                    break;
                case Mood.Mad:
                    boringColor = ConsoleColor.DarkRed;
                    break;
                default:
                    break;
            }
            
            // Highlight indices come from the original message and refer to space-separated word
            // positions. They stay valid after the brackets are removed because removing brackets
            // does not change the number of spaces.
            List<int> highlights = [];
            if (highlightSquared)
            {
                highlights = GetWordsToHighlight(message);
                message = SanitizeHighlightSquares(message);
            }
            
            Write("VELTETRA: ", ConsoleColor.White);

            // Splitting on single spaces means consecutive spaces produce empty words, and those
            // empty words still take up index positions.
            var words = message.Split(' ');
            
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                // The last word gets no trailing space, so _lastWritten ends with the word itself
                // when the period check runs.
                var skipSpace = i == words.Length - 1;
                
                if (highlights.Contains(i))
                {
                    if (!skipSpace)
                    {
                        Write(word + ' ', highlightColor);
                    }
                    else
                    {
                        Write($"{word}", highlightColor);
                    }
                }
                else
                {
                    if (!skipSpace)
                    {
                        Write(word + ' ', boringColor);   
                    }
                    else
                    {
                        Write($"{word}", boringColor);
                    }
                }

                Thread.Sleep(_delay);
            }

            // A period is appended unless the final word ends with one. "Done" becomes "Done.",
            // "Done." is unchanged, "Really?" becomes "Really?.", and an empty message prints just
            // ".".
            if (!_lastWritten.EndsWith('.'))
            {
                Write('.', boringColor);
            }
            
            // Ends the speaker line without a blank line; a following system or subsystem block
            // adds that separation itself.
            SkipLine();
            _lastMessageType = LastMessageType.VELTETRA;
        }
    }

    /// Sanitizes the highlight square characters [,] in a given message by removing their occurrences.
    /// <param name="message">
    /// The message string to be sanitized where `[` and `]` characters need to be removed.
    /// </param>
    /// <returns>
    /// The sanitized message string with square brackets removed.
    /// </returns>
    private string SanitizeHighlightSquares(string message)
    {
        // Passes through RemoveCharacter, so single brackets vanish while doubled brackets leave
        // one literal bracket.
        message = RemoveCharacter(message, '[');
        message = RemoveCharacter(message, ']');
        return message;
    }

    /// <summary>
    /// Identifies and returns indices of words in the message that should be highlighted.
    /// A word is highlighted if it is enclosed in square brackets `[ ]` in the given string.
    /// </summary>
    /// <param name="message">The input message string containing text, where words enclosed in square brackets need highlighting.</param>
    /// <returns>A list of integers representing the starting indices of words to be highlighted.</returns>
    private List<int> GetWordsToHighlight(string message)
    {
        // The lazy match pairs each "[" with the nearest following "]". For a match starting at
        // word s that contains two space-separated words, indices s and s+1 are added.
        var pattern = @"\[(.*?)\]";
        
        var matches = Regex.Matches(message, pattern);
        
        var intsToHighlight = new List<int>();
        
        foreach (Match match in matches)
        {
            var startIndex = message.AtWord(match.Index);
            intsToHighlight.Add(startIndex);
            
            var wordCount = match.Value.Split(' ').Length;
            for (var i = 1; i <= wordCount - 1; i++)
            {
                intsToHighlight.Add(startIndex + i);
            }
        }

        return intsToHighlight;
    }

    /// <summary>
    /// Drops every single occurrence of the character, and a doubled occurrence becomes one
    /// literal. Tracing "a[[b]" for '[': the pair at positions 1 and 2 emits one '[' and skips the
    /// second, giving "a[b]". For "[[[", the first two become "[" and the third is dropped.
    /// </summary>
    private string RemoveCharacter(string inputString, char characterToRemove)
    {
        var resultBuilder = new StringBuilder();
        for (var i = 0; i < inputString.Length; i++)
        {
            var isLast = i + 1 == inputString.Length;
            var currentCharacter = inputString[i];
            if (currentCharacter == characterToRemove)
            {
                if (!isLast && inputString[i + 1] == characterToRemove)
                {
                    resultBuilder.Append(currentCharacter);
                    i++;
                }
            }
            else
            {
                resultBuilder.Append(currentCharacter);
            }
        }
        return resultBuilder.ToString();
    }

    /// <summary>
    /// When every part is null or empty, including an empty array, only a blank line is written and
    /// the separator state resets to None.
    /// </summary>
    public void SystemSays(string[] messageParts, Mood mood = Mood.Happy)
    {
        lock (_messageLock)
        {
            // Ensure any progress ("thinking") line is finalized before printing
            FinalizeProgressLineIfActive();

            if (messageParts.All(p => string.IsNullOrEmpty(p)))
            {
                SkipLine();
                _lastMessageType = LastMessageType.None;
                return;
            }
            UpdateConsoleWidth();
            
            var firstColor = ConsoleColor.White;
            var secondColor = ConsoleColor.DarkGreen;
            
            switch (mood)
            {
                case Mood.Happy:
                    firstColor = ConsoleColor.White;
                    secondColor = ConsoleColor.DarkGreen;
                    break;
                case Mood.Sad:
                    firstColor = ConsoleColor.White;
                    secondColor = ConsoleColor.Red;
                    break;
                case Mood.Mad:
                    firstColor = ConsoleColor.DarkRed;
                    secondColor = ConsoleColor.White;
                    break;
                default:
                    break;
            }

            ConsoleColor colorToUse = firstColor;

            // The remaining space carries across parts, so consecutive parts continue on the same
            // line.
            var spaceToPrintLeft = _writableCount;

            // Only a preceding speaker line needs a blank line here; system and subsystem blocks
            // already end with one.
            switch (_lastMessageType)
            {
                case LastMessageType.VELTETRA:
                    SkipLine();
                    break;
                case LastMessageType.Subsystem:
                    break;
            }

            foreach (var messagePart in messageParts)
            {
                spaceToPrintLeft = PrintPart(messagePart, colorToUse, spaceToPrintLeft, mood);
                // Parts alternate colors. In Happy mood, ["Saved ", "file.txt", " to disk"] prints
                // white, dark green, white.
                colorToUse = colorToUse == firstColor ? secondColor : firstColor;
            }
            SkipLine();
            SkipLine();
            _lastMessageType = LastMessageType.System;
        }
    }

    private enum LastMessageType
    {
        None,
        VELTETRA,
        System,
        Subsystem
    }

    /// <summary>
    /// The intro is printed only when spaceLeft equals the full writable count, which is true at
    /// the start of each SystemSays call. Continuation lines are indented with six spaces, matching
    /// the intro's width.
    /// </summary>
    private int PrintPart(string message, ConsoleColor color, int spaceToPrintLeft, Mood mood)
    {
        int spaceLeft = spaceToPrintLeft;
        if (spaceLeft == _writableCount)
        {
            Write(SYSTEM_INTRO, ConsoleColor.White);
        }

        for (var i = 0; i <= message.Length - 1; i++)
        {
            var character = message[i];
            
            // At a space, the next word including its leading space is measured. If it fits on a
            // full line but not in the space left, a new line starts and the space is dropped.
            // Example: with spaceLeft 3, " world" (length 6) wraps. A word longer than a full line
            // is not moved; it is broken by the check below instead.
            if (character == ' ')
            {
                var nextSpace = message.IndexOf(' ', i + 1);
                var nextWord = nextSpace == -1 ? message[i..] : message[i..nextSpace];

                if (nextWord.Length <= _writableCount)
                {
                    if (nextWord.Length > spaceLeft)
                    {
                        Write(Environment.NewLine + "      ", ConsoleColor.White);
                        spaceLeft = _writableCount;
                        continue;
                    }
                }
            }
            
            Write(character, color);
            spaceLeft--;

            // Hard break when the line is full and more characters of this part remain; a part
            // that ends exactly at the edge returns 0.
            if (spaceLeft == 0 && i + 1 <= message.Length - 1)
            {
                Write(Environment.NewLine + "      ", ConsoleColor.White);
                spaceLeft = _writableCount;
            }
        }

        return spaceLeft;
    }

    /// <summary>
    /// Wraps the single string into a one-part array.
    /// </summary>
    public void SystemSays(string message, Mood mood = Mood.Happy)
        => SystemSays([message], mood);
    
    /// <summary>
    /// Returns before taking the lock unless OutputDebug is set, so every subsystem message,
    /// including errors routed here by Log, is dropped in normal mode.
    /// </summary>
    public void SubsystemSays(string message, Mood mood = Mood.Happy)
    {
        if (!OutputDebug)
        {
            return;
        }
        lock (_messageLock)
        {
            // Finalize any active progress line before printing subsystem output
            FinalizeProgressLineIfActive();

            UpdateConsoleWidth();
            if (_lastMessageType == LastMessageType.VELTETRA)
            {
                SkipLine();
            }

            var firstColor = ConsoleColor.White;
            var secondColor = ConsoleColor.DarkGreen;

            switch (mood)
            {
                case Mood.Happy:
                    firstColor = ConsoleColor.White;
                    secondColor = ConsoleColor.DarkGreen;
                    break;
                case Mood.Sad:
                    firstColor = ConsoleColor.Yellow;
                    secondColor = ConsoleColor.DarkYellow;
                    break;
                case Mood.Mad:
                    firstColor = ConsoleColor.Red;
                    secondColor = ConsoleColor.Yellow;
                    break;
            }

            var spaceToPrintLeft = _writableCount;
            
            var colorToUse = firstColor;
            
            // The array has one part, so the loop runs once and only firstColor is used.
            var messageParts = new[] { message };
            
            foreach (var messagePart in messageParts)
            {
                spaceToPrintLeft = PrintPartWithIntro(messagePart, colorToUse, spaceToPrintLeft, mood, SUBSYSTEM_INTRO);
                colorToUse = colorToUse == firstColor ? secondColor : firstColor;
            }
            SkipLine();
            SkipLine();
            _lastMessageType = LastMessageType.Subsystem;
        }
    }

    /// <summary>
    /// Unlike PrintPart, each new line repeats the intro instead of a six-space indent, and
    /// writableCount is measured from this intro. At width 75, SUBSYSTEM_INTRO (7 characters)
    /// leaves 68, while the start test still compares against _writableCount (69), which is what
    /// callers pass in.
    /// </summary>
    private int PrintPartWithIntro(string message, ConsoleColor color, int spaceToPrintLeft, Mood mood, string intro)
    {
        // _writableCount leaves room for SYSTEM_INTRO; a longer intro leaves less.
        var writableCount = _maxCharsPerLine - intro.Length;
        var spaceLeft = spaceToPrintLeft;
        if (spaceLeft == _writableCount)
        {
            Write(intro, ConsoleColor.White);
            spaceLeft = writableCount;
        }

        for (var i = 0; i <= message.Length - 1; i++)
        {
            var character = message[i];
            
            // A space is written only when the following word strictly fits. Example: with
            // spaceLeft 5, " hello" (length 6) is not less than 5, so the space is dropped and a
            // new intro line starts.
            if (character == ' ')
            {
                var nextSpace = message.IndexOf(' ', i + 1);
                var nextWord = nextSpace == -1 ? message[i..] : message[i..nextSpace];

                if (nextWord.Length <= writableCount)
                {
                    if (nextWord.Length < spaceLeft)
                    {
                        Write(character, color);
                        spaceLeft--;
                    }
                    else
                    {
                        SkipLine();
                        Write(intro, ConsoleColor.White);
                        spaceLeft = writableCount;
                    }
                }
            }
            else
            {
                // Non-space characters break the line before writing once spaceLeft reaches zero,
                // so a long word is split across intro lines.
                if (spaceLeft == 0)
                {
                    SkipLine();
                    Write(intro, ConsoleColor.White);
                    spaceLeft = writableCount;
                }
                Write(character, color);
                spaceLeft--;
            }
        }

        return spaceLeft;
    }
    
    /// <summary>
    /// The progress line is finalized before the level is examined, so even a Trace entry that
    /// prints nothing ends an active progress line.
    /// </summary>
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var message = formatter(state, exception);

        lock (_messageLock)
        {
            UpdateConsoleWidth();

            // Finalize any active progress line before printing logs
            FinalizeProgressLineIfActive();

            // Messages containing "[VirtualCli]" go to SubsystemSays, which shows them only with
            // OutputDebug; all others go to SystemSays. Mood follows level: Error and Critical use
            // Mad, Warning uses Sad, and Information uses Happy. In debug mode the text gets a
            // bracketed timestamp in the "MM-dd: HH:mm:ss" format.
            var isVirtualCli = message.Contains("[VirtualCli]");
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    if (exception is not null)
                    {
                        message = $"{message}\n{exception.Message}";
                    }
                    if (OutputDebug)
                    {
                        var dateString = DateTime.Now.ToString("MM-dd: HH:mm:ss");
                        message = $"[{dateString}] {message}";
                    }
                    if (isVirtualCli)
                    {
                        SubsystemSays(message, Mood.Mad);
                        return;
                    }
                    SystemSays(message, Mood.Mad);
                    return;
                case LogLevel.Warning:
                    if (OutputDebug)
                    {
                        var dateString = DateTime.Now.ToString("MM-dd: HH:mm:ss");
                        message = $"[{dateString}] {message}";
                    }
                    if (isVirtualCli)
                    {
                        SubsystemSays(message, Mood.Sad);
                        return;
                    }
                    SystemSays(message, Mood.Sad);
                    return;
                case LogLevel.Information:
                    if (OutputDebug)
                    {
                        var dateString = DateTime.Now.ToString("MM-dd: HH:mm:ss");
                        message = $"[{dateString}] {message}";
                    }
                    if (isVirtualCli)
                    {
                        SubsystemSays(message, Mood.Happy);
                        return;
                    }
                    SystemSays(message, Mood.Happy);
                    return;
                // Trace and Debug skip wrapping and are written in one line with a ":: " or ": "
                // prefix. ResetColor returns to the console's own defaults rather than the
                // captured colors.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    if (OutputDebug)
                    {
                        var dateString = DateTime.Now.ToString("MM-dd: HH:mm:ss");
                        var prefixed = $"[{dateString}] {message}";
                        if (isVirtualCli)
                        {
                            System.Console.ForegroundColor = ConsoleColor.DarkGray;
                            System.Console.WriteLine($":: {prefixed}");
                            System.Console.ResetColor();
                        }
                        else
                        {
                            System.Console.ForegroundColor = ConsoleColor.Gray;
                            System.Console.WriteLine($": {prefixed}");
                            System.Console.ResetColor();
                        }
                    }
                    break;
                // LogLevel.None is the only value that reaches this branch, since IsEnabled
                // accepts it (it is greater than Warning) and every other level has its own case.
                default:
                    if (isVirtualCli)
                    {
                        SubsystemSays(message, Mood.Happy);
                        return;
                    }
                    SystemSays(message, Mood.Happy);
                    break;
            }
        }
    }

    /// <summary>
    /// Warning, Error, Critical and None pass because they are at least Warning, Information always
    /// passes, and Trace and Debug follow OutputDebug.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel)
    {
        // Always show warnings and above
        if (logLevel >= LogLevel.Warning)
        {
            return true;
        }
        // Show Information regardless
        if (logLevel == LogLevel.Information)
        {
            return true;
        }
        // Show Debug/Trace only when OutputDebug is enabled
        return OutputDebug;
    }

    /// <summary>
    /// Scopes carry no state here, so the returned object's Dispose does nothing.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state)
    {
        return new NoopDisposable();
    }

    private class NoopDisposable : IDisposable
    {
        public void Dispose()
        { }
    }
}
