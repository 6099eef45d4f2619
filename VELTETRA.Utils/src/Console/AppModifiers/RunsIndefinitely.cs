namespace VELTETRA.Utils.Console.AppModifiers;

public class RunsIndefinitely
{
    /// <summary>
    /// Static, so every Apply call shares one event; once set it stays set, and any later wait
    /// returns at once.
    /// </summary>
    private static readonly ManualResetEvent _quitEvent = new (false);
    
    /// <summary>
    /// Modifies the application runtime behavior to run indefinitely until cancellation.
    /// This method sets up a cancellation mechanism that listens for the "Ctrl+C" keypress,
    /// cancels any provided cancellation token source, and returns an action that blocks
    /// execution until termination is triggered by the cancellation or a signal.
    /// </summary>
    /// <param name="cancellationTokenSource">
    /// Optional cancellation token source that facilitates cancellation behavior when triggered.
    /// </param>
    /// <returns>
    /// An action that blocks execution until cancellation or termination occurs.
    /// </returns>
    public static Action Apply(CancellationTokenSource? cancellationTokenSource = null)
    {
        System.Console.CancelKeyPress += (sender, eArgs) =>
        {
            _quitEvent.Set();
            // Cancelling the key press keeps the process alive, so the blocked action can return
            // and the caller can shut down in order.
            eArgs.Cancel = true;
            cancellationTokenSource?.Cancel();
        };
        cancellationTokenSource?.Token.Register(() => _quitEvent.Set());
        
        return () =>
        {
            _quitEvent.WaitOne();
        };
    }
}
