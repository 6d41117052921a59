/*
 * Runs an RF-DETR ONNX model on an RGBA frame and turns its per-query outputs into detections in
 * pixel coordinates. Detect resizes and normalizes the frame through Preprocess, runs the session
 * with one tensor named "input", tells the logits output from the boxes output by shape, and
 * passes both flat arrays to PostProcess. PostProcess scores each query with a per-class sigmoid,
 * converts the boxes that pass into pixel corners, and keeps the most confident ones. The session
 * is the only state, is shared by every call, and is released by Dispose.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evnobex.ObjectDetection;

/// <summary>
/// Object detector using the RF-DETR model (DINOv2-based, 300 queries, no NMS).
/// </summary>
public sealed class RfDetrDetector : IObjectDetector
{
    private readonly InferenceSession _session;
    private readonly DetectionModel _model;

    // ImageNet normalization (applied AFTER dividing by 255)
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    /// <summary>
    /// Mean and Std are indexed by channel c in RGB order and expect values already scaled to
    /// [0,1]; for example a red byte of 255 becomes (1 - 0.485) / 0.229 ≈ 2.249.
    /// </summary>
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];

    /// <summary>
    /// Initializes the detector with a model file path.
    /// </summary>
    public RfDetrDetector(string modelPath, DetectionModel model)
    {
        _model = model;
        // InterOpNumThreads = 1 runs graph nodes one after another, while each node may use every
        // logical core; the options object is disposed when the constructor returns, after the
        // session has been built from it.
        using var options = new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Initializes the detector with model bytes (for browser downloads).
    /// </summary>
    public RfDetrDetector(byte[] modelBytes, DetectionModel model)
    {
        _model = model;
        using var options = new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelBytes, options);
    }

    public List<DetectionResult> Detect(
        byte[] rgbaPixels, int imageWidth, int imageHeight,
        float confidenceThreshold = 0.5f, int maxDetections = 100)
    {
        int inputW = _model.InputWidth;
        int inputH = _model.InputHeight;
        // NumQueries and NumClasses come from the model description, not from the output tensors,
        // so they must match the exported graph for the flat indexing in PostProcess to line up.
        int numQueries = _model.NumQueries;
        int numClasses = _model.NumClasses;

        // Preprocess
        var inputTensor = Preprocess(rgbaPixels, imageWidth, imageHeight, inputW, inputH);
        // The input name is fixed here rather than read from the session metadata, so the exported
        // graph must name its input "input".
        var inputName = "input";

        // Run inference
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(inputName, inputTensor),
        };

        using var results = _session.Run(inputs);

        // RF-DETR outputs: pred_logits and pred_boxes
        // The output order may vary; identify by shape
        var output1 = results.ElementAt(0);
        var output2 = results.ElementAt(1);

        float[] logits, boxes;
        var t1 = output1.AsTensor<float>();
        var t2 = output2.AsTensor<float>();

        // Determine which is logits (has numClasses in last dim) and which is boxes (has 4 in last dim)
        if (t1.Dimensions[2] == numClasses)
        {
            // Both arrays are flattened row-major, so the logit for query q and class c sits at q
            // * numClasses + c, and box field k of query q sits at q * 4 + k.
            logits = t1.ToArray();
            boxes = t2.ToArray();
        }
        else
        {
            boxes = t1.ToArray();
            logits = t2.ToArray();
        }

        // Post-process
        return PostProcess(logits, boxes, numQueries, numClasses, imageWidth, imageHeight,
            confidenceThreshold, maxDetections);
    }

    private static DenseTensor<float> Preprocess(byte[] rgbaPixels, int srcW, int srcH, int dstW, int dstH)
    {
        // The frame is stretched to dstW x dstH without keeping its aspect ratio, and the tensor
        // is laid out NCHW with a batch of one.
        var tensor = new DenseTensor<float>([1, 3, dstH, dstW]);

        // Bilinear resize + normalize
        float scaleX = (float)srcW / dstW;
        float scaleY = (float)srcH / dstH;

        for (int y = 0; y < dstH; y++)
        {
            // Each destination row maps back to srcY = y * scaleY; sy1 is clamped so the last
            // source row pairs with itself, and fy is the weight given to sy1.
            float srcYf = y * scaleY;
            int sy0 = (int)srcYf;
            int sy1 = Math.Min(sy0 + 1, srcH - 1);
            float fy = srcYf - sy0;

            for (int x = 0; x < dstW; x++)
            {
                // For a 1280-wide frame into a 640-wide input, scaleX is 2 and x = 3 samples
                // source column 6 with fx = 0; for a 320-wide frame, scaleX is 0.5 and x = 3 lands
                // at 1.5, blending columns 1 and 2 equally.
                float srcXf = x * scaleX;
                int sx0 = (int)srcXf;
                int sx1 = Math.Min(sx0 + 1, srcW - 1);
                float fx = srcXf - sx0;

                for (int c = 0; c < 3; c++)
                {
                    // Bilinear interpolation from RGBA source
                    byte v00 = rgbaPixels[(sy0 * srcW + sx0) * 4 + c];
                    // Pixels are four bytes each in row-major order, and c runs only over 0..2, so
                    // the alpha byte at offset 3 is never read; the array must hold at least srcW
                    // * srcH * 4 bytes.
                    byte v10 = rgbaPixels[(sy0 * srcW + sx1) * 4 + c];
                    byte v01 = rgbaPixels[(sy1 * srcW + sx0) * 4 + c];
                    byte v11 = rgbaPixels[(sy1 * srcW + sx1) * 4 + c];

                    float top = v00 + (v10 - v00) * fx;
                    float bottom = v01 + (v11 - v01) * fx;
                    float val = top + (bottom - top) * fy;

                    // Normalize: scale to [0,1], then ImageNet normalization
                    float normalized = val / 255.0f;
                    normalized = (normalized - Mean[c]) / Std[c];

                    tensor[0, c, y, x] = normalized;
                }
            }
        }

        return tensor;
    }

    private static List<DetectionResult> PostProcess(
        float[] logits, float[] boxes, int numQueries, int numClasses,
        int imageWidth, int imageHeight,
        float confidenceThreshold, int maxDetections)
    {
        var candidates = new List<DetectionResult>();

        // Each query is judged on its own with no suppression step, so overlapping boxes from
        // different queries are all returned if they pass the threshold.
        for (int q = 0; q < numQueries; q++)
        {
            // Find best class (skip class 0)
            float bestScore = float.MinValue;
            int bestClass = 0;
            // Scores use an independent sigmoid per class rather than a softmax, and class 0 is
            // never a candidate; if numClasses is 1 or less, bestScore stays float.MinValue and
            // the query is dropped below.
            for (int c = 1; c < numClasses; c++)
            {
                float score = Sigmoid(logits[q * numClasses + c]);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestClass = c;
                }
            }

            if (bestScore < confidenceThreshold)
                continue;

            // Convert cxcywh (normalized) to xyxy (pixel coords)
            float cx = boxes[q * 4 + 0];
            float cy = boxes[q * 4 + 1];
            float w = boxes[q * 4 + 2];
            float h = boxes[q * 4 + 3];

            // Boxes are centre, width and height as fractions of the frame, so they scale by the
            // original image size rather than the model input: cx 0.5 and w 0.2 on a
            // 1000-pixel-wide image give x1 400 and x2 600.
            float x1 = (cx - w / 2) * imageWidth;
            float y1 = (cy - h / 2) * imageHeight;
            float x2 = (cx + w / 2) * imageWidth;
            float y2 = (cy + h / 2) * imageHeight;

            // Clamp to image bounds
            x1 = Math.Max(0, Math.Min(x1, imageWidth));
            y1 = Math.Max(0, Math.Min(y1, imageHeight));
            x2 = Math.Max(0, Math.Min(x2, imageWidth));
            y2 = Math.Max(0, Math.Min(y2, imageHeight));

            // A class id past the end of the label table gets a "class_N" name instead of
            // throwing.
            string className = bestClass < CocoClasses.Labels.Length
                ? CocoClasses.Labels[bestClass]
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

        // Limit
        if (candidates.Count > maxDetections)
            candidates.RemoveRange(maxDetections, candidates.Count - maxDetections);

        // The list was sorted by confidence before truncation, so the maxDetections entries kept
        // are the highest-scoring queries.
        return candidates;
    }

    /// <summary>
    /// For very negative x, MathF.Exp(-x) overflows to infinity and the result becomes 0 rather
    /// than NaN.
    /// </summary>
    private static float Sigmoid(float x) => 1.0f / (1.0f + MathF.Exp(-x));

    public void Dispose()
    {
        _session?.Dispose();
    }
}
