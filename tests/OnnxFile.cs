using Google.Protobuf;

namespace Tests;

/// <summary>
/// Writes a small ONNX model file (an ONNX file is a protobuf ModelProto; the field numbers are
/// those of onnx.proto): one float input of the given shape, and one output that is a constant
/// tensor, so whatever frame goes in, the same detections come out.
/// </summary>
internal static class OnnxFile
{
    public static void WriteConstantModel(string path, string input, long[] inputShape, string output, long[] outputShape, float[] values)
    {
        var tensor = Message(w =>
        {
            foreach (var d in outputShape) { w.WriteTag(1, WireFormat.WireType.Varint); w.WriteInt64(d); } // dims
            w.WriteTag(2, WireFormat.WireType.Varint); w.WriteInt32(1);                                    // data_type FLOAT
            w.WriteTag(4, WireFormat.WireType.LengthDelimited);                                             // float_data, packed
            w.WriteLength(values.Length * 4);
            foreach (var v in values) w.WriteFloat(v);
        });
        var node = Message(w =>
        {
            w.WriteTag(2, WireFormat.WireType.LengthDelimited); w.WriteString(output);     // output
            w.WriteTag(4, WireFormat.WireType.LengthDelimited); w.WriteString("Constant"); // op_type
            w.WriteTag(5, WireFormat.WireType.LengthDelimited);                            // attribute
            w.WriteBytes(Message(a =>
            {
                a.WriteTag(1, WireFormat.WireType.LengthDelimited); a.WriteString("value");
                a.WriteTag(5, WireFormat.WireType.LengthDelimited); a.WriteBytes(tensor);   // t
                a.WriteTag(20, WireFormat.WireType.Varint); a.WriteInt32(4);                // type TENSOR
            }));
        });
        var graph = Message(w =>
        {
            w.WriteTag(1, WireFormat.WireType.LengthDelimited); w.WriteBytes(node);
            w.WriteTag(2, WireFormat.WireType.LengthDelimited); w.WriteString("test");
            w.WriteTag(11, WireFormat.WireType.LengthDelimited); w.WriteBytes(ValueInfo(input, inputShape));
            w.WriteTag(12, WireFormat.WireType.LengthDelimited); w.WriteBytes(ValueInfo(output, outputShape));
        });
        var model = Message(w =>
        {
            w.WriteTag(1, WireFormat.WireType.Varint); w.WriteInt64(8);                     // ir_version
            w.WriteTag(7, WireFormat.WireType.LengthDelimited); w.WriteBytes(graph);        // graph
            w.WriteTag(8, WireFormat.WireType.LengthDelimited);                             // opset_import
            w.WriteBytes(Message(o => { o.WriteTag(2, WireFormat.WireType.Varint); o.WriteInt64(13); }));
        });
        File.WriteAllBytes(path, model.ToByteArray());
    }

    // ValueInfoProto{name, type: TypeProto{tensor_type: {elem_type FLOAT, shape: {dim: [{dim_value}]}}}}
    private static ByteString ValueInfo(string name, long[] shape) => Message(w =>
    {
        w.WriteTag(1, WireFormat.WireType.LengthDelimited); w.WriteString(name);
        w.WriteTag(2, WireFormat.WireType.LengthDelimited);
        w.WriteBytes(Message(t =>
        {
            t.WriteTag(1, WireFormat.WireType.LengthDelimited);
            t.WriteBytes(Message(tt =>
            {
                tt.WriteTag(1, WireFormat.WireType.Varint); tt.WriteInt32(1);
                tt.WriteTag(2, WireFormat.WireType.LengthDelimited);
                tt.WriteBytes(Message(s =>
                {
                    foreach (var d in shape)
                    {
                        s.WriteTag(1, WireFormat.WireType.LengthDelimited);
                        s.WriteBytes(Message(dim => { dim.WriteTag(1, WireFormat.WireType.Varint); dim.WriteInt64(d); }));
                    }
                }));
            }));
        }));
    });

    private static ByteString Message(Action<CodedOutputStream> write)
    {
        using var ms = new MemoryStream();
        using (var w = new CodedOutputStream(ms, true)) write(w);
        return ByteString.CopyFrom(ms.ToArray());
    }
}
