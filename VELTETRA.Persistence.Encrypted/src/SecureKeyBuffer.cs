using System.Runtime.InteropServices;
using System.Text;

namespace VELTETRA.Persistence.Encrypted;

/// <summary>
/// SecureKeyBuffer converts the password string to raw bytes and immediately
/// stores those bytes in unmanaged (AllocHGlobal) memory. The GC cannot move
/// unmanaged memory, and Dispose explicitly zeros the buffer before freeing.
/// Copies handed out at the byte[] API boundary are managed and must be cleared
/// by the caller.
/// </summary>
public sealed class SecureKeyBuffer : IDisposable
{
    private nint _pointer;
    private int _length;
    private bool _disposed;

    private SecureKeyBuffer(nint pointer, int length)
    {
        _pointer = pointer;
        _length = length;
    }

    /// <summary>
    /// Allocate unmanaged memory and copy the key bytes into it.
    /// Source array is cleared immediately after copy.
    /// </summary>
    public static SecureKeyBuffer FromBytes(byte[] source)
    {
        if (source == null || source.Length == 0)
            throw new ArgumentException("Source cannot be null or empty.", nameof(source));

        var pointer = Marshal.AllocHGlobal(source.Length);
        Marshal.Copy(source, 0, pointer, source.Length);
        // The caller's array is zeroed here. After this call it holds only zeros and must not be
        // reused as the key.
        Array.Clear(source, 0, source.Length);

        return new SecureKeyBuffer(pointer, source.Length);
    }

    /// <summary>
    /// Convert a password string to UTF-8 bytes and allocate unmanaged memory.
    /// The byte array is cleared immediately after copy.
    /// </summary>
    public static SecureKeyBuffer FromPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Password cannot be null or empty.", nameof(password));

        // The byte count can exceed the character count; "é" encodes to 2 bytes. The password
        // string itself stays in managed memory.
        var bytes = Encoding.UTF8.GetBytes(password);
        return FromBytes(bytes);
    }

    /// <summary>
    /// Get the key as a read-only span (no heap allocation).
    /// </summary>
    public unsafe ReadOnlySpan<byte> AsSpan()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The span points straight at unmanaged memory and is invalid once Dispose frees it, so it
        // must not outlive this buffer.
        return new ReadOnlySpan<byte>((void*)_pointer, _length);
    }

    /// <summary>
    /// Copy key bytes into a managed array. Caller MUST clear this array when done.
    /// </summary>
    public byte[] ToManagedBytes()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This copy lives on the managed heap, where the GC may move it and leave stale copies
        // behind.
        var result = new byte[_length];
        Marshal.Copy(_pointer, result, 0, _length);
        return result;
    }

    public int Length => _length;

    /// <summary>
    /// Zero the entire buffer, then free the unmanaged memory.
    /// </summary>
    public unsafe void Dispose()
    {
        if (_disposed) return;
        // Setting the flag first makes repeated Dispose calls no-ops, so the memory is never freed
        // twice.
        _disposed = true;

        if (_pointer != nint.Zero)
        {
            // Zeroing before freeing keeps the key bytes from staying in released memory.
            NativeMemory.Clear((void*)_pointer, (nuint)_length);
            Marshal.FreeHGlobal(_pointer);
            _pointer = nint.Zero;
            _length = 0;
        }
    }
}
