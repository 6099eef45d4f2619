/*
 * Begin returns an IDisposable, so a using block can bracket a progress region.
 */
using System;

namespace VELTETRA.Meta;

public interface IProgressScope
{
    public bool IsActive { get; }
    public IDisposable Begin();
}
