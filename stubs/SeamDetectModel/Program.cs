// Stand-in for the trained seam-detection model Resources/AI/SeamDetect.AI, which can't be had
// here. It writes a plain ONNX graph (opset 13, IR version 7) with the inputs and outputs that
// SeamDetection.LoadModel declares, computing its boxes from the image it is given: every 8x8
// cell that is darker than the 15 cells around it in its row becomes a box of class "right".
// Write it again from the repository root with:
//     dotnet run --project stubs/SeamDetectModel -- stubs/SeamDetect.AI
using System.Linq;
using Onnx;

namespace SeamDetectModel
{
    /// <summary>
    /// Builds an ONNX model and writes it to the path in the first argument, or to
    /// stubs/SeamDetect.AI when none is given. Main declares the inputs and outputs, then adds the
    /// nodes and their constant initializers, and each node is named after its single output. The
    /// helpers only wrap the protobuf types. Only the first 57,600 rows of output (240 × 240 cells)
    /// hold cell data. Pad fills the rest, up to 226,800 rows, with zeros. The outputs 789, 1072
    /// and 1355 come from ConstantOfShape with no value attribute, so they are all zeros.
    /// </summary>
    class Program
    {
        const int Cells = 240;
        const int CellSize = 8;
        const int Rows = 226800;

        static void Main(string[] args)
        {
            var graph = new GraphProto { Name = "SeamDetectStandIn" };
            graph.Input.Add(Value("images", 1, 3, 1920, 1920));
            graph.Output.Add(Value("output", 1, Rows, 8));
            graph.Output.Add(Value("789", 1, 3, 240, 240, 8));
            graph.Output.Add(Value("1072", 1, 3, 120, 120, 8));
            graph.Output.Add(Value("1355", 1, 3, 60, 60, 8));

            // objectness = clip(4 x max(0, mean of the 15 cells around it in its row - cell), 0, 1)
            graph.Node.Add(Node("ReduceMean", new[] { "images" }, "grey", Ints("axes", 1)));
            graph.Node.Add(Node("AveragePool", new[] { "grey" }, "cell", Ints("kernel_shape", CellSize, CellSize), Ints("strides", CellSize, CellSize)));
            graph.Node.Add(Node("AveragePool", new[] { "cell" }, "rowMean", Ints("kernel_shape", 1, 15), Ints("strides", 1, 1), Ints("pads", 0, 7, 0, 7)));
            graph.Node.Add(Node("Sub", new[] { "rowMean", "cell" }, "diff"));
            graph.Node.Add(Node("Relu", new[] { "diff" }, "darkness"));
            graph.Node.Add(Node("Mul", new[] { "darkness", "four" }, "scaled"));
            graph.Node.Add(Node("Clip", new[] { "scaled", "zero", "one" }, "objGrid"));
            graph.Node.Add(Node("Reshape", new[] { "objGrid", "column" }, "obj"));

            // Cell centres in the 1920 picture, one row per cell, row by row.
            graph.Node.Add(Node("Range", new[] { "half", "end", "step" }, "centres"));
            graph.Node.Add(Node("Reshape", new[] { "centres", "asRow" }, "xRow"));
            graph.Node.Add(Node("Reshape", new[] { "centres", "asColumn" }, "yColumn"));
            graph.Node.Add(Node("Expand", new[] { "xRow", "grid" }, "xGrid"));
            graph.Node.Add(Node("Expand", new[] { "yColumn", "grid" }, "yGrid"));
            graph.Node.Add(Node("Reshape", new[] { "xGrid", "column" }, "cx"));
            graph.Node.Add(Node("Reshape", new[] { "yGrid", "column" }, "cy"));
            graph.Node.Add(Node("Expand", new[] { "size", "cellCount" }, "wh"));
            graph.Node.Add(Node("Expand", new[] { "classes", "cellCount" }, "scores"));
            graph.Node.Add(Node("Concat", new[] { "cx", "cy", "wh", "obj", "scores" }, "cellRows", Int("axis", 1)));
            graph.Node.Add(Node("Pad", new[] { "cellRows", "padRows" }, "allRows"));
            graph.Node.Add(Node("Reshape", new[] { "allRows", "outputShape" }, "output"));
            graph.Node.Add(Node("ConstantOfShape", new[] { "shape789" }, "789"));
            graph.Node.Add(Node("ConstantOfShape", new[] { "shape1072" }, "1072"));
            graph.Node.Add(Node("ConstantOfShape", new[] { "shape1355" }, "1355"));

            graph.Initializer.Add(Floats("four", 4f));
            graph.Initializer.Add(Floats("zero", 0f));
            graph.Initializer.Add(Floats("one", 1f));
            graph.Initializer.Add(Floats("half", CellSize / 2f));
            graph.Initializer.Add(Floats("end", Cells * CellSize));
            graph.Initializer.Add(Floats("step", CellSize));
            graph.Initializer.Add(Floats("size", new long[] { 1, 2 }, CellSize, CellSize));
            graph.Initializer.Add(Floats("classes", new long[] { 1, 3 }, 1f, 0f, 0f));
            graph.Initializer.Add(Longs("column", -1, 1));
            graph.Initializer.Add(Longs("asRow", 1, Cells));
            graph.Initializer.Add(Longs("asColumn", Cells, 1));
            graph.Initializer.Add(Longs("grid", Cells, Cells));
            graph.Initializer.Add(Longs("cellCount", Cells * Cells, 1));
            graph.Initializer.Add(Longs("padRows", 0, 0, Rows - Cells * Cells, 0));
            graph.Initializer.Add(Longs("outputShape", 1, Rows, 8));
            graph.Initializer.Add(Longs("shape789", 1, 3, 240, 240, 8));
            graph.Initializer.Add(Longs("shape1072", 1, 3, 120, 120, 8));
            graph.Initializer.Add(Longs("shape1355", 1, 3, 60, 60, 8));

            var model = new ModelProto { IrVersion = 7, ProducerName = "SeamDetectModel", Graph = graph };
            model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 13 });
            model.WriteToFile(args.Length > 0 ? args[0] : "stubs/SeamDetect.AI");
        }

        static ValueInfoProto Value(string name, params long[] dims)
        {
            var shape = new TensorShapeProto();
            shape.Dim.Add(dims.Select(d => new TensorShapeProto.Types.Dimension { DimValue = d }));
            var tensor = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape };
            return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = tensor } };
        }

        static NodeProto Node(string opType, string[] inputs, string output, params AttributeProto[] attributes)
        {
            var node = new NodeProto { OpType = opType, Name = output };
            node.Input.Add(inputs);
            node.Output.Add(output);
            node.Attribute.Add(attributes);
            return node;
        }

        static AttributeProto Ints(string name, params long[] values)
        {
            var attribute = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
            attribute.Ints.Add(values);
            return attribute;
        }

        static AttributeProto Int(string name, long value)
        {
            return new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };
        }

        static TensorProto Floats(string name, float value)
        {
            return Floats(name, new long[0], value);
        }

        static TensorProto Floats(string name, long[] dims, params float[] values)
        {
            var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
            tensor.Dims.Add(dims);
            tensor.FloatData.Add(values);
            return tensor;
        }

        static TensorProto Longs(string name, params long[] values)
        {
            var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64 };
            tensor.Dims.Add(values.Length);
            tensor.Int64Data.Add(values);
            return tensor;
        }
    }
}
