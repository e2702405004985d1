// Part of the service stand-in: the referral programme, notification preferences and support.
using System.Text.Json.Nodes;
using static VeldeRia.Server.AccountRoutes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class ReferralRoutes
{
    public const decimal WithdrawalMinimum = 500m;
    static readonly (string Name, int Threshold, decimal First, decimal Repeat)[] Tiers =
        [("Старт", 0, 20m, 10m), ("Партнёр", 5, 25m, 12m), ("Амбассадор", 15, 30m, 15m)];

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/me/referrals", (HttpContext http) => Locked(() => Json(Overview(Me(http)))));
        app.MapPost("/api/v1/me/referrals/withdrawals", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Me(http);
            decimal amount = body["amount"]?.GetValue<decimal>() ?? 0;
            if (amount < WithdrawalMinimum) throw new Refusal(422, $"Минимальная сумма вывода — {WithdrawalMinimum} ₽.");
            if (amount > me.ReferralBalance) throw new Refusal(422, "Сумма вывода больше доступного баланса.");
            bool phone = Text(body, "payout_method") == "phone";
            string number = string.Concat(Text(body, phone ? "phone_number" : "card_number").Where(char.IsAsciiDigit));
            if (number.Length < (phone ? 10 : 16)) throw new Refusal(422, phone ? "Проверьте номер телефона." : "Проверьте номер карты.");
            me.ReferralBalance -= amount;
            var withdrawal = new Withdrawal(me, amount, phone ? "phone" : "card", "•••• " + number[^4..], phone ? Text(body, "bank_name") : null);
            Store.Withdrawals.Add(withdrawal);
            return Json(new JsonObject { ["id"] = withdrawal.Id, ["status"] = withdrawal.Status });
        }));
        app.MapPut("/api/v1/me/notification-preferences/{key}", (HttpContext http, string key, JsonObject body) => Locked(() =>
        {
            var preferences = Me(http).Notifications;
            if (!preferences.ContainsKey(key)) throw new Refusal(404, "Такого уведомления нет.");
            preferences[key] = body["enabled"]?.GetValue<bool>() == true;
            return Json(Preferences(preferences));
        }));
        app.MapPost("/api/v1/me/support", (HttpContext http, JsonObject body) => Locked(() =>
        {
            string requestId = Text(body, "request_id");
            if (Text(body, "subject").Trim().Length < 3 || Text(body, "body").Trim().Length == 0)
                throw new Refusal(422, "Укажите тему и опишите проблему.");
            // The same request id answers with the request that it made before.
            if (!Store.SupportRequests.TryGetValue(Me(http).Id + requestId, out var number))
                Store.SupportRequests[Me(http).Id + requestId] = number = $"VR-{Store.SupportRequests.Count + 1:D5}";
            return Json(new JsonObject { ["id"] = number });
        }));
    }

    static JsonObject Overview(Account me)
    {
        var reserved = Store.Withdrawals.Where(withdrawal => withdrawal.Account == me).ToArray();
        var tier = Tiers.Last(tier => tier.Threshold <= me.ReferralFriends);
        var programs = Store.Programs.Where(_ => me.Role == "admin").Select(program => (JsonNode)new JsonObject
        {
            ["name"] = program.Name, ["code"] = program.Code, ["commission_percent"] = program.CommissionPercent, ["is_active"] = true,
            ["invited"] = 0, ["paid_users"] = 0, ["earned"] = 0, ["withdrawn"] = 0, ["payable"] = 0,
            ["site_link"] = $"https://vpn-service.example/?partner={program.Code}",
            ["bot_link"] = $"https://t.me/{Store.BotName}?start=partner_{program.Code}"
        });
        var leaders = Store.Accounts.Where(account => account.ReferralFriends > 0 || account == me)
            .OrderByDescending(account => account.ReferralFriends).Take(10).ToArray();
        // No site or bot link: the client builds them from the code.
        return new JsonObject
        {
            ["code"] = me.ReferralCode,
            ["balance"] = new JsonObject
            {
                ["available"] = me.ReferralBalance, ["earned"] = me.ReferralEarned, ["spent"] = me.ReferralSpent,
                ["withdrawn"] = reserved.Where(withdrawal => withdrawal.Status == "paid").Sum(withdrawal => withdrawal.Amount),
                ["pending_withdrawal"] = reserved.Where(withdrawal => withdrawal.Status == "pending").Sum(withdrawal => withdrawal.Amount)
            },
            ["withdrawal_min_amount"] = WithdrawalMinimum,
            ["invited"] = me.ReferralFriends, ["paid"] = me.ReferralFriends,
            ["level"] = tier.Name, ["first_commission_percent"] = tier.First, ["repeat_commission_percent"] = tier.Repeat,
            ["tiers"] = new JsonArray(Tiers.Select(item => (JsonNode)new JsonObject
            {
                ["name"] = item.Name, ["threshold"] = item.Threshold, ["first_percent"] = item.First, ["repeat_percent"] = item.Repeat
            }).ToArray()),
            ["withdrawals"] = new JsonArray(reserved.Reverse().Select(withdrawal => (JsonNode)new JsonObject
            {
                ["amount"] = withdrawal.Amount, ["status"] = withdrawal.Status, ["created_at"] = withdrawal.CreatedAt,
                ["payout_method"] = withdrawal.Method, ["destination_masked"] = withdrawal.Destination, ["destination_bank"] = withdrawal.Bank
            }).ToArray()),
            ["leaderboard"] = new JsonArray(leaders.Select((account, index) => (JsonNode)new JsonObject
            {
                ["rank"] = index + 1, ["display_name"] = account.FirstName ?? account.Email?.Split('@')[0] ?? "Участник",
                ["invited"] = account.ReferralFriends, ["paid"] = account.ReferralFriends, ["is_current_user"] = account == me
            }).ToArray()),
            ["partner_programs"] = new JsonArray(programs.ToArray()),
            ["notification_preferences"] = Preferences(me.Notifications),
            ["welcome_discount_available"] = me.WelcomeAvailable,
            ["welcome_discount_percent"] = BillingRoutes.WelcomePercent
        };
    }

    static JsonObject Preferences(Dictionary<string, bool> preferences) =>
        new(preferences.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));
}
