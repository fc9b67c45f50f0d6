using System.Security.Cryptography;
using System.Text;
using Paprika.Shared.Nutrition;
using Recipes;
using Xunit;

namespace Paprika.Tests;

public class NutritionTests
{
    private static readonly string[] Vocabulary = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", "salt", "##ed", "butter", "creme", ","];

    private static string Manifest(int schema, string outputs, string vocabularySha = null, string tokenizerSha = null, string thresholds = "{\"spanWarning\":0.5,\"relation\":0.4}") =>
        "{\"schemaVersion\":" + schema + ",\"modelVersion\":\"m1\",\"maxSequenceLength\":8," +
        "\"tokenizer\":{\"type\":\"" + ModelTokenizerType.BertWordPiece + "\",\"lowercase\":true,\"stripAccents\":true,\"cleanText\":true,\"tokenizeChineseChars\":true," +
        "\"continuingSubwordPrefix\":\"##\",\"maxInputCharactersPerWord\":100,\"specialTokenIds\":{\"pad\":0,\"unknown\":1,\"classification\":2,\"separator\":3}," +
        "\"vocabularySha256\":" + (vocabularySha is null ? "null" : "\"" + vocabularySha + "\"") + ",\"definitionSha256\":" + (tokenizerSha is null ? "null" : "\"" + tokenizerSha + "\"") + "}," +
        "\"outputNames\":[" + outputs + "],\"confidenceThresholds\":" + thresholds + "," +
        "\"bioLabels\":[\"O\"],\"unitKinds\":[],\"modifierKinds\":[\"m\"],\"relationKinds\":[],\"lineKinds\":[],\"quantityKinds\":[]," +
        "\"offsetEncoding\":\"unicode_code_point_half_open\"}";

    private const string Schema2Outputs = "\"emissions\",\"end_emissions\",\"cooking_mode_emissions\",\"cooking_mode_end_emissions\"";

    private static ModelManifest Load(string json) => ModelManifest.Load(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    // Job 2: a line becomes word pieces framed by [CLS]/[SEP], padded, with UTF-8 byte offsets.
    [Fact]
    public void TokenizerSplitsWordPiecesWithByteOffsets()
    {
        var tokenizer = new WordPieceTokenizer(Vocabulary, 10);
        var encoded = tokenizer.Encode("Salted Crème, unsalted");

        Assert.Equal(new long[] { 2, 4, 5, 7, 8, 1, 3, 0, 0, 0 }, encoded.PrimaryIds);
        Assert.Equal(new long[] { 1, 1, 1, 1, 1, 1, 1, 0, 0, 0 }, encoded.SecondaryIds);
        Assert.False(encoded.IsEnabled);
        // "crème" keeps the byte range of the original text (è is two bytes), and an unknown word
        // becomes one [UNK] over the whole word.
        Assert.Equal((7, 13), (encoded.Items[3].Line, encoded.Items[3].Column));
        Assert.Equal(("[UNK]", 15, 23), (encoded.Items[5].Text, encoded.Items[5].Line, encoded.Items[5].Column));
        Assert.Equal(10, encoded.Items.Count);
    }

    [Fact]
    public void TokenizerReportsTruncationAndRejectsIncompleteVocabulary()
    {
        var encoded = new WordPieceTokenizer(Vocabulary, 4).Encode("salt butter salt");
        Assert.True(encoded.IsEnabled);
        Assert.Equal(new long[] { 2, 4, 6, 3 }, encoded.PrimaryIds);

        Assert.Throws<ArgumentException>(() => new WordPieceTokenizer(["[PAD]", "[UNK]", "[CLS]"]));
    }

    // A CJK character is a word of its own and a control character is dropped, while the byte
    // offsets of what follows still count the dropped bytes.
    [Fact]
    public void TokenizerSplitsCjkAndDropsControlCharacters()
    {
        var encoded = new WordPieceTokenizer(Vocabulary, 8).Encode("butter\u76d0\u0007 salt");

        Assert.Equal(new long[] { 2, 6, 1, 4, 3, 0, 0, 0 }, encoded.PrimaryIds);
        Assert.Equal((6, 9), (encoded.Items[2].Line, encoded.Items[2].Column));
        Assert.Equal((11, 15), (encoded.Items[3].Line, encoded.Items[3].Column));
    }

    // The vocabulary and tokenizer files must match the hashes the manifest names.
    [Fact]
    public void TokenizerLoadsOnlyFilesMatchingManifestHashes()
    {
        byte[] vocabulary = Encoding.UTF8.GetBytes(string.Join("\n", Vocabulary));
        byte[] definition = Encoding.UTF8.GetBytes("{}");
        string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
        var manifest = Load(Manifest(2, Schema2Outputs, Sha(vocabulary), Sha(definition)));

        var tokenizer = WordPieceTokenizer.LoadFromStreams(new MemoryStream(vocabulary), new MemoryStream(definition), manifest);
        Assert.Equal(8, tokenizer.Encode("butter").PrimaryIds.Length);

        Assert.Throws<InvalidDataException>(() => WordPieceTokenizer.LoadFromStreams(new MemoryStream(vocabulary), new MemoryStream(Encoding.UTF8.GetBytes("{ }")), manifest));
        var unhashed = Load(Manifest(2, Schema2Outputs));
        Assert.Throws<InvalidDataException>(() => WordPieceTokenizer.LoadFromStreams(new MemoryStream(vocabulary), new MemoryStream(definition), unhashed));
    }

    [Fact]
    public void ManifestLoadsAndChecksSchemaRules()
    {
        var manifest = Load(Manifest(2, Schema2Outputs));
        Assert.Equal(8, manifest.MaxSequenceLength);
        Assert.Equal(0.4f, manifest.ConfidenceThresholds.Relation);
        Assert.Equal(2L, manifest.Tokenizer.SpecialTokenIds.Classification);

        // Output names of another schema, a threshold outside [0, 1], an unknown schema and a
        // schema 4 manifest without its semantic bounds are all refused.
        Assert.Throws<InvalidDataException>(() => Load(Manifest(3, Schema2Outputs)));
        Assert.Throws<InvalidDataException>(() => Load(Manifest(2, Schema2Outputs, thresholds: "{\"spanWarning\":1.5,\"relation\":0.4}")));
        Assert.Throws<InvalidDataException>(() => Load(Manifest(6, Schema2Outputs)));
        Assert.Throws<InvalidDataException>(() => Load(Manifest(4, "\"emissions\",\"end_emissions\",\"relations\",\"cooking_mode_end_emissions\",\"objects\",\"row_starts\",\"closure\",\"memberships\",\"semantic_groups\"")));
    }

    // Schema 5 accepts only the closed modifier taxonomy and annotation version 4.
    [Fact]
    public void Schema5ManifestRequiresTheClosedModifierTaxonomy()
    {
        const string outputs = "\"emissions\",\"end_emissions\",\"relations\",\"semantic_closure\",\"cooking_mode_end_emissions\",\"objects\",\"row_starts\",\"closure\",\"memberships\",\"semantic_groups\"";
        const string subtypes = "[\"expanded_gerds_modifiers_1\",\"default_recipe_ontology_modifiers_1\",\"mediterranean_modifiers_1\",\"fodmap_modifiers_1\",\"custom_foods_modifiers_1\",\"custom_modifiers_1\"]";
        string Schema5(string modifierKinds) => Manifest(5, outputs).Replace("\"modifierKinds\":[\"m\"]", "\"modifierKinds\":" + modifierKinds)[..^1]
            + ",\"maxSemanticObjects\":4,\"maxGroupMembers\":4,\"objectKinds\":[\"range\"],\"richRelationKinds\":[\"modifies\"],\"annotationSchemaVersion\":4,\"modifierSubtypes\":" + subtypes + "}";

        Assert.Equal(5, Load(Schema5("[\"full_modifiers\",\"varied_modifiers\",\"non_recipe\"]")).SchemaVersion);
        Assert.Throws<InvalidDataException>(() => Load(Schema5("[\"full_modifiers\",\"varied_modifiers\"]")));
    }

    // Job 4: the overrides a user sets are stored with one-letter keys and read back, keeping an
    // explicit "no quantity" (null) apart from a quantity that was never overridden.
    [Fact]
    public void OverrideStateRoundTripsThroughCompactJson()
    {
        var state = new RecipeOverrideState(1, [new RecipeLineOverride("2 cups flour",
            [new RecipeCompactIngredientOverride("flour", 169761, new ValueText((string)null), null, 250m, 1)])]);

        string json = OverrideStateJson.ToJson(state);
        Assert.Equal("{\"v\":1,\"o\":[{\"l\":\"2 cups flour\",\"i\":[{\"t\":\"flour\",\"f\":169761,\"q\":null,\"g\":250,\"x\":1}]}]}", json);

        var read = OverrideStateJson.FromJson(json).Overrides[0].Ingredients[0];
        Assert.Equal(("flour", 169761, 250m, 1), (read.IngredientText, read.FdcId.Value, read.ManualGrams.Value, read.Excluded.Value));
        Assert.NotNull(read.QuantityOverride);
        Assert.Null(read.QuantityOverride.Text);
        Assert.Null(read.UnitOverride);
    }
}
