// Part of the service stand-in: the in-memory state, kept per account.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace VeldeRia.Server;

public sealed class Account
{
    public string Id { get; } = Store.NewKey();
    public string? Email, Password, FirstName, Username;
    public long? TelegramId;
    public string Role = "user";
    public bool TermsAccepted, TrialUsed;
    public Plan? Plan;
    public string SubscriptionKey = Store.NewKey();
    public readonly List<Device> Devices = [];

    public bool HasAccess => Plan?.ExpiresAt > DateTimeOffset.UtcNow;
    public int DeviceLimit => Plan?.DeviceLimit ?? 0;

    public JsonObject User() => new()
    {
        ["email"] = Email, ["username"] = Username, ["first_name"] = FirstName, ["telegram_id"] = TelegramId,
        ["role"] = Role, ["trial_available"] = !TrialUsed && Plan is null
    };

    public JsonObject? Subscription() => Plan is not { } plan ? null : new JsonObject
    {
        ["has_access"] = HasAccess, ["tariff_name"] = plan.Name, ["expires_at"] = plan.ExpiresAt,
        ["active_devices"] = Devices.Count, ["device_limit"] = DeviceLimit, ["traffic_used_gb"] = 0,
        ["type"] = plan.Type, ["tariff_id"] = plan.TariffId,
        ["subscription_url"] = $"https://sub.vpn-service.example/sub/{SubscriptionKey}"
    };
}

public sealed record Plan(string? TariffId, string Type, string Name, DateTimeOffset ExpiresAt, int DeviceLimit);

public sealed class Device(string hwid, string platform)
{
    public string Id { get; } = Store.NewKey();
    public string Hwid { get; } = hwid;
    public string Platform { get; } = platform;
    public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
}

/// <summary>A Telegram sign-in or link ticket; the stand-in's bot approves it on the second poll.</summary>
public sealed class TelegramTicket(string? accountId)
{
    public string Token { get; } = Store.NewKey();
    public string? AccountId { get; } = accountId;
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(5);
    public long TelegramId { get; } = RandomNumberGenerator.GetInt32(100_000_000, 999_999_999);
    public int Polls;
}

public static class Store
{
    public const string AdminEmail = "admin@vpn-service.example", AdminPassword = "velderia-admin";
    public const string BotName = "velderia_stand_in_bot";
    public static readonly object Gate = new();
    public static readonly List<Account> Accounts =
        [new() { Email = AdminEmail, Password = AdminPassword, Role = "admin", TermsAccepted = true }];
    public static readonly Dictionary<string, Account> Sessions = [];
    public static readonly Dictionary<string, TelegramTicket> Tickets = [];
    /// <summary>The edition of the service documents that the config announces.</summary>
    public static string LegalVersion = Environment.GetEnvironmentVariable("VELDERIA_STUB_LEGAL_VERSION") ?? "2026-06-12";

    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
