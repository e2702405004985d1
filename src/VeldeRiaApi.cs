/*
 * Wraps the service's HTTP API for the client. Most JSON calls go through SendAsync, which
 * resolves paths against Site over one HttpClient. That client's handler uses a shared
 * CookieContainer, so a session cookie from sign-in is replayed on later calls. Each sign-in path
 * clears cookies before it starts and again on any failure, then confirms the session by fetching
 * the profile. SetManagementProxy replaces the HttpClient but keeps the container, so the session
 * survives a proxy change. The QR and subscription downloads call the client directly so they can
 * apply their own content-type and size checks.
 */
namespace VeldeRia;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public sealed class VeldeRiaApi : IDisposable
{
    private const string TelegramEndpoint = "api/v1/auth/telegram-login";
    /// <summary>
    /// Serves as the client's BaseAddress, the Origin header and the scope under which the session
    /// cookie is stored and read.
    /// </summary>
    public static Uri Site { get; } = new("https://vpn-service.example/");

/// <summary>
/// The section is appended without escaping, so callers must pass a segment that is already
/// URL-safe, unlike the ids that RepeatInvitationAsync escapes.
/// </summary>
internal Task<JsonElement> AccountDataAsync(string section, CancellationToken ct) =>
    SendAsync<JsonElement>(HttpMethod.Get, "api/v1/me/" + section, VeldeRiaJson.Default.JsonElement,
            null, ct);

internal Task<JsonElement> PublicConfigAsync(CancellationToken ct) =>
    SendAsync<JsonElement>(HttpMethod.Get, "api/v1/config", VeldeRiaJson.Default.JsonElement, null,
        ct);
/// <summary>
/// A null data sends the request with no body. Otherwise the object is serialized as UTF-8 JSON,
/// and the parsed reply is returned to the caller.
/// </summary>
internal Task<JsonElement> ChangeAccountAsync(string section, HttpMethod method, JsonObject? data,
        CancellationToken ct) => SendAsync<JsonElement>(method, "api/v1/me/" + section,
        VeldeRiaJson.Default.JsonElement,
        data is null ? null : new StringContent(data.ToJsonString(), Encoding.UTF8, "application/json"),
        ct);
internal Task<JsonElement> AdminDataAsync(string section, CancellationToken ct) =>
    SendAsync<JsonElement>(HttpMethod.Get, "api/v1/admin/" + section, VeldeRiaJson.Default.JsonElement,
            null, ct);
internal Task<JsonElement> AdminChangeAsync(string section,HttpMethod method,JsonObject data,
        CancellationToken ct) => SendAsync<JsonElement>(method, "api/v1/admin/" + section,
        VeldeRiaJson.Default.JsonElement,
        new StringContent(data.ToJsonString(), Encoding.UTF8, "application/json"), ct);
/// <summary>
/// Accepts only a 2xx reply typed image/png; anything else throws with the status code. The body is
/// read in full and then must be between 1 byte and 512 KiB.
/// </summary>
internal async Task<byte[]> SubscriptionQrAsync(CancellationToken ct)
{
    using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/me/subscription/qr");
    using var response = await client.SendAsync(request, ct);
    if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "image/png")
        throw new VeldeRiaException("QR-код подключения недоступен.", response.StatusCode);
    var image = await response.Content.ReadAsByteArrayAsync(ct);
    if (image.Length is > 512 * 1024 or 0) throw new VeldeRiaException("Сервис вернул неверный QR-код.");
    return image;
}
internal async Task<Profile> ChangeCredentialsAsync(string email,string password,
        CancellationToken ct)
{
    // A null email changes only the password, sent as new_password. Otherwise the email change is
    // posted with the password alongside. Either way the profile is fetched again, so the caller
    // gets the server's current state.
    if (email is null)
        await ChangeAccountAsync("password", HttpMethod.Post,
            new JsonObject { ["new_password"] = password }, ct);
    else await ChangeAccountAsync("email",HttpMethod.Post,
            new JsonObject { ["email"] = email, ["password"] = password }, ct);
    return await GetProfileAsync(ct);
}
    /// <summary>
    /// CookieContainer leaves out expired cookies, so this is null once ResetSession has run or
    /// before any session exists.
    /// </summary>
    public string SessionToken =>
        cookies.GetCookies(Site)[SessionCookie]?.Value;
    /// <summary>
    /// Clearing first leaves the given token as the only live cookie. With path "/" and Secure set,
    /// it is sent on every HTTPS request to Site.
    /// </summary>
    public void RestoreSession(string token)
    {
        ResetSession();
        cookies.Add(Site, new Cookie(SessionCookie, token, "/") { Secure = true, HttpOnly = true });
    }

    /// <summary>
    /// Shared by every HttpClient this instance creates, which is what lets the session outlive a
    /// proxy change.
    /// </summary>
    private readonly CookieContainer cookies = new();
    private HttpClient client;
    private IWebProxy managementProxy;
    private const string SessionCookie = "velderia_session";

    public VeldeRiaApi() {
        client = CreateClient();
    }
    /// <summary>
    /// Compares references, so passing the same proxy object again keeps the current client.
    /// Passing null builds a client with no proxy. The new client is created before the old one is
    /// disposed, so the client field always holds a usable client.
    /// </summary>
    public void SetManagementProxy(IWebProxy proxy) {
        if (managementProxy == proxy) return;
        managementProxy = proxy; var old = client; client = CreateClient(proxy); old.Dispose();
    }
    /// <summary>
    /// With redirects off, a 3xx reply reaches SendAsync as a non-success status. UseProxy is false
    /// when no proxy is given, which also bypasses any system proxy. Each request is limited to 20
    /// seconds.
    /// </summary>
    private HttpClient CreateClient(IWebProxy? proxy = null) {
    var result = new HttpClient(new SocketsHttpHandler {
    CookieContainer = cookies, AllowAutoRedirect = false,
    UseProxy = proxy is not null, Proxy = proxy }) {
        BaseAddress = Site, Timeout = TimeSpan.FromSeconds(20)
    };
    result.DefaultRequestHeaders.Add("Origin", Site.GetLeftPart(UriPartial.Authority));
    result.DefaultRequestHeaders.UserAgent.ParseAdd("VeldeRiaClient/" + AppUpdates.ClientVersion);
    result.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    return result;
    }

    /// <summary>
    /// Only the email is trimmed. The password is sent exactly as entered.
    /// </summary>
    public Task<Profile> SignInAsync(string email, string password, CancellationToken ct) =>
        AuthenticateEmailAsync("api/v1/auth/email/login",
            JsonContent.Create(new EmailLogin(email.Trim(), password),
                VeldeRiaJson.Default.EmailLogin), ct);

    public Task<Profile> RegisterAsync(string email, string password, CancellationToken ct) =>
        AuthenticateEmailAsync("api/v1/auth/email/register",
            JsonContent.Create(new EmailRegistration(email.Trim(), password, true),
                VeldeRiaJson.Default.EmailRegistration), ct);

    /// <summary>
    /// The server may set the session cookie itself. Only when no cookie arrived is AccessToken
    /// installed as one. Any failure, cancellation included, clears the session again before
    /// rethrowing, so a half-finished login never leaves a cookie behind.
    /// </summary>
    private async Task<Profile> AuthenticateEmailAsync(string path, HttpContent body,
        CancellationToken ct)
    {
        ResetSession();
        try
        {
            var result = await SendAsync<AuthResponse>(HttpMethod.Post, path,
                VeldeRiaJson.Default.AuthResponse, body, ct);
            if (string.IsNullOrWhiteSpace(result.AccessToken))
                throw new VeldeRiaException("Сервер не вернул данные для входа.");
            if (SessionToken is null) RestoreSession(result.AccessToken);
            return await GetProfileAsync(ct);
        }
        catch
        {
            ResetSession();
            throw;
        }
    }

    public async Task<Profile> SignInWithTelegramAsync(Action<Uri> openBot, CancellationToken ct)
    {
        ResetSession();
        try
        {
            var login = await SendAsync<TelegramLogin>(HttpMethod.Post, TelegramEndpoint,
                VeldeRiaJson.Default.TelegramLogin, null, ct);
            // The bot link must be absolute https on t.me at the default port with no user info
            // before it is handed to openBot.
            if (string.IsNullOrWhiteSpace(login.Token) ||
                !Uri.TryCreate(login.BotUrl, UriKind.Absolute, out var botUrl) ||
                botUrl.Scheme != Uri.UriSchemeHttps || !botUrl.IsDefaultPort || botUrl.Host != "t.me" ||
                botUrl.UserInfo.Length != 0)
                throw new VeldeRiaException("Сервер вернул неверную ссылку на Telegram.");
            var path = $"{TelegramEndpoint}/{Uri.EscapeDataString(login.Token)}";
            openBot(botUrl);
            // Polls every 2 seconds until the server-given ExpiresAt passes, judged by the local
            // clock. With 60 seconds left that is about 30 polls.
            while (DateTimeOffset.UtcNow < login.ExpiresAt)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                var state = await SendAsync<TelegramState>(HttpMethod.Get, path,
                    VeldeRiaJson.Default.TelegramState, null, ct);
                // A null state or an unrecognised status matches none of the checks and ends in
                // the cancellation error below. Only "expired" reaches the timeout message.
                if (state?.Status == "pending") continue;
                if (state?.Status == "approved" && state.User?.TelegramId is > 0)
                {
                    // The exchange reply body is ignored. The profile request that follows is what
                    // shows the session is active.
                    var body = JsonContent.Create(
                        new TelegramExchange(state.User.TelegramId.Value),
                        VeldeRiaJson.Default.TelegramExchange);
                    await SendAsync<TelegramState>(HttpMethod.Post, $"{path}/exchange",
                        VeldeRiaJson.Default.TelegramState, body, ct);
                    return await GetProfileAsync(ct);
                }
                if (state?.Status == "expired") break;
                throw new VeldeRiaException("Вход через Telegram отменён. Начните заново.");
            }
            throw new VeldeRiaException("Время подтверждения истекло. Начните вход заново.");
        }
        catch
        {
            ResetSession();
            throw;
        }
    }

    public Task<Profile> GetProfileAsync(CancellationToken ct) =>
        SendAsync<Profile>(HttpMethod.Get, "api/v1/me", VeldeRiaJson.Default.Profile, null, ct);

    /// <summary>
    /// Cookies are marked expired instead of removed, and the container then stops returning them.
    /// </summary>
    public void ResetSession()
    {
        foreach (Cookie item in cookies.GetAllCookies()) item.Expired = true;
    }

    /// <summary>
    /// On failure, only a 4xx reply with a JSON content type is read for a string "detail" field,
    /// which becomes the exception message. 3xx, 5xx and non-JSON errors get a generic message with
    /// the numeric code, for example code 503. A JSON null body throws unless allowNull is set.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path,
        System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonType, HttpContent? body, CancellationToken ct, bool allowNull = false)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body };
        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            string detail = null;
            var code = (int)response.StatusCode;
            if (code is >= 400 and < 500 && response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var problem = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
                if (problem.RootElement.ValueKind == JsonValueKind.Object &&
                    problem.RootElement.TryGetProperty("detail", out var message) &&
                    message.ValueKind == JsonValueKind.String) detail = message.GetString();
            }
            throw new VeldeRiaException(detail ?? $"Ошибка сервиса ({code}).",
                response.StatusCode);
        }
        var result = await response.Content.ReadFromJsonAsync(jsonType, ct);
        return result is null && !allowNull
            ? throw new VeldeRiaException("Сервис вернул пустой ответ.")
            : result!;
    }

    public void Dispose() => client.Dispose();

    public Task<Tariff[]> GetTariffsAsync(CancellationToken ct) =>
        SendAsync<Tariff[]>(HttpMethod.Get, "api/v1/tariffs", VeldeRiaJson.Default.TariffArray, null,
            ct);

    /// <summary>
    /// Passes allowNull, so a JSON null body returns null instead of throwing.
    /// </summary>
    public Task<Family> GetFamilyAsync(CancellationToken ct) =>
        SendAsync<Family>(HttpMethod.Get, "api/v1/me/family", VeldeRiaJson.Default.Family, null, ct, true);

    public Task<Invitation> InviteAsync(string name, CancellationToken ct) =>
        SendAsync<Invitation>(HttpMethod.Post, "api/v1/me/family/invitations",
            VeldeRiaJson.Default.Invitation,
            JsonContent.Create(new InvitationRequest(name),
                VeldeRiaJson.Default.InvitationRequest), ct);

/// <summary>
/// The id is escaped because it becomes a path segment.
/// </summary>
public Task<Invitation> RepeatInvitationAsync(string id,CancellationToken ct) =>
    SendAsync<Invitation>(HttpMethod.Post,
        "api/v1/me/family/invitations/" + Uri.EscapeDataString(id) + "/resend",
        VeldeRiaJson.Default.Invitation, null, ct);

public Task AcceptInvitationAsync(string token,CancellationToken ct) =>
    SendAsync<JsonElement>(HttpMethod.Post, "api/v1/me/family/invitations/accept",
        VeldeRiaJson.Default.JsonElement,
        JsonContent.Create(new AcceptInvitation(token), VeldeRiaJson.Default.AcceptInvitation), ct);

public Task AcceptTermsAsync(CancellationToken ct) =>
    SendAsync<JsonElement>(HttpMethod.Post, "api/v1/me/terms/accept",
        VeldeRiaJson.Default.JsonElement, null, ct);

    /// <summary>
    /// Preferences are read from the referrals payload, and only its NotificationPreferences map is
    /// returned.
    /// </summary>
    public async Task<Dictionary<string,bool>> GetNotificationsAsync(
        CancellationToken ct) =>
        (await SendAsync<ReferralSettings>(HttpMethod.Get, "api/v1/me/referrals",
            VeldeRiaJson.Default.ReferralSettings, null, ct))
            .NotificationPreferences;

/// <summary>
/// Each key is updated on its own with PUT, and the server's full updated map is returned.
/// </summary>
public Task<Dictionary<string,bool>> UpdateNotificationAsync(string key,
        bool enabled, CancellationToken ct) =>
    SendAsync<Dictionary<string,bool>>(HttpMethod.Put,
        "api/v1/me/notification-preferences/" + Uri.EscapeDataString(key),
        VeldeRiaJson.Default.DictionaryStringBoolean,
        JsonContent.Create(new NotificationUpdate(enabled),
            VeldeRiaJson.Default.NotificationUpdate), ct);
    public async Task<Uri> GetBotLinkAsync(CancellationToken ct)
    {
        var config = await SendAsync<JsonElement>(HttpMethod.Get, "api/v1/config",
            VeldeRiaJson.Default.JsonElement, null, ct);
        var bot = config.GetProperty("bot_username").GetString();
        // Allowing only ASCII letters, digits and underscore lets the name be appended to the t.me
        // link without escaping. An empty or null name throws.
        if (string.IsNullOrEmpty(bot) || !bot.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
            throw new VeldeRiaException("Ссылка на бота сейчас недоступна.");
        return new Uri("https://t.me/" + bot);
    }

    public async Task<SubscriptionData> DownloadSubscriptionAsync(
        Subscription subscription, string deviceId, string platform, CancellationToken ct)
    {
        if (!subscription.HasAccess)
            throw new VeldeRiaException("Для подключения нужна активная подписка.");
        // Only https at the default port on Site's host or the dedicated subscription host is
        // fetched. Any other link asks the user to refresh the subscription.
        if (!TryHttps(subscription.SubscriptionUrl, out var url) ||
            url.Host != Site.Host && url.Host != "sub.vpn-service.example")
            throw new VeldeRiaException("Ссылка подключения пока недоступна. Обновите подписку и повторите.");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));
        request.Headers.Add("x-hwid", deviceId);
        request.Headers.Add("x-device-os", platform);
        using var response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // The device-limit headers are checked before the status code, so they take precedence
        // even on a 2xx reply.
        if (response.Headers.Contains("x-hwid-device-limit") ||
            response.Headers.Contains("x-hwid-device-limit-exceeded"))
            throw new VeldeRiaException("Достигнут лимит устройств. Проверьте список устройств в личном кабинете.");
        if (!response.IsSuccessStatusCode)
            throw new VeldeRiaException("Не удалось получить серверы. Проверьте подписку в личном кабинете.");
        if (response.Content.Headers.ContentType?.MediaType == "text/html")
            throw new VeldeRiaException("Сервер вернул страницу подписки. Список VPN-серверов недоступен.");
        // The body is read after SendAsync returns, so it gets its own 20-second limit. Linking to
        // ct keeps caller cancellation working.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        // The buffer is one byte over 1 MiB, and reading stops at end of stream without throwing.
        // A 900 KiB body gives a count of 921600. Any body over 1 MiB fills the buffer to 1048577
        // and is rejected.
        var data = new byte[1024 * 1024 + 1];
        var count = await stream.ReadAtLeastAsync(data, data.Length, false, timeout.Token);
        if (count > 1024 * 1024)
            throw new VeldeRiaException("Ответ подписки слишком большой.");
        if (count == 0)
            throw new VeldeRiaException("Список VPN-серверов пуст. Проверьте доступ и лимит устройств.");
        // The first routing header value is used. If it is blank and the URL is on the
        // subscription host, a HEAD probe is tried.
        string routing = response.Headers.TryGetValues("routing", out var values)
            ? values.FirstOrDefault() : null;
        if (string.IsNullOrWhiteSpace(routing) && url.Host == "sub.vpn-service.example")
            routing = await ReadHappRoutingAsync(url, deviceId, platform, ct);
        // Decoded as UTF-8, with any leading byte-order mark removed.
        return new(Encoding.UTF8.GetString(data, 0, count).TrimStart('\uFEFF'), routing);
    }

    /// <summary>
    /// Best-effort routing lookup, capped at 6 seconds. Its own timeout and HttpRequestException
    /// return null, so routing stays optional, while the when filter lets caller cancellation
    /// propagate.
    /// </summary>
    private async Task<string?> ReadHappRoutingAsync(Uri url, string deviceId, string platform,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        using var head = new HttpRequestMessage(HttpMethod.Head, url);
        head.Headers.UserAgent.ParseAdd("Happ/3.17.4 VeldeRiaClient/" + AppUpdates.ClientVersion);
        head.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/plain"));
        head.Headers.Add("x-hwid", deviceId);
        head.Headers.Add("x-device-os", platform);
        try
        {
            using var meta = await client.SendAsync(head, HttpCompletionOption.ResponseHeadersRead,
                    deadline.Token).ConfigureAwait(false);
            return meta.IsSuccessStatusCode && meta.Headers.TryGetValues("routing", out var values)
                ? values.FirstOrDefault() : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (HttpRequestException) { return null; }
    }
    /// <summary>
    /// Null or relative input, another scheme, a non-default port such as 8443, or embedded user
    /// info all return false.
    /// </summary>
    public static bool TryHttps(string value,
        [NotNullWhen(true)] out Uri url)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps ||
            !url.IsDefaultPort || url.UserInfo.Length != 0) return false;
        return true;
    }

/// <summary>
/// The JsonElement's raw text is reparsed into a mutable JsonObject. AsObject throws if the root is
/// not an object.
/// </summary>
public async Task<JsonObject> GetOpenFluxStatusAsync(CancellationToken ct) =>
    JsonNode.Parse((await SendAsync<JsonElement>(HttpMethod.Get, "api/v1/me/openflux",
        VeldeRiaJson.Default.JsonElement, null, ct)).GetRawText())!.AsObject();

/// <summary>
/// The device id is posted as device_id, and OpenFluxProfile deep-copies the parsed reply again.
/// </summary>
public async Task<OpenFluxProfile> GetOpenFluxProfileAsync(string deviceId,
        CancellationToken ct)
{
    using var body = new StringContent(new JsonObject { ["device_id"] = deviceId }.ToJsonString(),
        Encoding.UTF8, "application/json");
    var value = await SendAsync<JsonElement>(HttpMethod.Post, "api/v1/me/openflux/profile",
        VeldeRiaJson.Default.JsonElement, body, ct);
    return new(JsonNode.Parse(value.GetRawText())!.AsObject());
}
}
