namespace KioskViewer.Core;

/// <summary>Una unidad H.264 Annex-B tal como sale del encoder.</summary>
public sealed class EncodedUnit
{
    public EncodedUnit(byte[] data, bool isKeyframe)
    {
        Data = data;
        IsKeyframe = isKeyframe;
    }

    public byte[] Data { get; }
    public bool IsKeyframe { get; }
}
