/*
 * Sends MIME messages through the Gmail API and reads the signed-in account's address, both behind
 * one OAuth step. Every public call runs AuthorizeAsync first. That call reuses a token kept in a
 * FileDataStore under AppPaths.DataDirectory, or asks the user for consent when none is stored.
 * SendEmailAsync encodes the message before authorizing and then posts it as the Raw field.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MimeKit;
using System.IO;

namespace Recipes;

/// <summary>
/// Google Mail API 认证封装。
/// 凭据与 token 存储在用户数据目录，避免写入应用安装目录。
/// </summary>
public class GmailSender
{
    private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
    private const string ClientSecret = "YOUR_CLIENT_SECRET";

    /// <summary>
    /// Both scopes are requested in one consent so one cached token serves both sending and the
    /// email lookup. The true flag makes FileDataStore treat the combined path as absolute, not
    /// relative to the roaming application-data folder.
    /// </summary>
    private static async Task<UserCredential> AuthorizeAsync()
    {
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(
            new ClientSecrets
            {
                ClientId = ResourceStrings.Lookup(115481),
                ClientSecret = ResourceStrings.Lookup(115662)
            },
            // 使用 GmailSend + UserinfoEmail：发邮件与读取凭据邮箱地址。
            [GmailService.Scope.GmailSend, Oauth2Service.Scope.UserinfoEmail],
            ResourceStrings.Lookup(115703),
            CancellationToken.None,
            new FileDataStore(System.IO.Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(115486)), true),
            null);
    }

    /// <summary>
    /// 通过 userinfo.email 获取当前凭据对应的邮箱地址。
    /// </summary>
    public static async Task<string> GetUserEmailAsync()
    {
        UserCredential credential = await AuthorizeAsync();
        Google.Apis.Oauth2.v2.Data.Userinfo userinfo = await ((Google.Apis.Requests.ClientServiceRequest<Google.Apis.Oauth2.v2.Data.Userinfo>)new Oauth2Service(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential
        }).Userinfo.Get()).ExecuteAsync();
        return userinfo.Email;
    }

    /// <summary>
    /// 删除本地持久化的 OAuth token 缓存。
    /// </summary>
    public static async Task ClearTokenAsync()
    {
        // Removes all entries from the FileDataStore at this folder. The broker prompts again only
        // when the store it reads holds no token.
        await new FileDataStore(System.IO.Path.Combine(AppPaths.DataDirectory, ResourceStrings.Lookup(115696)), true).ClearAsync();
    }

    /// <summary>
    /// 通过 Gmail API 发送邮件。
    /// </summary>
    public static async Task SendEmailAsync(MimeMessage mimeMessage)
    {
        // Encoding happens before authorization, so a serialization failure throws without opening
        // a consent prompt.
        Google.Apis.Gmail.v1.Data.Message message = new Google.Apis.Gmail.v1.Data.Message
        {
            Raw = EncodeMessage(mimeMessage)
        };
        UserCredential credential = await AuthorizeAsync();
        await ((Google.Apis.Requests.ClientServiceRequest<Google.Apis.Gmail.v1.Data.Message>)new GmailService(new BaseClientService.Initializer
        {
            HttpClientInitializer = (Google.Apis.Http.IConfigurableHttpClientInitializer)credential
        }).Users.Messages.Send(message, ResourceStrings.Lookup(117416))).ExecuteAsync();
    }

    /// <summary>
    /// 将邮件序列化后编码为字符串。
    /// </summary>
    private static string EncodeMessage(MimeMessage mimeMessage)
    {
        using MemoryStream stream = new MemoryStream();
        mimeMessage.WriteTo(stream, CancellationToken.None);
        return Base64UrlEncode(stream.ToArray());
    }

    /// <summary>
    /// 在标准 Base64 结果上做字符替换。
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
    {
        // Gmail's Raw field takes the message as URL-safe Base64. The standard Convert output goes
        // through three Replace calls in order, and the last one deletes its matches by replacing
        // them with an empty string.
        return Convert.ToBase64String(bytes).Replace(ResourceStrings.Lookup(117257), ResourceStrings.Lookup(117306)).Replace(ResourceStrings.Lookup(117457), ResourceStrings.Lookup(115554))
            .Replace(ResourceStrings.Lookup(115552), "");
    }
}
