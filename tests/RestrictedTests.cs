/*
 * Tests the restricted-network mode, which only the admin account can use. It depends on the
 * OpenFlux carrier program, which sits next to the test binaries and is found through the
 * VELDERIA_OPENFLUX variable. Connected() signs the admin in and connects on the restricted
 * screen. The tests then check that API traffic goes through the local SOCKS5 relay, that a later
 * start can connect using only the saved profile, what happens when the carrier process is killed,
 * and which profiles the worker refuses. One test calls OpenFluxWorker directly and needs no view.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using VeldeRia.Server;

namespace VeldeRia.Tests;

public class RestrictedTests
{
    const string Restricted = "Швеция · Обход белых списков";
    static readonly string Carrier = Path.Combine(AppContext.BaseDirectory, "OpenFlux");

    /// <summary>
    /// The static constructor runs before any test here, so every flow started in this class sees
    /// the carrier path.
    /// </summary>
    static RestrictedTests() => Environment.SetEnvironmentVariable("VELDERIA_OPENFLUX", Carrier);

    /// <summary>The admin, signed in, connected on the restricted-network screen.</summary>
    static RecordingView Connected()
    {
        var app = new RecordingView(Store.AdminEmail, Store.AdminPassword);
        app.Open("Обход белых списков");
        // At the start the separately tracked traffic is zero, which shows the screen loaded with
        // this mode's own counters.
        Assert.Contains("Трафик тестового режима: 0,00 МБ Отдельный учёт трафика OpenFlux.", app.Texts);
        app.Press("Подключить");
        Assert.Equal("VPN подключён", app.Subtitle);
        return app;
    }

    /// <summary>
    /// Reads the action labels from the last recovery screen that was rendered, not from the
    /// current screen.
    /// </summary>
    static string[] RestoreActions(RecordingView app) => app.Screens.Last(screen => screen.Title == "Восстановление входа")
        .Items.OfType<ActionItem>().Select(action => action.Text).ToArray();

    [Fact]
    public void ConnectsThroughTheCarrierAndTheApiGoesThroughTheApplicationProxy()
    {
        using var app = Connected();
        Assert.Equal(Restricted, app.Engine.ActiveName);
        int relayed = Xray.Socks5Relay.Relayed;
        app.Press("Обновить данные");
        Assert.Equal("Обход белых списков", app.Title);
        // The refresh made while connected increases the relay's count, so API calls went through
        // the proxy. After disconnecting, the engine no longer exposes one.
        Assert.True(Xray.Socks5Relay.Relayed > relayed);
        app.Press("Отключить VPN");
        Assert.Equal("VPN отключён", app.Subtitle);
        Assert.Null(app.Engine.ManagementProxy);
    }

    [Fact]
    public void TheNextStartConnectsOfflineFromTheSavedProfile()
    {
        using var app = Connected();
        app.Press("Отключить VPN");
        // Simulates the next start of the program on the same session and profile files. Its first
        // action is cancelled at once, and the restricted-network connect button is then offered.
        app.Start(cancel: true);
        Assert.Equal(("Действие отменено.", false), app.Statuses[^1]);
        app.Press("Подключиться в ограниченной сети");
        Assert.Equal(Restricted, app.Engine.ActiveName);
        Assert.Equal("VPN подключён · " + Restricted, app.Subtitle);
    }

    [Fact]
    public void ACarrierThatDiesShowsTheConnectionLoss()
    {
        using var app = Connected();
        // Killing every OpenFlux process stops the carrier from outside the flow.
        foreach (var carrier in Process.GetProcessesByName("OpenFlux")) carrier.Kill();
        // Error is read on the UI loop thread because the flow reports the loss asynchronously.
        // The wait gives up after ten seconds.
        Assert.True(SpinWait.SpinUntil(() => app.On(() => app.Error) is not null, 10000));
        Assert.Equal("Соединение в ограниченной сети прервано: транспорт OpenFlux остановился.", app.Error);
        Assert.Equal("VPN отключён", app.Subtitle);
        Assert.Null(app.Engine.ActiveName);
    }

    [Fact]
    public async Task TheWorkerRefusesAnExpiredProfileAndAMissingCarrier()
    {
        // Builds a minimal profile whose only variable part is the expiry time, measured from now.
        static OpenFluxProfile Profile(TimeSpan left) => new(new JsonObject
        {
            ["expires_at"] = (DateTimeOffset.UtcNow + left).ToString("O"), ["secret"] = "secret", ["specs"] = new JsonObject()
        });
        // A profile with thirty seconds left is already refused as stale.
        var expired = await Assert.ThrowsAsync<VeldeRiaException>(() => OpenFluxWorker.StartAsync(Carrier, Profile(TimeSpan.FromSeconds(30)), default));
        Assert.Equal("Профиль ограниченной сети устарел. Обновите его при доступном интернете.", expired.Message);
        // With an hour left the profile passes the expiry check, so the missing carrier file is
        // what causes the refusal.
        var missing = await Assert.ThrowsAsync<VeldeRiaException>(() => OpenFluxWorker.StartAsync(Carrier + ".missing", Profile(TimeSpan.FromHours(1)), default));
        Assert.Equal("В этой сборке отсутствует компонент ограниченных сетей.", missing.Message);
    }

    [Fact]
    public void ANonAdminIsNotOfferedTheRestrictedServer()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        Assert.DoesNotContain(app.Get<ServerList>().Rows, row => row.Name == Restricted);
        Assert.DoesNotContain(app.Navigation, entry => entry.Text == "Обход белых списков");
    }

    [Fact]
    public async Task TheSavedProfileIsRefusedForAnotherSession()
    {
        using var app = Connected();
        app.Press("Отключить VPN");
        using var other = new VeldeRiaApi();
        await other.SignInAsync(Store.AdminEmail, Store.AdminPassword, CancellationToken.None);
        // Swaps the saved token for that of a separate sign-in, so the saved restricted profile no
        // longer matches the session. The recovery screen then offers only a retry and signing in
        // to another account.
        app.Session.Write(other.SessionToken);
        app.Start();
        Assert.Equal(["Повторить", "Войти в другой аккаунт"], RestoreActions(app));
    }
}
