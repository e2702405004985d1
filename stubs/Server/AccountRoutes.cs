// Part of the service stand-in: sign-in, registration, Telegram (the stand-in plays the bot), the
// profile, mail and password, the public config, the trial and the terms.
using System.Net.Mail;
using System.Text.Json.Nodes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class AccountRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/email/register", (HttpContext http, JsonObject body) => Locked(() =>
        {
            string email = Text(body, "email"), password = Text(body, "password");
            if (body["accepted_terms"]?.GetValue<bool>() != true) return Fail(422, "Примите условия сервиса.");
            if (CheckCredentials(null, email, password) is { } refusal) return refusal;
            var account = new Account { Email = email, Password = password, TermsAccepted = true };
            Store.Accounts.Add(account);
            return SignIn(http, account);
        }));
        app.MapPost("/api/v1/auth/email/login", (HttpContext http, JsonObject body) => Locked(() =>
            Store.Accounts.FirstOrDefault(account => account.Password is not null && account.Password == Text(body, "password")
                && string.Equals(account.Email, Text(body, "email"), StringComparison.OrdinalIgnoreCase)) is { } account
                ? SignIn(http, account)
                : Fail(401, "Неверная почта или пароль.")));
        app.MapPost("/api/v1/auth/telegram-login", () => Locked(() => Ticket(new TelegramTicket(null), "login")));
        app.MapGet("/api/v1/auth/telegram-login/{token}", (string token) => Locked(() => Poll(token, null, ticket =>
            Json(new JsonObject
            {
                ["status"] = "approved",
                ["user"] = new JsonObject { ["telegram_id"] = ticket.TelegramId, ["first_name"] = "Telegram" }
            }))));
        app.MapPost("/api/v1/auth/telegram-login/{token}/exchange", (HttpContext http, string token, JsonObject body) => Locked(() =>
        {
            if (!Store.Tickets.Remove(token, out var ticket) || ticket.Polls < 2 || ticket.AccountId is not null
                || body["telegram_id"]?.GetValue<long>() != ticket.TelegramId)
                return Fail(400, "Вход через Telegram не подтверждён.");
            var account = Store.Accounts.FirstOrDefault(item => item.TelegramId == ticket.TelegramId);
            if (account is null)
                Store.Accounts.Add(account = new Account
                {
                    TelegramId = ticket.TelegramId, FirstName = "Telegram", Username = "tg" + ticket.TelegramId
                });
            return SignIn(http, account);
        }));
        app.MapGet("/api/v1/me", (HttpContext http) => Locked(() => Json(Profile(Me(http)))));
        app.MapPost("/api/v1/me/email", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Me(http);
            string email = Text(body, "email"), password = Text(body, "password");
            if (CheckCredentials(me, email, password) is { } refusal) return refusal;
            (me.Email, me.Password) = (email, password);
            return Done();
        }));
        app.MapPost("/api/v1/me/password", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Me(http);
            if (Text(body, "new_password").Length < 8) return Fail(422, "Пароль должен содержать не менее 8 символов.");
            if (me.Email is null) return Fail(409, "Сначала привяжите почту.");
            me.Password = Text(body, "new_password");
            return Done();
        }));
        app.MapPost("/api/v1/me/telegram-link", (HttpContext http) => Locked(() => Me(http).TelegramId is not null
            ? Json(new JsonObject { ["status"] = "approved" })
            : Ticket(new TelegramTicket(Me(http).Id), "link")));
        app.MapGet("/api/v1/me/telegram-link/{token}", (HttpContext http, string token) => Locked(() => Poll(token, Me(http).Id, ticket =>
        {
            Me(http).TelegramId = ticket.TelegramId;
            Store.Tickets.Remove(token);
            return Json(new JsonObject { ["status"] = "approved" });
        })));
        app.MapGet("/api/v1/config", () => Locked(() => Json(new JsonObject
        {
            ["privacy_policy_version"] = Store.LegalVersion, ["user_agreement_version"] = Store.LegalVersion,
            ["rules_of_use_version"] = Store.LegalVersion, ["bot_username"] = Store.BotName,
            ["support_url"] = "https://t.me/velderia_support",
            ["trial"] = new JsonObject { ["enabled"] = true, ["days"] = 3, ["traffic_gb"] = 10, ["unlimited_traffic"] = false },
            ["router_catalog"] = new JsonObject
            {
                ["subscription"] = new JsonObject
                {
                    ["periods"] = new JsonArray(BillingRoutes.RouterPeriods
                        .Select(period => (JsonNode)new JsonObject { ["days"] = period.Days, ["price"] = period.Price }).ToArray())
                },
                ["products"] = new JsonArray(new JsonObject { ["public_name"] = "VeldeRia Router AX3000", ["wifi"] = "Wi-Fi 6", ["price"] = 6990 })
            }
        })));
        app.MapPost("/api/v1/me/trial", (HttpContext http) => Locked(() =>
        {
            var me = Terms(Me(http));
            if (me.TrialUsed || me.Plan is not null) return Fail(409, "Пробный доступ уже использован.");
            me.TrialUsed = true;
            me.Plan = new Plan(null, "trial", "Пробный доступ", DateTimeOffset.UtcNow.AddDays(3), 2);
            return Done();
        }));
        app.MapPost("/api/v1/me/terms/accept", (HttpContext http) => Locked(() =>
        {
            Me(http).TermsAccepted = true;
            return Done();
        }));
    }

    public static JsonObject Profile(Account account) => new() { ["user"] = account.User(), ["subscription"] = account.Subscription() };

    public static string Text(JsonObject body, string key) => body[key]?.GetValue<string>() ?? "";

    /// <summary>Refuses an account that has not accepted the terms yet with a 403 that names them.</summary>
    public static Account Terms(Account account) => account.TermsAccepted ? account
        : throw new Refusal(403, "Примите условия сервиса, чтобы продолжить.");

    static IResult? CheckCredentials(Account? owner, string email, string password)
    {
        if (!MailAddress.TryCreate(email, out var address) || address.Address != email) return Fail(422, "Введите корректную электронную почту.");
        if (password.Length < 8) return Fail(422, "Пароль должен содержать не менее 8 символов.");
        if (Store.Accounts.Any(account => account != owner && string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase)))
            return Fail(409, "Эта почта уже используется другим аккаунтом.");
        return null;
    }

    static IResult SignIn(HttpContext http, Account account)
    {
        string token = Store.NewKey();
        Store.Sessions[token] = account;
        http.Response.Cookies.Append(SessionCookie, token, new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
        return Json(new JsonObject { ["access_token"] = token });
    }

    static IResult Ticket(TelegramTicket ticket, string purpose)
    {
        Store.Tickets[ticket.Token] = ticket;
        return Json(new JsonObject
        {
            ["status"] = "pending", ["token"] = ticket.Token, ["expires_at"] = ticket.ExpiresAt,
            ["bot_url"] = $"https://t.me/{Store.BotName}?start={purpose}_{ticket.Token}"
        });
    }

    static IResult Poll(string token, string? accountId, Func<TelegramTicket, IResult> approved)
    {
        if (!Store.Tickets.TryGetValue(token, out var ticket) || ticket.AccountId != accountId) return Fail(404, "Заявка не найдена.");
        if (ticket.ExpiresAt <= DateTimeOffset.UtcNow) return Json(new JsonObject { ["status"] = "expired" });
        return ++ticket.Polls < 2 ? Json(new JsonObject { ["status"] = "pending" }) : approved(ticket);
    }
}
