/*
 * Checks the three object detectors against tiny generated models and a 64×64 test image, and
 * checks the COCO label tables. One theory runs the same assertions for each detector kind: box
 * order and coordinates, the confidence threshold, the detection cap and a moved object. Two facts
 * cover YOLOv8's zero-score case and the label numbering.
 */
using Evnobex.ObjectDetection;

namespace Evnobex.Ai.Tests;

public class DetectorTests
{
    /// <summary>
    /// Any kind other than RfDetr or RtmDet builds a YoloV8Detector.
    /// </summary>
    private static IObjectDetector Load(DetectorKind kind) => kind switch
    {
        DetectorKind.RfDetr => new RfDetrDetector(TinyModels.Build(kind), TinyModels.Model(kind)),
        DetectorKind.RtmDet => new RtmDetDetector(TinyModels.Build(kind), TinyModels.Model(kind)),
        _ => new YoloV8Detector(TinyModels.Build(kind), TinyModels.Model(kind)),
    };

    [Theory]
    [InlineData(DetectorKind.RfDetr, "person")]
    [InlineData(DetectorKind.RtmDet, "car")]
    [InlineData(DetectorKind.YoloV8, "dog")]
    public void Detects_the_drawn_object_in_image_pixels_with_threshold_and_count_applied(DetectorKind kind, string className)
    {
        using var detector = Load(kind);
        // 64×64: the top-left quadrant red, the bottom-right one half red.
        var image = TinyModels.Image(64);

        var found = detector.Detect(image, 64, 64, confidenceThreshold: 0.4f);

        // The full red quadrant first, then the half red one; YOLOv8's offset copy of the first
        // box is suppressed.
        Assert.Equal(2, found.Count);
        var best = found[0];
        Assert.Equal(className, best.ClassName);
        Assert.True(best.Confidence > 0.9f);
        Assert.Equal((0f, 0f, 32f, 32f), (best.X1, best.Y1, best.X2, best.Y2));
        Assert.Equal((32f, 32f, 64f, 64f), (found[1].X1, found[1].Y1, found[1].X2, found[1].Y2));

        // At 0.7 only the full red quadrant remains, so the half red box's confidence lies between
        // 0.4 and 0.7.
        Assert.Single(detector.Detect(image, 64, 64, confidenceThreshold: 0.7f));
        // maxDetections: 1 keeps only the highest-ranked box, which is the one of the drawn class.
        Assert.Equal(className, Assert.Single(detector.Detect(image, 64, 64, confidenceThreshold: 0.4f, maxDetections: 1)).ClassName);

        // redQuadrant: 1 puts the red square in the top-right and halfRedQuadrant: -1 draws no
        // half red one; the default threshold still finds the square at x 32 to 64.
        var moved = detector.Detect(TinyModels.Image(64, redQuadrant: 1, halfRedQuadrant: -1), 64, 64);
        Assert.Equal((32f, 0f, 64f, 32f), (moved[0].X1, moved[0].Y1, moved[0].X2, moved[0].Y2));
    }

    [Fact]
    public void YoloV8_skips_predictions_without_a_positive_class_score_at_threshold_zero()
    {
        // With every class score scaled to zero, even a threshold of 0 yields nothing, so a
        // prediction needs a score above zero to be kept.
        using var detector = new YoloV8Detector(TinyModels.Build(DetectorKind.YoloV8, yoloScoreScale: 0f), TinyModels.Model(DetectorKind.YoloV8));

        Assert.Empty(detector.Detect(TinyModels.Image(64), 64, 64, confidenceThreshold: 0f));
    }

    [Fact]
    public void Label_tables_follow_coco_numbering()
    {
        // The 91-entry table keeps the gaps in the COCO category ids as "N/A", while the 80-entry
        // table is contiguous. That is why stop sign sits at 13 in one table and at 11 in the
        // other.
        Assert.Equal(91, CocoClasses.Labels.Length);
        Assert.Equal(80, CocoClasses80.Labels.Length);
        Assert.Equal("N/A", CocoClasses.Labels[12]);
        Assert.Equal("stop sign", CocoClasses.Labels[13]);
        Assert.Equal("stop sign", CocoClasses80.Labels[11]);
        Assert.Equal("toothbrush", CocoClasses80.Labels[79]);
    }
}
