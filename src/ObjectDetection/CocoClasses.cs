namespace Evnobex.ObjectDetection;

/// <summary>
/// COCO labels indexed by the original category id (1-90); 0 and the ids COCO leaves unused
/// are "N/A".
/// </summary>
public static class CocoClasses
{
    public static readonly string[] Labels =
    [
        "N/A", "person", "bicycle", "car", "motorcycle", "airplane", "bus", "train", "truck", "boat",
        "traffic light", "fire hydrant", "N/A", "stop sign", "parking meter", "bench", "bird", "cat", "dog", "horse",
        "sheep", "cow", "elephant", "bear", "zebra", "giraffe", "N/A", "backpack", "umbrella", "N/A",
        "N/A", "handbag", "tie", "suitcase", "frisbee", "skis", "snowboard", "sports ball", "kite", "baseball bat",
        "baseball glove", "skateboard", "surfboard", "tennis racket", "bottle", "N/A", "wine glass", "cup", "fork", "knife",
        "spoon", "bowl", "banana", "apple", "sandwich", "orange", "broccoli", "carrot", "hot dog", "pizza",
        "donut", "cake", "chair", "couch", "potted plant", "bed", "N/A", "dining table", "N/A", "N/A",
        "toilet", "N/A", "tv", "laptop", "mouse", "remote", "keyboard", "cell phone", "microwave", "oven",
        "toaster", "sink", "refrigerator", "N/A", "book", "clock", "vase", "scissors", "teddy bear", "hair drier",
        "toothbrush",
    ];
}

/// <summary>
/// The 80 COCO labels in contiguous order, as the 80-class models number them.
/// </summary>
public static class CocoClasses80
{
    public static readonly string[] Labels = CocoClasses.Labels.Skip(1).Where(l => l != "N/A").ToArray();
}
