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
    /// <summary>The key of the admin's separate OpenFlux subscription.</summary>
    public string FluxKey = Store.NewKey();
    public string ReferralCode = "VR" + Store.NewKey()[..8].ToUpperInvariant();
    public readonly List<Device> Devices = [];
    public int ExtraDevices, ExtraFamilySlots;
    public decimal Balance, ReferralBalance, ReferralEarned, ReferralSpent;
    public readonly List<(DateTimeOffset At, string Description, decimal Amount)> Entries = [];
    public readonly List<Payment> Payments = [];
    public readonly Dictionary<string, JsonObject> BalanceRequests = [];
    public bool AutoRenewal;
    public decimal? AutoRenewalLimit;
    public DateTimeOffset? RouterExpiresAt;
    /// <summary>Each referral credit stands for one invited friend who paid.</summary>
    public int ReferralFriends;
    public readonly Dictionary<string, bool> Notifications = new()
    {
        ["subscription_expiry"] = true, ["trial_traffic"] = true, ["payments"] = true, ["family"] = true,
        ["referrals"] = true, ["withdrawals"] = true, ["devices"] = false, ["news"] = false
    };

    public bool HasAccess => Plan?.ExpiresAt > DateTimeOffset.UtcNow;
    public int DeviceLimit => Plan is null ? 0 : Plan.DeviceLimit + ExtraDevices;
    /// <summary>The welcome discount holds until the first paid subscription.</summary>
    public bool WelcomeAvailable => !Payments.Any(payment => payment.Paid && payment.Kind is "tariff" or "renewal");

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

public sealed record Tariff(string Id, string Type, string Name, int Days, int? TrafficGb, decimal Price, int DeviceLimit)
{
    public JsonObject Json() => new()
    {
        ["id"] = Id, ["type"] = Type, ["name"] = Name, ["duration_days"] = Days, ["traffic_gb"] = TrafficGb, ["price"] = Price
    };
}

public sealed class Promo(string code, decimal percent, bool active)
{
    public string Id { get; } = Store.NewKey();
    public string Code { get; } = code;
    public decimal Percent { get; } = percent;
    public bool IsActive = active;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
}

/// <summary>A payment; checkouts and top-ups stay pending until the stand-in-only route pays them.</summary>
public sealed class Payment(Account account, string kind, decimal amount)
{
    public string Id { get; } = Store.NewKey();
    public Account Account { get; } = account;
    public string Kind { get; } = kind;
    public decimal Amount { get; } = amount;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public bool Paid;
    public Tariff? Tariff;
    public int Slots, Days;
}

public sealed class Gift(Account buyer, Tariff tariff)
{
    public Account Buyer { get; } = buyer;
    public Tariff Tariff { get; } = tariff;
    public string Code { get; } = "GIFT-" + Store.NewKey()[..12].ToUpperInvariant();
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public bool Redeemed;
}

public sealed class Withdrawal(Account account, decimal amount, string method, string destination, string? bank)
{
    public string Id { get; } = Store.NewKey();
    public Account Account { get; } = account;
    public decimal Amount { get; } = amount;
    public string Method { get; } = method;
    public string Destination { get; } = destination;
    public string? Bank { get; } = bank;
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public string Status = "pending";
}

/// <summary>A partner programme; the seeded one belongs to the admin.</summary>
public sealed record PartnerProgram(string Name, string Code, decimal CommissionPercent)
{
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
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
    public static readonly Tariff[] Tariffs =
    [
        new("personal-30", "personal", "Личный · 30 дней", 30, null, 299m, 3),
        new("personal-90", "personal", "Личный · 90 дней", 90, null, 799m, 3),
        new("family-30", "family", "Семейный · 30 дней", 30, null, 499m, 5),
        new("traffic-50", "traffic", "50 ГБ трафика", 30, 50, 199.50m, 3)
    ];
    public static readonly List<Promo> Promos = [new("WELCOME10", 10m, true), new("SPRING25", 25m, false)];
    public static readonly List<Gift> Gifts = [];
    public static readonly List<Family> Families = [];
    public static readonly List<Withdrawal> Withdrawals = [];
    public static readonly Dictionary<string, string> SupportRequests = [];
    public static readonly List<PartnerProgram> Programs = [new("Блогеры VeldeRia", "BLOG", 25m)];
    /// <summary>How long a family invitation stays pending.</summary>
    public static TimeSpan InvitationLifetime = TimeSpan.FromMinutes(
        double.Parse(Environment.GetEnvironmentVariable("VELDERIA_STUB_INVITATION_MINUTES") ?? "10080"));
    /// <summary>The edition of the service documents that the config announces.</summary>
    public static string LegalVersion = Environment.GetEnvironmentVariable("VELDERIA_STUB_LEGAL_VERSION") ?? "2026-06-12";

    public static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
