// Part of the service stand-in, as a billing stand-in: it answers unpaid. A checkout or top-up makes
// a pending payment whose page is on the site; only the stand-in-only route
// POST /stub/payments/{id}/paid marks it paid and applies it, and POST /stub/referrals/credit
// credits a referral balance. Wallet and referral-balance payments are taken at once.
using System.Text.Json.Nodes;
using static VeldeRia.Server.AccountRoutes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class BillingRoutes
{
    public const decimal WelcomePercent = 15m, DeviceSlotPrice = 99m, FamilySlotPrice = 149m;
    public static readonly (int Days, decimal Price)[] RouterPeriods = [(30, 199m), (90, 549m)];

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/tariffs", () => Json(new JsonArray(Store.Tariffs.Select(tariff => (JsonNode)tariff.Json()).ToArray())));
        app.MapPost("/api/v1/me/promos/validate-discount", (HttpContext http, JsonObject body) => Locked(() =>
            Json(new JsonObject { ["total"] = Price(Me(http), FindTariff(body).Price, Text(body, "code"), welcome: false) })));
        app.MapPost("/api/v1/me/checkout", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Terms(Me(http));
            string kind = Text(body, "product_type");
            if (kind is not ("tariff" or "renewal" or "gift")) throw new Refusal(422, "Неизвестный вид покупки.");
            var tariff = FindTariff(body);
            return Checkout(new Payment(me, kind, Price(me, tariff.Price, Promo(body), welcome: kind != "gift")) { Tariff = tariff });
        }));
        app.MapPost("/api/v1/me/wallet/topup", (HttpContext http, JsonObject body) => Locked(() =>
        {
            decimal amount = body["amount"]?.GetValue<decimal>() ?? 0;
            if (amount is < 100 or > 10000) throw new Refusal(422, "Сумма пополнения: от 100 до 10 000 ₽.");
            return Checkout(new Payment(Terms(Me(http)), "wallet_topup", amount));
        }));
        app.MapPost("/api/v1/me/wallet/purchase", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Terms(Me(http));
            string requestId = Text(body, "request_id");
            if (me.BalanceRequests.TryGetValue(requestId, out var earlier)) return Json(earlier.DeepClone());
            var tariff = FindTariff(body);
            decimal price = Price(me, tariff.Price, Promo(body), welcome: true);
            if (body["expected_amount"]?.GetValue<decimal>() != price) throw new Refusal(409, "Стоимость изменилась. Проверьте сумму ещё раз.");
            if (me.Balance < price) throw new Refusal(400, "Недостаточно средств на балансе.");
            me.Balance -= price;
            me.Entries.Add((DateTimeOffset.UtcNow, "Оплата: " + tariff.Name, -price));
            return Json(me.BalanceRequests[requestId] = PaidAtOnce(new Payment(me, "tariff", price) { Tariff = tariff }));
        }));
        app.MapPost("/api/v1/me/referrals/checkout", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Terms(Me(http));
            var tariff = FindTariff(body);
            decimal price = Price(me, tariff.Price, Promo(body), welcome: true);
            if (me.ReferralBalance < price) throw new Refusal(400, "Недостаточно средств на реферальном балансе.");
            me.ReferralBalance -= price;
            me.ReferralSpent += price;
            return Json(PaidAtOnce(new Payment(me, Text(body, "product_type") == "renewal" ? "renewal" : "tariff", price) { Tariff = tariff }));
        }));
        app.MapGet("/api/v1/me/wallet", (HttpContext http) => Locked(() =>
        {
            var me = Me(http);
            return Json(new JsonObject
            {
                ["balance"] = me.Balance,
                ["entries"] = new JsonArray(me.Entries.AsEnumerable().Reverse().Select(entry => (JsonNode)new JsonObject
                {
                    ["created_at"] = entry.At, ["description"] = entry.Description, ["amount"] = entry.Amount
                }).ToArray()),
                ["auto_renewal"] = new JsonObject
                {
                    ["enabled"] = me.AutoRenewal,
                    ["message"] = me.AutoRenewal ? $"Продление с баланса, не больше {me.AutoRenewalLimit} ₽." : null
                }
            });
        }));
        app.MapPut("/api/v1/me/wallet/auto-renewal", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Terms(Me(http));
            me.AutoRenewal = body["enabled"]?.GetValue<bool>() == true;
            me.AutoRenewalLimit = me.AutoRenewal ? body["max_amount"]?.GetValue<decimal>() : null;
            return Json(new JsonObject { ["enabled"] = me.AutoRenewal });
        }));
        app.MapGet("/api/v1/me/payments", (HttpContext http) => Locked(() => Json(new JsonArray(Me(http).Payments
            .AsEnumerable().Reverse().Select(payment => (JsonNode)new JsonObject
            {
                ["id"] = payment.Id, ["product_type"] = payment.Kind, ["final_amount"] = payment.Amount,
                ["created_at"] = payment.CreatedAt, ["status"] = payment.Paid ? "paid" : "pending"
            }).ToArray()))));
        app.MapGet("/api/v1/me/gifts", (HttpContext http) => Locked(() => Json(new JsonArray(Store.Gifts
            .Where(gift => gift.Buyer == Me(http)).Select(gift => (JsonNode)new JsonObject
            {
                ["tariff"] = new JsonObject { ["name"] = gift.Tariff.Name }, ["code"] = gift.Code,
                ["status"] = gift.Redeemed ? "redeemed" : "active", ["created_at"] = gift.CreatedAt
            }).ToArray()))));
        app.MapPost("/api/v1/me/gifts/redeem", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Terms(Me(http));
            var gift = Store.Gifts.Find(gift => !gift.Redeemed && string.Equals(gift.Code, Text(body, "code"), StringComparison.OrdinalIgnoreCase))
                ?? throw new Refusal(404, "Подарочный код не найден или уже активирован.");
            gift.Redeemed = true;
            Activate(me, gift.Tariff);
            return Done();
        }));
        foreach (var (route, kind, price) in new[] { ("device-limit", "device_limit", DeviceSlotPrice), ("family-slots", "family_slots", FamilySlotPrice) })
        {
            app.MapGet($"/api/v1/me/{route}/quote", (HttpContext http, int slots, string? promo_code) => Locked(() =>
                Json(new JsonObject { ["final_amount"] = Price(Me(http), Slots(slots) * price, promo_code, welcome: false) })));
            app.MapPost($"/api/v1/me/{route}/checkout", (HttpContext http, JsonObject body) => Locked(() =>
            {
                int slots = Slots(body["slots"]?.GetValue<int>() ?? 0);
                var me = Terms(Me(http));
                return Checkout(new Payment(me, kind, Price(me, slots * price, Promo(body), welcome: false)) { Slots = slots });
            }));
        }
        app.MapGet("/api/v1/me/router-subscription", (HttpContext http) => Locked(() => Me(http).RouterExpiresAt is not { } expires
            ? Json(null)
            : Json(new JsonObject
            {
                ["has_access"] = expires > DateTimeOffset.UtcNow, ["expires_at"] = expires,
                ["protocol_label"] = "VLESS", ["traffic_used_gb"] = 0
            })));
        app.MapGet("/api/v1/me/router-subscription/quote", (HttpContext http, int duration_days, string? promo_code) => Locked(() =>
            Json(new JsonObject { ["final_amount"] = Price(Me(http), RouterPrice(duration_days), promo_code, welcome: false) })));
        app.MapPost("/api/v1/me/router-subscription/checkout", (HttpContext http, JsonObject body) => Locked(() =>
        {
            int days = body["duration_days"]?.GetValue<int>() ?? 0;
            var me = Terms(Me(http));
            return Checkout(new Payment(me, "router_subscription", Price(me, RouterPrice(days), Promo(body), welcome: false)) { Days = days });
        }));
        app.MapGet("/pay/{id}", (string id) => Locked(() => FindPayment(id) is { } payment
            ? Results.Content($"<!doctype html><title>Оплата VeldeRia</title><p>Платёж {payment.Amount} ₽: "
                + (payment.Paid ? "оплачен" : "ожидает оплаты") + "</p>", "text/html; charset=utf-8")
            : Results.NotFound()));
        app.MapPost("/stub/payments/{id}/paid", (string id) => Locked(() =>
        {
            var payment = FindPayment(id) is { Paid: false } found ? found
                : throw new Refusal(404, "Неоплаченный платёж не найден.");
            Apply(payment);
            return Done();
        }));
        app.MapPost("/stub/referrals/credit", (JsonObject body) => Locked(() =>
        {
            var account = Store.Accounts.Find(account => string.Equals(account.Email, Text(body, "email"), StringComparison.OrdinalIgnoreCase))
                ?? throw new Refusal(404, "Аккаунт не найден.");
            decimal amount = body["amount"]?.GetValue<decimal>() ?? 0;
            account.ReferralBalance += amount;
            account.ReferralEarned += amount;
            account.ReferralFriends++;
            return Done();
        }));
    }

    /// <summary>A promo code's total, else the welcome discount where it applies, rounded as the client does.</summary>
    public static decimal Price(Account account, decimal price, string? promo, bool welcome)
    {
        if (!string.IsNullOrEmpty(promo))
        {
            var found = Store.Promos.Find(item => item.IsActive && string.Equals(item.Code, promo, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refusal(400, "Промокод не найден или больше не действует.");
            return price - Math.Round(price * found.Percent / 100m, 2, MidpointRounding.AwayFromZero);
        }
        return welcome && account.WelcomeAvailable
            ? price - Math.Round(price * WelcomePercent / 100m, 2, MidpointRounding.AwayFromZero)
            : price;
    }

    /// <summary>Makes the account's subscription the tariff's, extending one of the same type.</summary>
    public static void Activate(Account account, Tariff tariff)
    {
        var start = account.HasAccess && account.Plan!.Type == tariff.Type ? account.Plan.ExpiresAt : DateTimeOffset.UtcNow;
        account.Plan = new Plan(tariff.Id, tariff.Type, tariff.Name, start.AddDays(tariff.Days), tariff.DeviceLimit);
    }

    static void Apply(Payment payment)
    {
        var account = payment.Account;
        payment.Paid = true;
        switch (payment.Kind)
        {
            case "tariff" or "renewal":
                Activate(account, payment.Tariff!);
                break;
            case "gift":
                Store.Gifts.Add(new Gift(account, payment.Tariff!));
                break;
            case "wallet_topup":
                account.Balance += payment.Amount;
                account.Entries.Add((DateTimeOffset.UtcNow, "Пополнение баланса", payment.Amount));
                break;
            case "device_limit":
                account.ExtraDevices += payment.Slots;
                break;
            case "family_slots":
                account.ExtraFamilySlots += payment.Slots;
                break;
            case "router_subscription":
                var now = DateTimeOffset.UtcNow;
                account.RouterExpiresAt = (account.RouterExpiresAt > now ? account.RouterExpiresAt.Value : now).AddDays(payment.Days);
                break;
        }
    }

    static IResult Checkout(Payment payment)
    {
        payment.Account.Payments.Add(payment);
        return Json(new JsonObject { ["id"] = payment.Id, ["payment_url"] = $"https://vpn-service.example/pay/{payment.Id}" });
    }

    static Payment? FindPayment(string id) => Store.Accounts.SelectMany(account => account.Payments).FirstOrDefault(payment => payment.Id == id);

    static JsonObject PaidAtOnce(Payment payment)
    {
        payment.Account.Payments.Add(payment);
        Apply(payment);
        return new JsonObject { ["id"] = payment.Id, ["status"] = "paid" };
    }

    static Tariff FindTariff(JsonObject body) => Store.Tariffs.FirstOrDefault(tariff => tariff.Id == Text(body, "tariff_id"))
        ?? throw new Refusal(404, "Тариф не найден.");

    static string? Promo(JsonObject body) => body["promo_code"]?.GetValue<string>();

    static int Slots(int slots) => slots is >= 1 and <= 3 ? slots : throw new Refusal(422, "Можно добавить от 1 до 3 мест.");

    static decimal RouterPrice(int days) => RouterPeriods.FirstOrDefault(period => period.Days == days) is { Price: > 0 } period
        ? period.Price : throw new Refusal(422, "Такого срока подписки для роутера нет.");
}
