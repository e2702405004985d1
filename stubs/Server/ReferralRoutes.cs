// Part of the service stand-in: the referral programme.
using System.Text.Json.Nodes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class ReferralRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/me/referrals", (HttpContext http) => Locked(() => Json(Overview(Me(http)))));
    }

    static JsonObject Overview(Account me) => new()
    {
        ["code"] = me.ReferralCode,
        ["balance"] = new JsonObject
        {
            ["available"] = me.ReferralBalance, ["earned"] = me.ReferralEarned, ["spent"] = me.ReferralSpent,
            ["withdrawn"] = 0, ["pending_withdrawal"] = 0
        },
        ["welcome_discount_available"] = me.WelcomeAvailable,
        ["welcome_discount_percent"] = BillingRoutes.WelcomePercent
    };
}
