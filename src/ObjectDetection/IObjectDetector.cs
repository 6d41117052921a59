namespace Evnobex.ObjectDetection;

/// <summary>
/// One loaded detection model. Detect takes tightly packed RGBA bytes and returns boxes in
/// source-image pixels, best first.
/// </summary>
public interface IObjectDetector : IDisposable
{
    List<DetectionResult> Detect(
        byte[] rgbaPixels, int imageWidth, int imageHeight,
        float confidenceThreshold = 0.5f, int maxDetections = 100);
}

public sealed class DetectionResult
{
    public int ClassId { get; init; }
    public string ClassName { get; init; } = string.Empty;
    public float Confidence { get; init; }
    public float X1 { get; init; }
    public float Y1 { get; init; }
    public float X2 { get; init; }
    public float Y2 { get; init; }
}
