using Evnobex.ObjectDetection;
using Google.Protobuf;
using Onnx;

namespace Evnobex.Ai.Tests;

/// <summary>
/// Tiny ONNX graphs with each detector's input and output shapes. Each one scales its input to
/// 32×32, pools the red channel over the four 16×16 quadrants (one query each, row by row) and
/// scores a quadrant by how red it is; the boxes are the quadrants (in 32×32 input space). So an
/// object drawn in red is found where it was drawn.
/// </summary>
internal static class TinyModels
{
    public const int Side = 32;

    public static DetectionModel Model(DetectorKind kind, int side = Side) => DetectionModels.All.Single(m => m.Detector == kind)
        with { InputWidth = side, InputHeight = side, NumQueries = 4 };

    /// <summary>yoloScoreScale multiplies YOLOv8's class scores; 0 gives a model that scores nothing.</summary>
    public static byte[] Build(DetectorKind kind, float yoloScoreScale = 1f) => kind switch
    {
        DetectorKind.RfDetr => RfDetr(),
        DetectorKind.RtmDet => RtmDet(),
        _ => YoloV8(yoloScoreScale),
    };

    /// <summary>An RGBA image of side×side, black, with one quadrant red and the right-hand half of another.</summary>
    public static byte[] Image(int side, int redQuadrant = 0, int halfRedQuadrant = 3)
    {
        var pixels = new byte[side * side * 4];
        var half = side / 2;
        for (var y = 0; y < side; y++)
        for (var x = 0; x < side; x++)
        {
            var quadrant = (y / half) * 2 + x / half;
            var red = quadrant == redQuadrant || (quadrant == halfRedQuadrant && x % half < half / 2);
            pixels[(y * side + x) * 4] = red ? (byte)255 : (byte)0;
            pixels[(y * side + x) * 4 + 3] = 255;
        }
        return pixels;
    }

    // RF-DETR: "input" → boxes [1,4,4] (normalised cx, cy, w, h) and logits [1,4,91]; the red quadrant scores class 1.
    private static byte[] RfDetr()
    {
        var w = new float[91];
        var b = Enumerable.Repeat(-10f, 91).ToArray();
        (w[1], b[1]) = (4f, 0f);
        return Graph("input", Quadrants("input").Concat(
            [
                Node("MatMul", ["q", "w"], "mm"),
                Node("Add", ["mm", "b"], "logits"),
                Node("Identity", ["grid"], "boxes"),
            ]),
            [Floats("w", [1, 91], w), Floats("b", [91], b), Floats("grid", [1, 4, 4], Grid((cx, cy) => [cx / Side, cy / Side, 0.5f, 0.5f]))],
            [("boxes", 1), ("logits", 1)]);
    }

    // RTMDet: dets [1,4,5] (x1, y1, x2, y2 in input pixels, score) and int64 labels [1,4], all class 2.
    private static byte[] RtmDet() => Graph("image", Quadrants("image").Concat(
        [
            Node("Mul", ["q", "k"], "qk"),
            Node("Sigmoid", ["qk"], "score"),
            Node("Concat", ["grid", "score"], "dets", Int("axis", 2)),
            Node("Identity", ["classes"], "labels"),
        ]),
        [Floats("k", [1], 4f), Floats("grid", [1, 4, 4], Grid((cx, cy) => [cx - 8, cy - 8, cx + 8, cy + 8])), Longs("classes", [1, 4], 2, 2, 2, 2)],
        [("dets", 1), ("labels", 7)]);

    // YOLOv8: [1,84,5] (cx, cy, w, h in input pixels, then 80 class scores); the fifth prediction repeats
    // the first quadrant 2 px off with 0.9 of its score, for suppression to remove; class 16 scores.
    private static byte[] YoloV8(float scoreScale)
    {
        var w = new float[80];
        var b = Enumerable.Repeat(-10f, 80).ToArray();
        (w[16], b[16]) = (8f, -4f);
        var grid = Grid((cx, cy) => [cx, cy, 16, 16]).Concat([10f, 10f, 16f, 16f]).ToArray();
        return Graph("images", Quadrants("images").Concat(
            [
                Node("Gather", ["q", "pick"], "q5", Int("axis", 1)),
                Node("MatMul", ["q5", "w"], "mm"),
                Node("Add", ["mm", "b"], "logit"),
                Node("Sigmoid", ["logit"], "sig"),
                Node("Mul", ["sig", "scale"], "scores"),
                Node("Concat", ["grid", "scores"], "rows", Int("axis", 2)),
                Node("Transpose", ["rows"], "output0", Ints("perm", 0, 2, 1)),
            ]),
            [Longs("pick", [5], 0, 1, 2, 3, 0), Floats("w", [1, 80], w), Floats("b", [80], b),
             Floats("scale", [1, 5, 1], scoreScale, scoreScale, scoreScale, scoreScale, 0.9f * scoreScale), Floats("grid", [1, 5, 4], grid)],
            [("output0", 1)]);
    }

    /// <summary>Scaled to 32×32 → red channel → 2×2 average pool → q [1,4,1].</summary>
    private static NodeProto[] Quadrants(string input) =>
    [
        Node("Resize", [input, "", "", "size"], "scaled"),
        Node("Conv", ["scaled", "red"], "r"),
        Node("AveragePool", ["r"], "pooled", Ints("kernel_shape", 16, 16), Ints("strides", 16, 16)),
        Node("Reshape", ["pooled", "qshape"], "q"),
    ];

    private static float[] Grid(Func<float, float, float[]> box)
        => Enumerable.Range(0, 4).SelectMany(i => box(i % 2 * 16 + 8, i / 2 * 16 + 8)).ToArray();

    private static byte[] Graph(string input, IEnumerable<NodeProto> nodes, TensorProto[] constants, (string Name, int Type)[] outputs)
    {
        var graph = new GraphProto { Name = "tiny" };
        graph.Node.AddRange(nodes);
        graph.Initializer.AddRange(constants);
        graph.Initializer.Add(Floats("red", [1, 3, 1, 1], 1, 0, 0));
        graph.Initializer.Add(Longs("qshape", [3], 1, 4, 1));
        graph.Initializer.Add(Longs("size", [4], 1, 3, Side, Side));
        graph.Input.Add(Value(input, 1, null));
        graph.Output.AddRange(outputs.Select(o => Value(o.Name, o.Type, null)));
        var model = new ModelProto { IrVersion = 8, Graph = graph };
        model.OpsetImport.Add(new OperatorSetIdProto { Version = 17 });
        return model.ToByteArray();
    }

    private static NodeProto Node(string op, string[] inputs, string output, params AttributeProto[] attributes)
    {
        var node = new NodeProto { OpType = op, Name = output };
        node.Input.AddRange(inputs);
        node.Output.Add(output);
        node.Attribute.AddRange(attributes);
        return node;
    }

    private static AttributeProto Int(string name, long value)
        => new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    private static AttributeProto Ints(string name, params long[] values)
    {
        var attribute = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
        attribute.Ints.AddRange(values);
        return attribute;
    }

    private static TensorProto Floats(string name, long[] dims, params float[] values)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        tensor.Dims.AddRange(dims);
        tensor.FloatData.AddRange(values);
        return tensor;
    }

    private static TensorProto Longs(string name, long[] dims, params long[] values)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64 };
        tensor.Dims.AddRange(dims);
        tensor.Int64Data.AddRange(values);
        return tensor;
    }

    private static ValueInfoProto Value(string name, int elementType, long[]? dims)
    {
        var tensor = new TypeProto.Types.Tensor { ElemType = elementType };
        if (dims is not null)
        {
            tensor.Shape = new TensorShapeProto();
            tensor.Shape.Dim.AddRange(dims.Select(d => new TensorShapeProto.Types.Dimension { DimValue = d }));
        }
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
    }
}
