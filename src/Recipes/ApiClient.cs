/*
 * Wraps one shared HttpClient to call the sync server under ServerEndpoint.Default, attaching
 * either a bearer token or Basic email:password credentials to each request. Every call goes
 * through SendCheckedAsync, which builds and sends the request and turns a failed status into
 * ApiErrorException or HttpStatusException. SendAsync reads the body as text, and SendRequestAsync
 * and SendTypedRequestAsync then parse it as a JToken or deserialize it to a type. Account,
 * purchase, calendar, family, shared and parsing calls post multipart fields or JSON and return
 * tasks. The resource getters and uploads block on those tasks with Result or Wait, and uploads
 * send gzip-compressed JSON, sometimes with an image file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Paprika.Shared.Models;

namespace Recipes
{
    internal partial class ApiClient
    {
        /// <summary>
        /// Lazy with its default thread-safe mode builds the client once, on the first read of
        /// Instance, so every caller shares the same HttpClient.
        /// </summary>
        private static readonly Lazy<ApiClient> instance = new(() => new ApiClient());

        public static ApiClient Instance => instance.Value;

        /// <summary>
        /// No base address or default headers are set here, so each request carries its full URL
        /// and its own Authorization header.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Dark when requests carry the account's session token, Light when they carry the email
        /// and password.
        /// </summary>
        public Theme Mode => string.IsNullOrEmpty(AppSettings2.SyncToken2) ? Theme.Light : Theme.Dark;

        /// <summary>
        /// Sends to the path under ServerEndpoint.Default: GET without content, POST with it,
        /// unless a method is given. A failed reply throws ApiErrorException when it names an
        /// error code, HttpStatusException otherwise. With ignoreResponse the body is not read as
        /// JSON and null is returned.
        /// </summary>
        public async Task<JToken> SendRequestAsync(string path, HttpContent content = null, CancellationToken? cancellationToken = null, bool ignoreResponse = false, HttpMethod method = null)
        {
            string body = await SendAsync(path, content, cancellationToken, method);
            // An empty or whitespace body gives null instead of a parse error; any other body that
            // is not JSON makes JToken.Parse throw.
            return ignoreResponse || string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);
        }

        /// <summary>
        /// The optional resolver changes how JSON names map to properties; UploadWithKey passes a
        /// snake_case resolver, and other callers keep Newtonsoft's defaults.
        /// </summary>
        public async Task<T> SendTypedRequestAsync<T>(string path, HttpContent content = null, CancellationToken? cancellationToken = null, bool ignoreResponse = false, IContractResolver resolver = null, HttpMethod method = null)
        {
            string body = await SendAsync(path, content, cancellationToken, method);
            if (ignoreResponse || string.IsNullOrWhiteSpace(body))
            {
                return default;
            }

            // Settings are built fresh on each call, so one caller's resolver never carries over
            // to the next request.
            var settings = new JsonSerializerSettings();
            if (resolver != null)
            {
                settings.ContractResolver = resolver;
            }
            return JsonConvert.DeserializeObject<T>(body, settings);
        }

        private async Task<string> SendAsync(string path, HttpContent content, CancellationToken? cancellationToken, HttpMethod method)
        {
            // SendCheckedAsync hands back a successful response undisposed, so this method owns it
            // and disposes it after reading the body.
            using var response = await SendCheckedAsync(path, content, cancellationToken, method);
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>Downloads a synced photo's file, with the account's credentials like every other call.</summary>
        public async Task<byte[]> DownloadPhoto(string uid, CancellationToken? cancellationToken)
        {
            // The uid goes into the path as given, without escaping.
            using var response = await SendCheckedAsync("/photos/" + uid + "/download", null, cancellationToken, null);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private async Task<HttpResponseMessage> SendCheckedAsync(string path, HttpContent content, CancellationToken? cancellationToken, HttpMethod method)
        {
            // With no explicit method, null content means GET and any content means POST;
            // PostFieldsAsync therefore posts, while GetProfileInfo sends a GET. The URL is plain
            // concatenation, so each path must begin with its own slash.
            using var request = new HttpRequestMessage(method ?? (content == null ? HttpMethod.Get : HttpMethod.Post), ServerEndpoint.Default.ConnectionString + path);
            // Disposing the request when this method returns also disposes this content, so the
            // content can be sent only once.
            request.Content = content;
            // Mode reads the token on every request, so a token stored or cleared in settings
            // applies to the next call; with neither a token nor an email, no Authorization header
            // is sent.
            if (Mode == Theme.Dark)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AppSettings2.SyncToken2);
            }
            else if (!string.IsNullOrEmpty(AppSettings2.SyncEmail))
            {
                // The Basic value is the Base64 form of the UTF-8 bytes of "email:password"; for
                // email a@b and password pw the encoded text is "a@b:pw".
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(AppSettings2.SyncEmail + ":" + AppSettings2.SyncPassword2));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }

            // A null token becomes CancellationToken.None, so the call can then be stopped only by
            // HttpClient's own timeout.
            var response = await httpClient.SendAsync(request, cancellationToken ?? CancellationToken.None);
            if (response.IsSuccessStatusCode)
            {
                return response;
            }
            // The failed body is read before disposal; after that only the status code and reason
            // phrase are used.
            string body = await response.Content.ReadAsStringAsync();
            response.Dispose();

            JObject error = null;
            try
            {
                // The error details are expected in an object under the "error" key. A body that
                // is not JSON, including an empty one, is swallowed by the catch and leaves error
                // null.
                error = (JToken.Parse(body) as JObject)?["error"] as JObject;
            }
            catch (JsonException)
            {
            }
            // Only an error object that has a code gives ApiErrorException. For
            // {"error":{"code":12,"message":"x"}} it is thrown with code 12, message "x" and a
            // null detail.
            if (error?["code"] != null)
            {
                throw new ApiErrorException((int)error["code"], (string)error["message"], (string)error["detail"]);
            }
            // Every other failure, such as a 404 with an HTML body, reports just the HTTP status
            // and reason.
            throw new HttpStatusException((int)response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// Adds the decrypted data and signature of each receipt given; null receipts add nothing.
        /// </summary>
        private static void AddMultipartParts(MultipartFormDataContent form, params PurchaseReceipt[] receipts)
        {
            // Each receipt adds one "receipt" and one "signature" part, so two receipts give two
            // parts of each name, in argument order.
            foreach (var receipt in receipts)
            {
                if (receipt == null)
                {
                    continue;
                }
                form.Add(new StringContent(receipt.DecodedData), "receipt");
                form.Add(new StringContent(receipt.DecodedSignature), "signature");
            }
        }

        /// <summary>
        /// Fields whose value is null are left out of the form. A reply that is empty or is not a
        /// JSON object gives null.
        /// </summary>
        internal async Task<JObject> PostFieldsAsync(string path, IDictionary<string, string> fields, params PurchaseReceipt[] receipts)
        {
            using var form = new MultipartFormDataContent();
            foreach (var field in fields)
            {
                if (field.Value != null)
                {
                    form.Add(new StringContent(field.Value), field.Key);
                }
            }
            AddMultipartParts(form, receipts);
            return await SendRequestAsync(path, form) as JObject;
        }

        public Task<JObject> SubmitRecord(string email, string password, PurchaseReceipt receipt, PurchaseReceipt secondReceipt)
        {
            // Login sends the stored install uid along with the credentials and up to two
            // receipts.
            return PostFieldsAsync("/account/login", new Dictionary<string, string> { ["email"] = email, ["password"] = password, ["install_uid"] = AppSettings2.InstallUid2 }, receipt, secondReceipt);
        }

        public Task<JObject> UpdateItem(string email, string newEmail, string password)
        {
            return PostFieldsAsync("/account/email", new Dictionary<string, string> { ["email"] = email, ["new_email"] = newEmail, ["password"] = password });
        }

        public Task<JObject> GetRecord(string password, string newPassword)
        {
            return PostFieldsAsync("/account/password", new Dictionary<string, string> { ["password"] = password, ["new_password"] = newPassword });
        }

        public Task<UserInfo> GetProfileInfo()
        {
            return SendTypedRequestAsync<UserInfo>("/account/profile");
        }

        public async Task<LinkInfo> ExecuteRequest(PurchaseReceipt receipt, OfferDescriptor offer, bool enableUpgrade)
        {
            // Without an offer, the offer and placement parts are still sent as empty strings;
            // bool.ToString sends upgrade as "True" or "False".
            using var form = new MultipartFormDataContent
            {
                { new StringContent(offer == null ? "" : EnumNameExtensions.GetName(offer.Kind)), "offer" },
                { new StringContent(offer == null ? "" : EnumNameExtensions.GetName(offer.Placement)), "placement" },
                { new StringContent(enableUpgrade.ToString()), "upgrade" }
            };
            // sub_placement is added only when an offer is given and its SubPlacement has a value.
            if (offer?.SubPlacement != null)
            {
                form.Add(new StringContent(EnumNameExtensions.GetName(offer.SubPlacement.Value)), "sub_placement");
            }
            AddMultipartParts(form, receipt);
            return await SendTypedRequestAsync<LinkInfo>("/purchase/checkout", form);
        }

        internal Task<ProductInfo> GetConfig()
        {
            return SendTypedRequestAsync<ProductInfo>("/purchase/subscription");
        }

        public async Task<ImportSource2> ListSessions(string timeZone, bool? combineMeals)
        {
            using var form = new MultipartFormDataContent();
            // Each part is added only when its argument is given, so calling with null and null
            // posts an empty form.
            if (timeZone != null)
            {
                form.Add(new StringContent(timeZone), "time_zone");
            }
            if (combineMeals.HasValue)
            {
                form.Add(new StringContent(combineMeals.Value.ToString()), "combine_meals");
            }
            return await SendTypedRequestAsync<ImportSource2>("/calendar", form);
        }

        public async Task<FamilyInfo> Login()
        {
            return await SendTypedRequestAsync<FamilyInfo>("/family");
        }

        public async Task<List<IngredientGroup2>> ListTags(string code)
        {
            // StringContent throws ArgumentNullException for a null code, so the caller must
            // supply one.
            using var form = new MultipartFormDataContent { { new StringContent(code), "code" } };
            return await SendTypedRequestAsync<List<IngredientGroup2>>("/family/invites", form);
        }

        public async Task<JArray> GetHistory(string uid, string key)
        {
            // The reply is expected as an array; an object reply or an empty body gives null.
            return await SendRequestAsync("/shared/" + uid + "/" + key + "/categories") as JArray;
        }

        public async Task<JObject> SendMessage(string uid, string recipeUid)
        {
            return await SendRequestAsync("/shared/" + uid + "/recipes/" + recipeUid) as JObject;
        }

        public Task<JObject> GetAccount(string url, string html, string data)
        {
            // Any of the three fields may be null and is then left out of the form.
            return PostFieldsAsync("/recipes/parse/data", new Dictionary<string, string> { ["url"] = url, ["html"] = html, ["data"] = data });
        }

        public async Task<RecipeCollection> UploadWithKey(string text, string url)
        {
            using var form = new MultipartFormDataContent { { new StringContent(text), "text" } };
            if (url != null)
            {
                form.Add(new StringContent(url), "url");
            }
            // The snake_case strategy maps a property such as RecipeName to the JSON name
            // "recipe_name" during deserialization.
            var resolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() };
            return await SendTypedRequestAsync<RecipeCollection>("/recipes/parse", form, null, false, resolver);
        }

        public async Task<List<string>> SearchWithOptions(string name, string url, string ingredients, List<string> categoryNames, List<string> recentNames, string language, string servings, string notes, CancellationToken cancellationToken)
        {
            // This call posts JSON instead of a form. With Newtonsoft's defaults, null values are
            // written as JSON null and the lists as arrays.
            var fields = new Dictionary<string, object>
            {
                ["name"] = name, ["url"] = url, ["ingredients"] = ingredients, ["categories"] = categoryNames,
                ["recent_categories"] = recentNames, ["language"] = language, ["servings"] = servings, ["notes"] = notes
            };
            using var content = new StringContent(JsonConvert.SerializeObject(fields), Encoding.UTF8, "application/json");
            // The token passed here cancels the HTTP send.
            return await SendTypedRequestAsync<List<string>>("/recipes/categories", content, cancellationToken);
        }

        /// <summary>
        /// Items shared with the account, newest first; before and after bound them by date when
        /// given.
        /// </summary>
        public async Task<List<SharedItem>> ListReports(string before, string after)
        {
            // With both bounds the path becomes "/shared?before=…&after=…", with each value
            // escaped by Uri.EscapeDataString. With neither bound it is just "/shared".
            var query = new List<string>();
            if (before != null)
            {
                query.Add("before=" + Uri.EscapeDataString(before));
            }
            if (after != null)
            {
                query.Add("after=" + Uri.EscapeDataString(after));
            }
            // An empty reply gives an empty list instead of null.
            return await SendTypedRequestAsync<List<SharedItem>>("/shared" + (query.Count > 0 ? "?" + string.Join("&", query) : "")) ?? new List<SharedItem>();
        }

        public Task<JObject> LinkAccount(string last, string first)
        {
            // The parameters map to the form fields crosswise: last is sent as "from" and first as
            // "to".
            return PostFieldsAsync("/shared/seen", new Dictionary<string, string> { ["from"] = last, ["to"] = first });
        }

        /// <summary>
        /// Each getter here looks up a resource name and blocks in GetResource until the reply
        /// arrives, so calling one on a thread that must stay responsive stalls that thread.
        /// </summary>
        public JArray GetClosedItems()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(49089));
        }

        public JArray GetPendingItems()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(49099));
        }

        public JArray GetRecentItems()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(49109));
        }

        public JArray GetRecipes()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41079));
        }

        public JArray GetMenus()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41065));
        }

        public JArray GetCookbooks()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(40980));
        }

        public JArray GetMealPlans()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(40970));
        }

        public JArray GetCategories()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41021));
        }

        public JArray GetGroceries()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41008));
        }

        public JArray GetPantryItems()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41000));
        }

        public JArray GetMeals()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(41182));
        }

        public JArray GetBookmarks()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(49013));
        }

        public JArray GetPhotos()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(48906));
        }

        public JArray GetDiaryEntries()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(48896));
        }

        public JArray GetReminders()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(48944));
        }

        public JArray GetTemplates()
        {
            return GetResource<JArray>(ResourceStrings.Lookup(48939));
        }

        /// <summary>
        /// Unlike the getters above, this reply is cast to an object, giving null if the server
        /// returns an array.
        /// </summary>
        public JObject GetStatus()
        {
            return GetResource<JObject>(ResourceStrings.Lookup(48930));
        }

        public JObject GetRecord(string email)
        {
            // The email is appended unescaped to the looked-up path prefix.
            return GetResource<JObject>(ResourceStrings.Lookup(49117) + email);
        }

        public void UploadRecipes(IEnumerable<Bookmark> items)
        {
            // Each upload method forwards its items and a looked-up resource name to
            // UploadEntities, which blocks until the server answers.
            UploadEntities(ResourceStrings.Lookup(49109), items);
        }

        public void UploadMenus(IEnumerable<RecipeItem> items)
        {
            UploadEntities(ResourceStrings.Lookup(49099), items);
        }

        public void UploadMealPlans(IEnumerable<ItemList> items)
        {
            UploadEntities(ResourceStrings.Lookup(49089), items);
        }

        public void UploadPhotos(IEnumerable<Aisle> items)
        {
            UploadEntities(ResourceStrings.Lookup(49138), items);
        }

        public void UploadGroceries(IEnumerable<AisleTag> items)
        {
            UploadEntities(ResourceStrings.Lookup(49048), items);
        }

        public void UpdateCookbooks(IEnumerable<Cookbook> items)
        {
            UploadEntities(ResourceStrings.Lookup(48737), items);
        }

        public void UploadNotes(IEnumerable<SavedSearch> items)
        {
            UploadEntities(ResourceStrings.Lookup(48663), items);
        }

        public void UpdateCategories(IEnumerable<RecipeCategory> items)
        {
            UploadEntities(ResourceStrings.Lookup(48782), items);
        }

        public void UploadPantryItems(IEnumerable<ApiResponse> items)
        {
            UploadEntities(ResourceStrings.Lookup(48820), items);
        }

        public void UploadBookmarks(IEnumerable<MealPlanEntry> items)
        {
            UploadEntities(ResourceStrings.Lookup(48477), items);
        }

        public void UploadTemplates(IEnumerable<Aisle2> items)
        {
            UploadEntities(ResourceStrings.Lookup(48471), items);
        }

        public void UploadReminders(IEnumerable<PantryItem> items)
        {
            UploadEntities(ResourceStrings.Lookup(48455), items);
        }

        public void UploadDiaryEntries(IEnumerable<MealPlan> items)
        {
            UploadEntities(ResourceStrings.Lookup(48510), items);
        }

        public void UploadTags(IEnumerable<MealPlanEntry2> items)
        {
            UploadEntities(ResourceStrings.Lookup(48411), items);
        }

        public void UploadMealEntries(IEnumerable<RecipePhoto> items)
        {
            UploadEntities(ResourceStrings.Lookup(48401), items);
        }

        public bool UploadRecipe(Recipe4 recipe)
        {
            // The recipe's dictionary gets its sync hash added under a looked-up key before the
            // whole map is serialized.
            var fields = recipe.ToDictionary();
            fields[ResourceStrings.Lookup(48392)] = recipe.SyncHash;

            var data = StringExtensions.CompressGzip(JsonConvert.SerializeObject(fields));
            using var form = new MultipartFormDataContent();
            // The compressed JSON travels as a named file part and not as plain text.
            form.Add(new ByteArrayContent(data), ResourceStrings.Lookup(48389), ResourceStrings.Lookup(48446));

            var filePath = GetRecipeImagePath(recipe);
            if (filePath != null)
            {
                var fileName = Path.GetFileName(filePath);
                // The FileStream is owned by the StreamContent and is closed when the form is
                // disposed at the end of the method.
                form.Add(new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read)), ResourceStrings.Lookup(48443), fileName);
            }

            // Wait blocks this thread, and a server or network failure comes out wrapped in an
            // AggregateException.
            SendRequestAsync(string.Format(ResourceStrings.Lookup(48428), recipe.Uid), form).Wait();

            // The result tells the caller whether an image file went with the recipe.
            return filePath != null;
        }

        internal static string GetRecipeImagePath(Recipe4 recipe)
        {
            // No image is sent when the status matches a looked-up value or the photo is already
            // marked uploaded. Otherwise ImageService supplies the path, and the caller treats a
            // null path as no file.
            if (recipe.Status == ResourceStrings.Lookup(48605) || recipe.PhotoIsUploaded)
            {
                return null;
            }

            return ImageService.Instance.FindSourceFilePath(recipe, false);
        }

        public bool UploadPhotoWithFile(RecipePhoto photo, bool includeFile)
        {
            // Photo uploads follow the same pattern as UploadRecipe: the metadata is sent as a
            // gzip part, with an optional file, and the call blocks.
            var data = StringExtensions.CompressGzip(JsonConvert.SerializeObject(photo.ToDictionary()));
            using var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(data), ResourceStrings.Lookup(48325), ResourceStrings.Lookup(48382));

            var filePath = GetPhotoFilePath(photo, includeFile);
            if (filePath != null)
            {
                form.Add(new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read)), ResourceStrings.Lookup(48379),
                    Path.GetFileName(filePath));
            }

            SendRequestAsync(string.Format(ResourceStrings.Lookup(48364), photo.Uid), form).Wait();

            // True only when a local file was attached to the upload.
            return filePath != null;
        }

        internal static string GetPhotoFilePath(RecipePhoto photo, bool includeFile)
        {
            // With includeFile false no file is looked up at all, so only the metadata is sent.
            if (photo.Status == ResourceStrings.Lookup(48284) || !includeFile)
            {
                return null;
            }

            return ImageService.Instance.FindLocalFilePath(photo);
        }

        public void Logout2()
        {
            // ignoreResponse skips parsing the reply, but a failed status still throws, wrapped by
            // Wait.
            SendRequestAsync(ResourceStrings.Lookup(48276), null, null, true).Wait();
        }

        private void UploadEntities<T>(string path, IEnumerable<T> entities) where T : SyncableEntity
        {
            // The Select is lazy and runs while the JSON is being serialized; an empty sequence is
            // sent as a compressed "[]".
            var data = StringExtensions.CompressGzip(JsonConvert.SerializeObject(entities.Select(e => e.ToDictionary())));
            using var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(data), ResourceStrings.Lookup(48265), ResourceStrings.Lookup(47638));
            // The resource name is formatted into a looked-up path template before sending.
            SendRequestAsync(string.Format(ResourceStrings.Lookup(47635), path), form).Wait();
        }

        private T GetResource<T>(string path) where T : Newtonsoft.Json.Linq.JToken
        {
            // Result blocks and wraps failures in AggregateException. The as cast gives null when
            // the reply is empty or of the other JSON kind.
            return SendRequestAsync(string.Format(ResourceStrings.Lookup(47625), path)).Result as T;
        }
    }
}
