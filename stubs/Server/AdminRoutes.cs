// Part of the service stand-in: service management, for the seeded admin account only.
using System.Text.Json.Nodes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public static class AdminRoutes
{
    public static void Map(WebApplication app)
    {
        var admin = app.MapGroup("/api/v1/admin").AddEndpointFilter(async (context, next) =>
            Me(context.HttpContext).Role == "admin" ? await next(context) : Fail(403, "Раздел доступен только администратору."));
        admin.MapGet("/promos", () => Locked(() => Json(new JsonArray(Store.Promos.Select(promo => (JsonNode)new JsonObject
        {
            ["id"] = promo.Id, ["code"] = promo.Code, ["percent"] = promo.Percent, ["is_active"] = promo.IsActive, ["created_at"] = promo.CreatedAt
        }).ToArray()))));
        admin.MapPatch("/promos/{id}", (string id, JsonObject body) => Locked(() =>
        {
            var promo = Store.Promos.Find(promo => promo.Id == id) ?? throw new Refusal(404, "Промокод не найден.");
            promo.IsActive = body["is_active"]?.GetValue<bool>() == true;
            return Json(new JsonObject { ["id"] = promo.Id, ["is_active"] = promo.IsActive });
        }));
        admin.MapGet("/referral-programs", () => Locked(() => Json(new JsonArray(Store.Programs.Select(program => (JsonNode)new JsonObject
        {
            ["name"] = program.Name, ["code"] = program.Code, ["status"] = "active", ["created_at"] = program.CreatedAt
        }).ToArray()))));
        admin.MapGet("/referral-withdrawals", () => Locked(() => Json(new JsonArray(Store.Withdrawals.Select(withdrawal => (JsonNode)new JsonObject
        {
            ["id"] = withdrawal.Id, ["amount"] = withdrawal.Amount, ["status"] = withdrawal.Status, ["created_at"] = withdrawal.CreatedAt
        }).ToArray()))));
    }
}
