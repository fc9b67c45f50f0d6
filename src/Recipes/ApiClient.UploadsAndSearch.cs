/*
 * Builds multipart form requests for a set of server calls and hands each to the shared
 * SendRequestAsync or SendTypedRequestAsync helpers, which yield either a raw JSON token or a
 * deserialized object. Every form field name, file name and endpoint path here comes from
 * ResourceStrings.Lookup rather than literals. Each method owns its form through a using
 * declaration, so the form and the parts added to it are disposed once the awaited send finishes.
 * Methods returning JObject cast with as, so a response that is not a JSON object comes back as
 * null instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Serialization;


namespace Recipes;

internal partial class ApiClient
{
    public async Task<JObject> SubmitRecordPair(string name, string kind, string label, PurchaseReceipt firstFile, PurchaseReceipt secondFile)
    {
        // Four text fields go in first, including the install identifier read from AppSettings2
        // rather than from a parameter.
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(name), ResourceStrings.Lookup(34763) },
            { new StringContent(kind), ResourceStrings.Lookup(34756) },
            { new StringContent(label), ResourceStrings.Lookup(34814) },
            { new StringContent(AppSettings2.InstallUid2), ResourceStrings.Lookup(34807) }
        };

        // The two receipts are appended after the text fields, so the form carries the text parts
        // ahead of them.
        AddMultipartParts(formData, firstFile, secondFile);

        var responseToken = await SendRequestAsync(ResourceStrings.Lookup(34791), formData, null, false, null);

        return responseToken as JObject;
    }

    public async Task<JObject> NotifyStatus(string value)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(value), ResourceStrings.Lookup(34489) },
        };

        var responseToken = await SendRequestAsync(ResourceStrings.Lookup(34478), formData, null, false, null);

        return responseToken as JObject;
    }

    public async Task<List<FamilyMember>> ListUsers(string query)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(query), ResourceStrings.Lookup(34390) },
        };

        return await SendTypedRequestAsync<List<FamilyMember>>(ResourceStrings.Lookup(34386), formData, null, false, null, null);
    }

    public async Task<bool> CheckExists(string label)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(label), ResourceStrings.Lookup(34373) },
        };

        // The explicit bool conversion of the returned token throws, rather than defaulting to
        // false, when the token cannot be read as a boolean.
        return (bool)await SendRequestAsync(ResourceStrings.Lookup(34426), formData, null, false, null);
    }

    public async Task<List<IngredientGroup2>> ListFolders(string code)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(code), ResourceStrings.Lookup(34306) },
        };

        return await SendTypedRequestAsync<List<IngredientGroup2>>(ResourceStrings.Lookup(34367), formData, null, false, null, null);
    }

    public async Task<JObject> PostKind(string kind)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(kind), ResourceStrings.Lookup(34400) },
        };

        var responseToken = await SendRequestAsync(ResourceStrings.Lookup(34330), formData, null, false, null);

        return responseToken as JObject;
    }

    public async Task<RecipeCollection> UploadBytes(byte[] data)
    {
        // The three-argument Add sends the bytes as a file-style part, with the second looked-up
        // string as its file name.
        using var formData = new MultipartFormDataContent()
        {
            {new StreamContent(new MemoryStream(data)), ResourceStrings.Lookup(34345), ResourceStrings.Lookup(34513)}
        };

        // A snake_case strategy lets a response key such as item_count match a property named
        // ItemCount; it is passed to the typed send that produces the RecipeCollection.
        var resolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };

        return await SendTypedRequestAsync<RecipeCollection>(ResourceStrings.Lookup(34503), formData, null, false, resolver, null);
    }

    public async Task<RecipeCollection> ImportRecipes(string filePath)
    {
        // The FileStream opens before any request is made, so a missing or unreadable path throws
        // here; the stream is disposed along with the form.
        using var formData = new MultipartFormDataContent()
        {
            {new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read)), ResourceStrings.Lookup(34525), ResourceStrings.Lookup(34552)}
        };

        var resolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };

        return await SendTypedRequestAsync<RecipeCollection>(ResourceStrings.Lookup(34542), formData, null, false, resolver, null);
    }

    public async Task<JObject> SearchEntries(
        int count, IEnumerable<string> firstValues, IEnumerable<string> secondValues,
        string note, string key, string tag)
    {
        using var formData = new MultipartFormDataContent()
        {
            { new StringContent(count.ToString()), ResourceStrings.Lookup(34531) },
        };

        // firstValues is enumerated without a null check, so it must be non-null; each value
        // becomes its own part under one repeated field name, so three values give three parts.
        foreach (var firstValue in firstValues)
            formData.Add(new StringContent(firstValue), ResourceStrings.Lookup(34460));

        if (secondValues != null)
            foreach (var secondValue in secondValues)
                formData.Add(new StringContent(secondValue), ResourceStrings.Lookup(39408));

        // A null note leaves its field out of the form entirely.
        if (note != null)
            formData.Add(new StringContent(note), ResourceStrings.Lookup(39335));

        // Key and tag are added whatever their values, after the optional fields.
        formData.Add(new StringContent(key), ResourceStrings.Lookup(38990));
        formData.Add(new StringContent(tag), ResourceStrings.Lookup(38580));

        var responseToken = await SendRequestAsync(ResourceStrings.Lookup(37848), formData, null, false, null);

        return responseToken as JObject;
    }

    public async Task<JToken> SearchItems(string title, string author, string genre,
        string region, string format, bool isPublic, bool isDraft)
    {
        // Serializing the dictionary turns null strings into JSON null and the two flags into JSON
        // true or false.
        var json = new Dictionary<string, object>()
        {
            [ResourceStrings.Lookup(37814)] = title,
            [ResourceStrings.Lookup(37792)] = author,
            [ResourceStrings.Lookup(37471)] = genre,
            [ResourceStrings.Lookup(37458)] = region,
            [ResourceStrings.Lookup(37446)] = format,
            [ResourceStrings.Lookup(37501)] = isPublic,
            [ResourceStrings.Lookup(37486)] = isDraft
        };

        var parametersSerialized = JsonConvert.SerializeObject(json);
        // The JSON text is gzip-compressed and sent as one file-style byte part, and the raw
        // response token is returned without casting.
        var parameters = StringExtensions.CompressGzip(parametersSerialized);

        using var formData = new MultipartFormDataContent();

        formData.Add(new ByteArrayContent(parameters), ResourceStrings.Lookup(57165), ResourceStrings.Lookup(57154));

        return await SendRequestAsync(ResourceStrings.Lookup(57292), formData, null, false, null);
    }
}
