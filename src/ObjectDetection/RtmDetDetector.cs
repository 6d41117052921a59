/*
 * Runs an RTMDet ONNX model whose graph already emits final boxes, scores and labels, and maps
 * them back onto the caller's image. Detect resizes and normalizes the RGBA frame through
 * Preprocess and feeds it under the input name read from the session at construction. It then
 * passes the first output as boxes with scores and the second as labels to PostProcess, together
 * with the scale from model input to image size. PostProcess filters by score, rescales and clamps
 * the boxes, and keeps the most confident results; the session is the only state and Dispose
 * releases it.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Evnobex.ObjectDetection;

/// <summary>
/// Object detector using the RTMDet model (includes NMS in ONNX graph).
/// Output format: dets [B, N, 5] (x1, y1, x2, y2, score) + labels [B, N].
/// </summary>
public sealed class RtmDetDetector : IObjectDetector
{
    private readonly InferenceSession _session;
    private readonly DetectionModel _model;
    private readonly string _inputName;

    /// <summary>
    /// These are the ImageNet mean and standard deviation multiplied by 255 (0.485 x 255 = 123.675,
    /// 0.229 x 255 = 58.395), so subtracting them from a 0-255 value gives the same result as
    /// dividing by 255 first.
    /// </summary>
    private static readonly float[] Mean = [123.675f, 116.28f, 103.53f];
    private static readonly float[] Std = [58.395f, 57.12f, 57.375f];

    /// <summary>
    /// Initializes the detector with a model file path.
    /// </summary>
    public RtmDetDetector(string modelPath, DetectionModel model)
    {
        _model = model;
        using var options = new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = Environment.ProcessorCount,
        };
        _session = new InferenceSession(modelPath, options);
        // The first declared input is used, so the graph is expected to take a single image input.
        _inputName = _session.InputMetadata.Keys.First();
    }

    /// <summary>
    /// Initializes the detector with model bytes (for browser downloads).
    /// </summary>
    public RtmDetDetector(byte[] modelBytes, DetectionModel model)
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

        // Preprocess
        var inputTensor = Preprocess(rgbaPixels, imageWidth, imageHeight, inputW, inputH);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, inputTensor),
        };

        using var results = _session.Run(inputs);

        // Outputs are taken by position: the first must be the float detections and the second the
        // integer labels, with rows in the same order.
        var dets = results.ElementAt(0).AsTensor<float>(); // [1, N, 5]
        var labels = results.ElementAt(1).AsTensor<long>(); // [1, N]

        int numDetections = dets.Dimensions[1];

        // Scale factors to original image
        float scaleX = (float)imageWidth / inputW;
        float scaleY = (float)imageHeight / inputH;

        return PostProcess(dets, labels, numDetections, scaleX, scaleY,
            imageWidth, imageHeight, confidenceThreshold, maxDetections);
    }

    private static DenseTensor<float> Preprocess(byte[] rgbaPixels, int srcW, int srcH, int dstW, int dstH)
    {
        var tensor = new DenseTensor<float>([1, 3, dstH, dstW]);

        float scaleX = (float)srcW / dstW;
        float scaleY = (float)srcH / dstH;

        for (int y = 0; y < dstH; y++)
        {
            float srcYf = y * scaleY;
            int sy0 = (int)srcYf;
            // This is the same bilinear sampling as in the other detectors: sy1 is clamped to the
            // last row, and fy is the weight given to that lower row.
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
                    // Only bytes 0..2 of each four-byte pixel are read, so alpha is ignored.
                    byte v00 = rgbaPixels[(sy0 * srcW + sx0) * 4 + c];
                    byte v10 = rgbaPixels[(sy0 * srcW + sx1) * 4 + c];
                    byte v01 = rgbaPixels[(sy1 * srcW + sx0) * 4 + c];
                    byte v11 = rgbaPixels[(sy1 * srcW + sx1) * 4 + c];

                    float top = v00 + (v10 - v00) * fx;
                    float bottom = v01 + (v11 - v01) * fx;
                    float val = top + (bottom - top) * fy;

                    // RTMDet uses mean/std normalization (not /255 + ImageNet)
                    tensor[0, c, y, x] = (val - Mean[c]) / Std[c];
                }
            }
        }

        return tensor;
    }

    private static List<DetectionResult> PostProcess(
        Tensor<float> dets, Tensor<long> labels, int numDetections,
        float scaleX, float scaleY,
        int imageWidth, int imageHeight,
        float confidenceThreshold, int maxDetections)
    {
        var results = new List<DetectionResult>();

        for (int i = 0; i < numDetections; i++)
        {
            // The score is the fifth field of each row, and a row scoring below the threshold is
            // skipped before its label is read.
            float score = dets[0, i, 4];

            if (score < confidenceThreshold)
                continue;

            int classId = (int)labels[0, i];

            // Box coordinates in model input space -> original image space
            float x1 = dets[0, i, 0] * scaleX;
            float y1 = dets[0, i, 1] * scaleY;
            float x2 = dets[0, i, 2] * scaleX;
            float y2 = dets[0, i, 3] * scaleY;

            // Clamp
            x1 = Math.Max(0, Math.Min(x1, imageWidth));
            y1 = Math.Max(0, Math.Min(y1, imageHeight));
            x2 = Math.Max(0, Math.Min(x2, imageWidth));
            y2 = Math.Max(0, Math.Min(y2, imageHeight));

            // A label id beyond the table gets a "class_N" name.
            string className = classId < CocoClasses80.Labels.Length
                ? CocoClasses80.Labels[classId]
                : $"class_{classId}";

            results.Add(new DetectionResult
            {
                ClassId = classId,
                ClassName = className,
                Confidence = score,
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
            });
        }

        // Sort by confidence descending
        results.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));

        // Limit
        if (results.Count > maxDetections)
            results.RemoveRange(maxDetections, results.Count - maxDetections);

        // No suppression is done here; the rows are only filtered, sorted by confidence and cut to
        // maxDetections.
        return results;
    }

    public void Dispose()
    {
        _session?.Dispose();
    }
}
