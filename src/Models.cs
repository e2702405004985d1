/*
 * Plain records for the JSON bodies of email sign-in and registration, the access-token reply, and
 * Telegram sign-in; JsonPropertyName maps the listed properties to snake_case keys.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VeldeRia;

internal sealed record EmailLogin(string Email, string Password);
internal sealed record EmailRegistration(string Email, string Password, [property: JsonPropertyName("accepted_terms")] bool AcceptedTerms);
internal sealed record AuthResponse([property: JsonPropertyName("access_token")] string AccessToken);
internal sealed record TelegramLogin(string Token, [property: JsonPropertyName("bot_url")] string BotUrl, [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
/// <summary>
/// User stays null until the status reports a signed-in account.
/// </summary>
internal sealed record TelegramState(string Status, Account? User);
