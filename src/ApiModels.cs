/*
 * Records for service responses that System.Text.Json fills, with snake_case JSON names mapped
 * through JsonPropertyName attributes. Profile pairs an Account with an optional Subscription and
 * derives Russian display text from both. Tariff formats its price into a label.
 */
using System.Text.Json.Serialization;

namespace VeldeRia;

public sealed record Account(
    string Email,
    string? Username,
    [property: JsonPropertyName("first_name")] string? FirstName,
    [property: JsonPropertyName("telegram_id")] long? TelegramId,
    string? Role,
    [property: JsonPropertyName("trial_available")] bool TrialAvailable);

public sealed record Subscription(
    [property: JsonPropertyName("has_access")] bool HasAccess,
    [property: JsonPropertyName("tariff_name")] string? TariffName,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("active_devices")] int ActiveDevices,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("traffic_used_gb")] double TrafficUsedGb,
    string? Type,
    [property: JsonPropertyName("tariff_id")] string? TariffId,
    [property: JsonPropertyName("subscription_url")] string? SubscriptionUrl)
{
    /// <summary>
    /// Only "personal" and "family" types allow renewal; a null or any other Type gives false.
    /// </summary>
    public bool CanRenew => Type is "personal" or "family";
}

public sealed record Profile(Account User, Subscription? Subscription)
{
    /// <summary>
    /// Email comes first, so FirstName, Username and the fixed text are used only when Email is
    /// null.
    /// </summary>
    public string DisplayName => User.Email ?? User.FirstName ?? User.Username ?? "Аккаунт VeldeRia";

    public string SubscriptionStatus => Subscription switch
    {
        null => "Нет действующей подписки",
        { HasAccess: true } => "Подписка активна",
        _ => "Доступ по подписке приостановлен"
    };

    public string SubscriptionDetails
    {
        get
        {
            // No subscription yields an empty string rather than null, so callers can show it
            // directly.
            if (Subscription is null)
                return string.Empty;

            var lines = new List<string>();
            // Tariff name and expiry are skipped when absent, but device and traffic lines are
            // always added.
            if (!string.IsNullOrWhiteSpace(Subscription.TariffName)) lines.Add(Subscription.TariffName);
            if (Subscription.ExpiresAt is { } expires)
                lines.Add($"До {expires.ToLocalTime().ToString("d MMMM yyyy, HH:mm", Russian)}");
            lines.Add($"Устройства: {Subscription.ActiveDevices} из {Subscription.DeviceLimit}");
            // The ru-RU culture uses a comma and "0.###" keeps up to three decimals, so 1.5
            // becomes "1,5" and 2.0 becomes "2".
            lines.Add($"Трафик: {Subscription.TrafficUsedGb.ToString("0.###", Russian)} ГБ");
            return string.Join(Environment.NewLine, lines);
        }
    }

    private static readonly System.Globalization.CultureInfo Russian = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
}

public sealed record SubscriptionData(string Text, string? Routing);

public sealed record Tariff(
    string Id,
    string Type,
    string Name,
    [property: JsonPropertyName("duration_days")] int? DurationDays,
    [property: JsonPropertyName("traffic_gb")] int? TrafficGb,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Price)
{
    /// <summary>
    /// A price of 199.5 gives "199,5"; AllowReadingFromString also accepts a quoted price such as
    /// "199.5".
    /// </summary>
    public string Label => $"{Name} · {Price.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))} ₽";
}
