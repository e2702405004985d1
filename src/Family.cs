/*
 * Records mirror family-sharing JSON (members, slots, invitations) and small request bodies, with
 * JsonPropertyName mapping snake_case keys; Invitation also turns pasted text into a checked token
 * and builds the matching link.
 */
using System.Text.Json.Serialization;

namespace VeldeRia;

public sealed record Family(string Role, [property: JsonPropertyName("used_slots")] int UsedSlots, [property: JsonPropertyName("total_slots")] int TotalSlots, [property: JsonPropertyName("available_invite_slots")] int AvailableInviteSlots, FamilyMember[] Members, Invitation[] Invitations);

public sealed record FamilyMember(string Role, string Username, string Id, [property: JsonPropertyName("first_name")] string? FirstName)
{
    /// <summary>
    /// Falls back to the username, then to a fixed label, when the earlier values are null.
    /// </summary>
    public string DisplayName => FirstName ?? Username ?? "Участник семьи";
}

public sealed record Invitation(string Token, string Status, [property: JsonPropertyName("recipient_name")] string RecipientName, string? Id = null)
{
    public Uri Link => new(VeldeRiaApi.Site, $"invite/family/{Uri.EscapeDataString(Token)}");
    public static string ParseToken(string text)
    {
        var token = text.Trim();
        // A site link under /invite/family/ yields the unescaped rest of its path; any other text
        // is checked as a bare token.
        if (VeldeRiaApi.TryHttps(token, out var uri) && uri.Host == VeldeRiaApi.Site.Host && uri.AbsolutePath.StartsWith("/invite/family/", StringComparison.Ordinal))
            token = Uri.UnescapeDataString(uri.AbsolutePath["/invite/family/".Length..]);
        // Allows 16–128 ASCII letters, digits, '-' or '_', so a 10-character code or a leftover
        // '/' throws.
        if (token.Length is < 16 or > 128 || !token.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            throw new VeldeRiaException("Введите код или ссылку приглашения VeldeRia.");
        return token;
    }
}

sealed record InvitationRequest([property: JsonPropertyName("recipient_name")] string? RecipientName);
sealed record AcceptInvitation(string Token);
sealed record ReferralSettings([property: JsonPropertyName("notification_preferences")] Dictionary<string, bool> NotificationPreferences);
sealed record NotificationUpdate(bool Enabled);
