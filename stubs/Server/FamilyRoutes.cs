// Part of the service stand-in: families. A paid family tariff makes its owner a family; members
// join by an invitation's token and share the owner's subscription.
using System.Text.Json.Nodes;
using static VeldeRia.Server.AccountRoutes;
using static VeldeRia.Server.StandIn;

namespace VeldeRia.Server;

public sealed class Family(Account owner)
{
    /// <summary>Places in a family tariff, the owner's included, before extra slots are bought.</summary>
    public const int Places = 4;
    public Account Owner { get; } = owner;
    public readonly List<Account> Members = [];
    public readonly List<Invitation> Invitations = [];
    public int TotalSlots => Places + Owner.ExtraFamilySlots;
    /// <summary>The owner, the members and the pending invitations, which reserve a place.</summary>
    public int UsedSlots => 1 + Members.Count + Invitations.Count(invitation => invitation.Status == "pending");
}

public sealed class Invitation(string? recipientName)
{
    public string Id { get; } = Store.NewKey();
    public string? RecipientName { get; } = recipientName;
    public string Token = Store.NewKey() + Store.NewKey();
    public DateTimeOffset ExpiresAt = DateTimeOffset.UtcNow + Store.InvitationLifetime;
    public string State = "pending";
    public string Status => State == "pending" && ExpiresAt <= DateTimeOffset.UtcNow ? "expired" : State;

    public JsonObject Json() => new() { ["id"] = Id, ["token"] = Token, ["status"] = Status, ["recipient_name"] = RecipientName };
}

public static class FamilyRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/me/family", (HttpContext http) => Locked(() => Of(Me(http)) is not { } family ? Json(null) : Json(new JsonObject
        {
            ["role"] = family.Owner == Me(http) ? "owner" : "member", ["used_slots"] = family.UsedSlots,
            ["total_slots"] = family.TotalSlots, ["available_invite_slots"] = family.TotalSlots - family.UsedSlots,
            ["members"] = new JsonArray(family.Members.Prepend(family.Owner).Select(member => (JsonNode)new JsonObject
            {
                ["id"] = member.Id, ["role"] = member == family.Owner ? "owner" : "member",
                ["username"] = member.Email ?? member.Username, ["first_name"] = member.FirstName
            }).ToArray()),
            ["invitations"] = new JsonArray(family.Owner == Me(http) ? family.Invitations.Select(invitation => (JsonNode)invitation.Json()).ToArray() : [])
        })));
        app.MapPost("/api/v1/me/family/invitations", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var family = Owned(Me(http));
            FreePlace(family);
            var invitation = new Invitation(body["recipient_name"]?.GetValue<string>());
            family.Invitations.Add(invitation);
            return Json(invitation.Json());
        }));
        app.MapPost("/api/v1/me/family/invitations/{id}/resend", (HttpContext http, string id) => Locked(() =>
        {
            var family = Owned(Me(http));
            var invitation = Find(family, id);
            if (invitation.Status == "expired")
            {
                FreePlace(family);
                invitation.Token = Store.NewKey() + Store.NewKey();
            }
            else if (invitation.Status != "pending") throw new Refusal(409, "Это приглашение нельзя отправить снова.");
            invitation.ExpiresAt = DateTimeOffset.UtcNow + Store.InvitationLifetime;
            return Json(invitation.Json());
        }));
        app.MapPost("/api/v1/me/family/invitations/accept", (HttpContext http, JsonObject body) => Locked(() =>
        {
            var me = Me(http);
            var family = Store.Families.Find(family => family.Invitations.Any(invitation => invitation.Token == Text(body, "token") && invitation.Status == "pending"))
                ?? throw new Refusal(404, "Приглашение не найдено или больше не действует.");
            if (Of(me) is not null) throw new Refusal(409, "Вы уже состоите в семье.");
            family.Invitations.First(invitation => invitation.Token == Text(body, "token")).State = "accepted";
            family.Members.Add(me);
            me.Plan = family.Owner.Plan;
            return Done();
        }));
        app.MapDelete("/api/v1/me/family/invitations/{id}", (HttpContext http, string id) => Locked(() =>
        {
            var invitation = Find(Owned(Me(http)), id);
            if (invitation.Status != "pending") throw new Refusal(409, "Отменить можно только ожидающее приглашение.");
            invitation.State = "canceled";
            return Done();
        }));
        app.MapDelete("/api/v1/me/family/invitations/{id}/record", (HttpContext http, string id) => Locked(() =>
        {
            var family = Owned(Me(http));
            var invitation = Find(family, id);
            if (invitation.Status is not ("expired" or "canceled")) throw new Refusal(409, "Удалить можно только истёкшее или отменённое приглашение.");
            family.Invitations.Remove(invitation);
            return Done();
        }));
        app.MapDelete("/api/v1/me/family/members/{id}", (HttpContext http, string id) => Locked(() =>
        {
            var family = Owned(Me(http));
            var member = family.Members.Find(member => member.Id == id) ?? throw new Refusal(404, "Участник не найден.");
            family.Members.Remove(member);
            member.Plan = null;
            return Done();
        }));
    }

    /// <summary>The family the account owns or belongs to; an owner's family starts with a paid family tariff.</summary>
    public static Family? Of(Account account)
    {
        var family = Store.Families.Find(family => family.Owner == account || family.Members.Contains(account));
        if (family is null && account.HasAccess && account.Plan!.Type == "family" && account.Plan.TariffId is not null)
            Store.Families.Add(family = new Family(account));
        return family;
    }

    static Family Owned(Account account) => Of(account) is { } family && family.Owner == account ? family
        : throw new Refusal(403, "Этим управляет владелец семьи.");

    static Invitation Find(Family family, string id) => family.Invitations.Find(invitation => invitation.Id == id)
        ?? throw new Refusal(404, "Приглашение не найдено.");

    static void FreePlace(Family family)
    {
        if (family.UsedSlots >= family.TotalSlots) throw new Refusal(409, "В семье нет свободных мест.");
    }
}
