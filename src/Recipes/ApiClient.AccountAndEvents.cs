/*
 * Wraps individual account, item, session and event calls. Each method builds a path from
 * ResourceStrings.Lookup, optionally packs its string arguments as named multipart form fields,
 * and hands both to SendRequestAsync or SendTypedRequestAsync. The JToken that comes back is
 * narrowed to the expected shape. No state is kept between calls, so the methods can be called in
 * any order.
 */
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#nullable disable
namespace Recipes;

internal partial class ApiClient
{
  /// <summary>
  /// Unlike the JObject-returning methods, the result comes from SendTypedRequestAsync as an
  /// ImportSource2, not as a raw JToken.
  /// </summary>
  public async Task<ImportSource2> GetSessionById(string text)
  {
    // The form content is disposed in the finally block only after the awaited send finishes, so
    // it stays alive for the whole request and is still released if the send throws.
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(text), ResourceStrings.Lookup(35364));
      return await this.SendTypedRequestAsync<ImportSource2>(ResourceStrings.Lookup(35562), formContent, new CancellationToken?(), false, null, null);
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task<JObject> UpdateAccount(string name, string value)
  {
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(name), ResourceStrings.Lookup(35552));
      formContent.Add(new StringContent(value), ResourceStrings.Lookup(34902));
      // The "as JObject" cast yields null instead of throwing when the response is an array, a
      // value or null, so callers must check for null.
      return await this.SendRequestAsync(ResourceStrings.Lookup(34890), formContent, new CancellationToken?(), false, null) as JObject;
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task Logout()
  {
    // This is the only call here with an explicit HTTP method: DELETE with no body, and any
    // response is discarded.
    await this.SendRequestAsync(ResourceStrings.Lookup(35484), null, new CancellationToken?(), false, HttpMethod.Delete);
  }

  public async Task<JObject> GetItemById(string id)
  {
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(id), ResourceStrings.Lookup(35460));
      return await this.SendRequestAsync(ResourceStrings.Lookup(35506), formContent, new CancellationToken?(), false, null) as JObject;
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task<JObject> ResetPassword(string id, string kind)
  {
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(id), ResourceStrings.Lookup(35517));
      formContent.Add(new StringContent(kind), ResourceStrings.Lookup(35140));
      return await this.SendRequestAsync(ResourceStrings.Lookup(33151), formContent, new CancellationToken?(), false, null) as JObject;
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task<JObject> GetCurrentUser()
  {
    // Null content means no body is sent; the cast returns null unless the response is a JSON
    // object.
    JToken jtoken = await this.SendRequestAsync(ResourceStrings.Lookup(35167), null, new CancellationToken?(), false, null);
    return jtoken as JObject;
  }

  public async Task<JObject> DeleteItem(string id)
  {
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(id), ResourceStrings.Lookup(35151));
      return await this.SendRequestAsync(ResourceStrings.Lookup(35137), formContent, new CancellationToken?(), false, null) as JObject;
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task<JObject> FetchJsonRawAsync()
  {
    JToken jtoken = await this.SendRequestAsync(ResourceStrings.Lookup(35181), null, new CancellationToken?(), false, null);
    return jtoken as JObject;
  }

  public async Task<JObject> NotifyUser(string key)
  {
    MultipartFormDataContent formContent = new MultipartFormDataContent();
    try
    {
      formContent.Add(new StringContent(key), ResourceStrings.Lookup(35103));
      return await this.SendRequestAsync(ResourceStrings.Lookup(35087), formContent, new CancellationToken?(), false, null) as JObject;
    }
    finally
    {
      formContent?.Dispose();
    }
  }

  public async Task<ImportSource2> GetSubscriptionsAsync()
  {
    return await this.SendTypedRequestAsync<ImportSource2>(ResourceStrings.Lookup(35097), null, new CancellationToken?(), false, null, null);
  }

  public async Task<JArray> GetEvents(string first, string second)
  {
    // Arguments are spliced between three looked-up segments, so first "a" and second "b" give
    // segment1 + "a" + segment2 + "b" + segment3.
    string path = ResourceStrings.Lookup(35075) + first + ResourceStrings.Lookup(35324) + second + ResourceStrings.Lookup(35069);
    JToken jtoken = await this.SendRequestAsync(path, null, new CancellationToken?(), false, null);
    // Returns null unless the response is a JSON array.
    return jtoken as JArray;
  }

  public async Task<JObject> PostEvent(string first, string second, string third)
  {
    // All three values travel only in the path, because the content passed below is null.
    string path = ResourceStrings.Lookup(35129) + first + ResourceStrings.Lookup(35219) + second + ResourceStrings.Lookup(35207) + third + ResourceStrings.Lookup(35261);
    JToken jtoken = await this.SendRequestAsync(path, null, new CancellationToken?(), false, null);
    return jtoken as JObject;
  }
}
