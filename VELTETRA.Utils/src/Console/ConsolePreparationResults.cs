/*
 * Holds what console startup produced: the chat output, a blocking waiter, the built Autofac
 * container and a shared cancellation source. It also forwards the common output calls to the chat
 * simulator.
 */
using VELTETRA.Meta;
using Autofac;

namespace VELTETRA.Utils.Console;

public class ConsolePreparationResults(
    IChatSimulator chatSimulator,
    Action indefiniteWaiter,
    IContainer container,
    CancellationTokenSource taskCancellationTokenSource)
{
    public IChatSimulator ChatSimulator { get; } = chatSimulator;
    
    public Action IndefiniteWaiter { get; } = indefiniteWaiter;
    
    public IContainer Container { get;} = container;

    public CancellationTokenSource TaskCancellationTokenSource { get; } = taskCancellationTokenSource;

    /// <summary>
    /// Awaits the tasks one at a time in array order. A cancellation exception stops the loop, so
    /// later tasks are not awaited, and is reported in Mad mood, while other exceptions propagate.
    /// The token source is disposed on every path, so it must not be used afterwards.
    /// </summary>
    public async Task AwaitGlobalTasks(Task[] tasks)
    {
        try
        {
            foreach (var task in tasks)
            {
                await task;
            }
        }
        catch (OperationCanceledException e)
        {
            ChatSimulator.SystemSays($"OperationCanceledException thrown with message: {e.Message}", Mood.Mad);
        }
        finally
        {
            TaskCancellationTokenSource.Dispose();
        }
    }

    public void VELTETRASays(string message)
        => ChatSimulator.VELTETRASays(message);

    public void SystemSays(string message)
        => ChatSimulator.SystemSays(message);
    
    public void SystemSays(string[] messageParts)
        => ChatSimulator.SystemSays(messageParts);
    
    public void ArtOutTheApp(string appName)
        => ChatSimulator.ArtOutTheApp(appName);
}
