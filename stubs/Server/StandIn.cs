// Stand-in for the VeldeRia service's three HTTPS hosts (vpn-service.example, the subscription host
// sub.vpn-service.example and updates.example), which can't be had on this machine. One in-memory
// server on 127.0.0.1:443 answers them all by the Host header, with a certificate from the test CA
// beside this file. It keeps only the routes that the client calls and the fields that it reads.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace VeldeRia.Server;

public static class StandIn
{
    public const string SessionCookie = "velderia_session";

    public static WebApplication Create()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "server.crt"), Path.Combine(AppContext.BaseDirectory, "server.key"));
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        // Account routes need the session cookie; a missing or unknown one is refused with 401.
        app.Use(async (http, next) =>
        {
            if (http.Request.Path.StartsWithSegments("/api/v1/me") || http.Request.Path.StartsWithSegments("/api/v1/admin"))
            {
                Account? account;
                lock (Store.Gate) account = Store.Sessions.GetValueOrDefault(http.Request.Cookies[SessionCookie] ?? "");
                if (account is null)
                {
                    await Fail(401, "Войдите в аккаунт VeldeRia.").ExecuteAsync(http);
                    return;
                }
                http.Items[typeof(Account)] = account;
            }
            await next(http);
        });
        AccountRoutes.Map(app);
        SubscriptionRoutes.Map(app);
        BillingRoutes.Map(app);
        ReferralRoutes.Map(app);
        FamilyRoutes.Map(app);
        AdminRoutes.Map(app);
        UpdateRoutes.Map(app);
        return app;
    }

    /// <summary>Starts the server in this process, as the tests do.</summary>
    public static async Task<WebApplication> StartAsync()
    {
        var app = Create();
        await app.StartAsync();
        return app;
    }

    public static Account Me(HttpContext http) => (Account)http.Items[typeof(Account)]!;

    public static IResult Json(JsonNode? node, int status = 200) =>
        Results.Content(node?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);

    public static IResult Fail(int status, string detail) => Json(new JsonObject { ["detail"] = detail }, status);

    public static IResult Done() => Json(new JsonObject { ["status"] = "ok" });

    /// <summary>Runs the handler under the store's lock, so that requests change state one at a time.</summary>
    public static IResult Locked(Func<IResult> handler)
    {
        lock (Store.Gate)
        {
            try { return handler(); }
            catch (Refusal refusal) { return Fail(refusal.Status, refusal.Message); }
        }
    }
}

/// <summary>Thrown inside a handler to answer with a 4xx and a detail.</summary>
public sealed class Refusal(int status, string detail) : Exception(detail)
{
    public int Status { get; } = status;
}
