using System;
using Vortice.MediaFoundation;

namespace KioskViewer.Core;

// MFStartup/MFShutdown con contador: encoder y decoder comparten una sola inicializacion.
public static class MediaFoundationStartup
{
    private static readonly object _lock = new();
    private static int _refs;

    private static readonly Guid MF_LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    public static void Ensure()
    {
        lock (_lock)
        {
            if (_refs == 0) MediaFactory.MFStartup().CheckError();
            _refs++;
        }
    }

    public static void TrySetLowLatency(IMFTransform mft)
    {
        try { mft.Attributes.Set(MF_LOW_LATENCY, 1u); }
        catch { }
    }

    public static void Release()
    {
        lock (_lock)
        {
            if (_refs > 0 && --_refs == 0) MediaFactory.MFShutdown();
        }
    }
}
