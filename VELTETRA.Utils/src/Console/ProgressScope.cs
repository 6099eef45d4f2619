using VELTETRA.Meta;

namespace VELTETRA.Utils.Console;

/// <summary>
/// Thread-safe progress scope that tracks whether a progress operation is active.
/// Allows logging suppression during active progress operations to prevent message fragmentation.
/// </summary>
public class ProgressScope : IProgressScope
{
    private int _depth;

    /// <summary>
    /// The volatile read lets other threads see the latest depth.
    /// </summary>
    public bool IsActive => Volatile.Read(ref _depth) > 0;

    public IDisposable Begin()
    {
        // A counter rather than a flag, so nested or overlapping scopes keep IsActive true until
        // every handle from Begin is disposed.
        Interlocked.Increment(ref _depth);
        return new Releaser(this);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly ProgressScope _scope;
        private int _disposed; // 0 = active, 1 = disposed

        public Releaser(ProgressScope scope)
        {
            _scope = scope;
        }

        public void Dispose()
        {
            // Ensure only one thread can decrement the depth
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Interlocked.Decrement(ref _scope._depth);
            }
        }
    }
}
