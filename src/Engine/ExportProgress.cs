using System;
using System.Runtime.InteropServices;

namespace ProtonReplay.Engine;

/// <summary>
/// Progress of an export, held in a zeroed native heap slot.
/// </summary>
public sealed unsafe class ExportProgress : IDisposable
{
    internal double* Slot { get; private set; } = (double*)NativeMemory.AllocZeroed(sizeof(double));

    /// <summary>The value in the slot, 0 to 1; 0 once freed.</summary>
    public double Value => Slot == null ? 0 : Volatile.Read(ref *Slot);

    /// <summary>Frees the progress slot.</summary>
    public void Dispose()
    {
        NativeMemory.Free(this.Slot);
        // After this, a repeated Dispose passes null to Free, which does nothing.
        this.Slot = null;
    }
}
