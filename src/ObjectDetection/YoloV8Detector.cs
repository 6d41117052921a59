/*
 * Runs a YOLOv8 ONNX model and turns its dense grid of predictions into a short list of
 * detections. Detect resizes the RGBA frame to the model input with Preprocess, runs the session
 * under the input name read at construction, and passes the first output to PostProcess.
 * PostProcess picks each prediction's best class, converts its centre box into image pixels and
 * sorts by confidence. ApplyNms then removes same-class boxes that overlap a stronger one,
 * measured by ComputeIoU. The session is the only state and Dispose releases it.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evnobex.ObjectDetection;

/// <summary>
/// Object detector using the YOLOv8 model (requires NMS post-processing).
/// Output format: [1, 84, 8400] (4 bbox + 80 classes).
/// </summary>
public sealed class YoloV8Detector : IObjectDetector
{
    private readonly InferenceSession _session;
    private readonly DetectionModel _model;
    private readonly string _inputName;

    /// <summary>
    /// Initializes the detector with a model file path.
    /// </summary>
    public YoloV8Detector(string modelPath, DetectionModel model)
    {
        _model = model;
        using var options = new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelPath, options);
        // The first declared input name is stored so that inference uses the graph's own name,
        // whatever it is.
        _inputName = _session.InputMetadata.Keys.First();
    }

    /// <summary>
    /// Initializes the detector with model bytes (for browser downloads).
    /// </summary>
    public YoloV8Detector(byte[] modelBytes, DetectionModel model)
    {
        _model = model;
        using var options = new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelBytes, options);
        _inputName = _session.InputMetadata.Keys.First();
    }

    public List<DetectionResult> Detect(
        byte[] rgbaPixels, int imageWidth, int imageHeight,
        float confidenceThreshold = 0.5f, int maxDetections = 100)
    {
        int inputW = _model.InputWidth;
        int inputH = _model.InputHeight;

        // Preprocess: YOLOv8 uses 0-1 normalization (mean=0, scale=1/255)
        var inputTensor = Preprocess(rgbaPixels, imageWidth, imageHeight, inputW, inputH);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, inputTensor),
        };

        using var results = _session.Run(inputs);
        // Only the first output is read; it must have attributes on its second axis and
        // predictions on its third.
        var output = results.First().AsTensor<float>();

        return PostProcess(output, imageWidth, imageHeight, inputW, inputH,
            confidenceThreshold, maxDetections);
    }

    private static DenseTensor<float> Preprocess(byte[] rgbaPixels, int srcW, int srcH, int dstW, int dstH)
    {
        // The frame is stretched to the input size, so its aspect ratio is not kept.
        var tensor = new DenseTensor<float>([1, 3, dstH, dstW]);

        float scaleX = (float)srcW / dstW;
        float scaleY = (float)srcH / dstH;

        for (int y = 0; y < dstH; y++)
        {
            float srcYf = y * scaleY;
            // For bilinear sampling, sy0 is the row at or above the mapped point and sy1 the row
            // below it, clamped to the last row; fy weights sy1.
            int sy0 = (int)srcYf;
            int sy1 = Math.Min(sy0 + 1, srcH - 1);
            float fy = srcYf - sy0;

            for (int x = 0; x < dstW; x++)
            {
                float srcXf = x * scaleX;
                int sx0 = (int)srcXf;
                int sx1 = Math.Min(sx0 + 1, srcW - 1);
                float fx = srcXf - sx0;

                for (int c = 0; c < 3; c++)
                {
                    // Bytes are read at offset c within each four-byte pixel, so only red, green
                    // and blue contribute and alpha is skipped.
                    byte v00 = rgbaPixels[(sy0 * srcW + sx0) * 4 + c];
                    byte v10 = rgbaPixels[(sy0 * srcW + sx1) * 4 + c];
                    byte v01 = rgbaPixels[(sy1 * srcW + sx0) * 4 + c];
                    byte v11 = rgbaPixels[(sy1 * srcW + sx1) * 4 + c];

                    float top = v00 + (v10 - v00) * fx;
                    float bottom = v01 + (v11 - v01) * fx;
                    float val = top + (bottom - top) * fy;

                    // YOLOv8: simple 0-1 normalization
                    tensor[0, c, y, x] = val / 255.0f;
                }
            }
        }

        return tensor;
    }

    private static List<DetectionResult> PostProcess(
        Tensor<float> output, int imageWidth, int imageHeight,
        int inputW, int inputH,
        float confidenceThreshold, int maxDetections)
    {
        // Output shape: [1, 84, 8400] — 4 bbox + 80 class scores per prediction
        var dims = output.Dimensions;
        int numAttributes = dims[1];
        int numPredictions = dims[2];

        // The first four attributes are the box and the rest are one score per class, so 84
        // attributes give 80 classes.
        int numClasses = numAttributes - 4;

        // Boxes are in input-space pixels, so each axis gets its own factor to reach the original
        // image.
        float scaleX = (float)imageWidth / inputW;
        float scaleY = (float)imageHeight / inputH;

        var candidates = new List<DetectionResult>();

        for (int i = 0; i < numPredictions; i++)
        {
            // Find best class
            int bestClass = -1;
            // Because bestScore starts at 0, a prediction whose class scores are all 0 or less
            // keeps bestClass -1 and is dropped; scores are compared as produced, with no sigmoid
            // applied.
            float bestScore = 0;
            for (int c = 0; c < numClasses; c++)
            {
                float score = output[0, 4 + c, i];
                if (score > bestScore)
                {
                    bestScore = score;
                    bestClass = c;
                }
            }

            if (bestClass < 0 || bestScore < confidenceThreshold)
                continue;

            // cx, cy, w, h in model input space
            float cx = output[0, 0, i];
            float cy = output[0, 1, i];
            float w = output[0, 2, i];
            float h = output[0, 3, i];

            // Convert to xyxy in original image space
            float x1 = (cx - w / 2) * scaleX;
            float y1 = (cy - h / 2) * scaleY;
            float x2 = (cx + w / 2) * scaleX;
            float y2 = (cy + h / 2) * scaleY;

            // Clamp
            x1 = Math.Max(0, Math.Min(x1, imageWidth));
            y1 = Math.Max(0, Math.Min(y1, imageHeight));
            x2 = Math.Max(0, Math.Min(x2, imageWidth));
            y2 = Math.Max(0, Math.Min(y2, imageHeight));

            string className = bestClass < CocoClasses80.Labels.Length
                ? CocoClasses80.Labels[bestClass]
                : $"class_{bestClass}";

            candidates.Add(new DetectionResult
            {
                ClassId = bestClass,
                ClassName = className,
                Confidence = bestScore,
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
            });
        }

        // Sort by confidence descending
        candidates.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));

        // Apply NMS
        return ApplyNms(candidates, iouThreshold: 0.45f, maxDetections);
    }

    /// <summary>
    /// This is greedy suppression and relies on candidates already being sorted by descending
    /// confidence. Each box not yet suppressed is kept and then marks later boxes of the same class
    /// whose IoU with it exceeds iouThreshold. Boxes of different classes never suppress each
    /// other, and the loop stops once the kept list reaches maxDetections.
    /// </summary>
    private static List<DetectionResult> ApplyNms(
        List<DetectionResult> candidates, float iouThreshold, int maxDetections)
    {
        var kept = new List<DetectionResult>();
        var suppressed = new bool[candidates.Count];

        for (int i = 0; i < candidates.Count; i++)
        {
            if (suppressed[i])
                continue;

            kept.Add(candidates[i]);
            if (kept.Count >= maxDetections)
                break;

            // Suppress overlapping boxes of the same class
            for (int j = i + 1; j < candidates.Count; j++)
            {
                if (suppressed[j])
                    continue;

                if (candidates[j].ClassId != candidates[i].ClassId)
                    continue;

                float iou = ComputeIoU(candidates[i], candidates[j]);
                // The comparison is strict, so an IoU of exactly 0.45 does not suppress.
                if (iou > iouThreshold)
                    suppressed[j] = true;
            }
        }

        return kept;
    }

    /// <summary>
    /// Computes intersection over union of two corner boxes; for (0,0,10,10) and (5,0,15,10) the
    /// overlap is 5 x 10 = 50 and the union 100 + 100 - 50 = 150, giving about 0.33, which stays
    /// below 0.45.
    /// </summary>
    private static float ComputeIoU(DetectionResult a, DetectionResult b)
    {
        float xx1 = Math.Max(a.X1, b.X1);
        float yy1 = Math.Max(a.Y1, b.Y1);
        float xx2 = Math.Min(a.X2, b.X2);
        float yy2 = Math.Min(a.Y2, b.Y2);

        // When the boxes do not overlap, the negative width or height of the overlap is clamped to
        // 0.
        float intersection = Math.Max(0, xx2 - xx1) * Math.Max(0, yy2 - yy1);
        float areaA = (a.X2 - a.X1) * (a.Y2 - a.Y1);
        float areaB = (b.X2 - b.X1) * (b.Y2 - b.Y1);
        float union = areaA + areaB - intersection;

        // A zero union, such as when both boxes have no area, returns 0 instead of dividing by
        // zero.
        return union > 0 ? intersection / union : 0;
    }

    public void Dispose()
    {
        _session?.Dispose();
    }
}
