/*
 * Runs an ONNX model described by a ModelManifest. Each way of constructing it builds an
 * InferenceSession, which the instance owns, and rejects the session unless its output names match
 * the manifest's. Run passes three id arrays as [1, length] tensors and packs into a BlockRecord
 * the float outputs that the manifest's SchemaVersion calls for.
 */
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Paprika.Shared.Nutrition;
namespace Recipes;
public sealed class OnnxNutritionModel : IJobRunner, IDisposable
{
    private readonly InferenceSession session;
    private readonly ModelManifest manifest;
    public OnnxNutritionModel(string modelPath, ModelManifest manifest)
        : this(new InferenceSession(modelPath), manifest)
    {
    }
    public OnnxNutritionModel(byte[] model, ModelManifest manifest)
        : this(CreateSession(model), manifest)
    {
    }
    /// <summary>
    /// Both public constructors end here. If the checks fail, the caller never gets an instance to
    /// dispose, so the catch disposes the session before rethrowing.
    /// </summary>
    private OnnxNutritionModel(InferenceSession session, ModelManifest manifest)
    {
        this.session = session;
        try
        {
            ArgumentNullException.ThrowIfNull(manifest, nameof(manifest));
            this.manifest = manifest;
            // Both lists are sorted and compared element by element, so order is ignored but
            // counts are not: outputs {a, b} match {b, a} but not {a, a, b}.
            if (!this.session.OutputMetadata.Keys.OrderBy(name => name,
                    StringComparer.Ordinal).SequenceEqual(manifest.OutputNames.OrderBy(name => name,
                        StringComparer.Ordinal),
                    StringComparer.Ordinal))
            {
                throw new InvalidDataException("This ONNX package does not expose " +
                                               "the manifest's output names.");
            }
        }
        catch
        {
            this.session.Dispose();
            throw;
        }
    }
    public static OnnxNutritionModel Load(Stream stream, ModelManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(stream, nameof(stream));
        var bytes = ReadAllBytes(stream);
        if (bytes.Length == 0)
            throw new InvalidDataException("This ONNX model file is empty.");
        return new OnnxNutritionModel(bytes, manifest);
    }
    private static byte[] ReadAllBytes(Stream stream)
    {
        try
        {
            // Only the bytes after the current position are read: Length 10 at Position 4 gives a
            // 6-byte buffer. A NotSupportedException from the stream falls through to copying it
            // instead. The size-limit exception is not caught.
            var length = stream.Length - stream.Position;
            if (length < 0 || length > int.MaxValue)
                throw new InvalidDataException("This ML model is too large to read safely.");
            var buffer = GC.AllocateUninitializedArray<byte>((int)length);
            stream.ReadExactly(buffer);
            return buffer;
        }
        catch (NotSupportedException)
        {
        }
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
    private static InferenceSession CreateSession(byte[] model)
    {
        ArgumentNullException.ThrowIfNull(model, nameof(model));
        // The byte-array constructor is public, so this check also covers callers that skip Load.
        if (model.Length == 0)
            throw new InvalidDataException("This ONNX model file is empty.");
        return new InferenceSession(model);
    }
    public BlockRecord Run(OverrideRecord input)
    {
        var count = input.PrimaryIds.Length;
        // The id count must equal MaxSequenceLength; shape [1, count] is a batch of one row.
        if (count != manifest.MaxSequenceLength)
            throw new ArgumentException("ML input length must match the manifest.",
                nameof(input));
        var shape = new[]
        {
            1,
            count
        };
        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor("input_ids",
                new DenseTensor<long>(input.PrimaryIds, shape)),
            NamedOnnxValue.CreateFromTensor("attention_mask",
                new DenseTensor<long>(input.SecondaryIds, shape)),
            NamedOnnxValue.CreateFromTensor("token_type_ids",
                new DenseTensor<long>(input.TertiaryIds, shape))
        };
        using var result = session.Run(inputs);
        // The schema version picks the outputs. Below 4, relation_logits is read with the
        // RelationKinds count; otherwise that count is 0 and the array is empty. Version 3 and up
        // adds modifier_negation_logits, and only version 5 adds modifier_gender_logits. Version 4
        // and up adds the object, unit, relation BIO, relation pair and rich relation outputs,
        // which are null for version 3.
        return new BlockRecord(count,
            manifest.BioLabels.Count,
            ReadOutput("bio_logits"),
            manifest.UnitKinds.Count,
            ReadOutput("unit_kind_logits"),
            manifest.SchemaVersion < 4 ? manifest.RelationKinds.Count : 0,
            manifest.SchemaVersion < 4 ? ReadOutput("relation_logits") :
                Array.Empty<float>(),
            ReadOutput("object_role_logits"),
            manifest.ModifierKinds?.Count ?? 0,
            manifest.SchemaVersion >= 3 ?
                ReadOutput("modifier_negation_logits") :
                null,
            manifest.ModifierSubtypes?.Count ?? 0,
            manifest.SchemaVersion == 5 ?
                ReadOutput("modifier_gender_logits") :
                null,
            manifest.ObjectKinds?.Count ?? 0,
            manifest.SchemaVersion >= 4 ? ReadOutput("object_logits") : null,
            manifest.SchemaVersion >= 4 ? ReadOutput("unit_logits") : null,
            manifest.SchemaVersion >= 4 ? ReadOutput("relation_bio_logits") : null,
            manifest.SchemaVersion >= 4 ? ReadOutput("relation_pair_logits") : null,
            manifest.RichRelationKinds?.Count ?? 0,
            manifest.SchemaVersion >= 4
                ? ReadOutput("rich_relation_bio_logits")
                : null);
        // First throws if no output has this name. ToArray copies the values, so they stay usable
        // after result is disposed.
        float[] ReadOutput(string name)
        {
            return result.First(output => output.Name == name).AsTensor<float>().ToArray();
        }
    }
    public void Dispose()
    {
        session.Dispose();
    }
}
