namespace Evnobex.ObjectDetection;

/// <summary>The detector class a model's graph is built for.</summary>
public enum DetectorKind
{
    RfDetr,
    RtmDet,
    YoloV8,
}

/// <summary>
/// Describes one downloadable detection model: the detector it needs, where the model hub holds
/// it (repository, file inside it, revision), its input size and output layout. ArchiveSize is
/// the download's size in bytes.
/// </summary>
public record DetectionModel(string Name, DetectorKind Detector, string HuggingFaceRepo, string FilePath, string Revision,
    int InputWidth, int InputHeight, int NumClasses, int NumQueries, long ArchiveSize);

public static class DetectionModels
{
    public static readonly DetectionModel RfDetrLarge2026 = new(
        "RF-DETR Large", DetectorKind.RfDetr, "onnx-community/rfdetr_large-ONNX", "onnx/model.onnx", "main",
        704, 704, 91, 300, 486L * 1024 * 1024);

    public static readonly DetectionModel RtmDetM = new(
        "RTMDet-m", DetectorKind.RtmDet, "ziq/rtm", "rtmdet-m.onnx", "main",
        640, 640, 80, 0, 100L * 1024 * 1024);

    public static readonly DetectionModel YoloV8n = new(
        "YOLOv8n", DetectorKind.YoloV8, "Kalray/yolov8", "yolov8n.onnx", "main",
        640, 640, 80, 0, 12L * 1024 * 1024);

    public static readonly IReadOnlyList<DetectionModel> All = [RfDetrLarge2026, RtmDetM, YoloV8n];
}

public class DetectionConfig
{
    public DetectionModel Model { get; set; } = DetectionModels.RfDetrLarge2026;
    /// <summary>
    /// Folder that keeps downloaded models; when empty the model is downloaded into memory.
    /// </summary>
    public string? ModelPath { get; set; }
    public float ConfidenceThreshold { get; set; } = 0.5f;
    public int MaxDetections { get; set; } = 100;
    public string? HuggingFaceApiToken { get; set; }
    /// <summary>Fetches the model file from here instead of the model hub.</summary>
    public Uri? CustomModelUri { get; set; }
}
