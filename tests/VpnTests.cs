/*
 * Exercises the VPN screens and the account API through RecordingView. Each test starts from
 * Trial, which creates an account, checks the no-subscription prompt and activates the free trial.
 * The tests then assert on the server list built from the subscription and the connection state in
 * app.Engine and Xray.XrayCore.Tun. They also cover the key and QR screen, the device list and the
 * device limit.
 */
namespace VeldeRia.Tests;

public class VpnTests
{
    /// <summary>A new account with the trial activated from the VPN screen, its servers listed.</summary>
    static RecordingView Trial()
    {
        var app = new RecordingView(Service.NewAccount());
        Assert.Equal(["Для выбора сервера нужна активная подписка.", "Купить подписку", "Попробовать бесплатно", "Мои бонусы", "Обновить доступ"], app.Texts);
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        return app;
    }

    [Fact]
    public void ServersComeFromTheSubscriptionWithItsRoutingFiles()
    {
        using var app = Trial();
        Assert.Equal("Подключение", app.Title);
        // Latency labels stay empty until measured, which leaves the trailing space in each
        // expected row.
        Assert.Equal(
        [
            "🇵🇱 Польша [PL] VLESS / WS ", "🇸🇪 Швеция [SE] VMESS / GRPC ", "🇳🇱 Нидерланды [NL] TROJAN / TCP ",
            "🇩🇪 Германия [DE] SHADOWSOCKS ", "🇫🇮 Финляндия [FI] HYSTERIA "
        ], app.Get<ServerList>().Rows.Select(row => $"{row.Name} [{row.CountryCode}] {row.Detail} {row.LatencyLabel}"));
        string routing = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldeRia", "routing");
        Assert.NotEmpty(Directory.GetFiles(routing, "geosite.dat", SearchOption.AllDirectories));
    }

    [Fact]
    public void LatencyShowsNoReplyForTheClosedNode()
    {
        using var app = Trial();
        app.Press("Измерить задержку");
        var labels = app.Get<ServerList>().Rows.Select(row => row.LatencyLabel).ToArray();
        // The first four nodes answer with a millisecond figure, while the fifth, the Hysteria
        // node, gives no reply.
        Assert.All(labels[..4], label => Assert.EndsWith(" мс", label));
        Assert.Equal("Нет ответа", labels[4]);
    }

    [Fact]
    public void ConnectSwitchAndDisconnect()
    {
        using var app = Trial();
        // Pick indexes the list in order, so 1 is Sweden and 3 is Germany. Tun is set while
        // connected and cleared on disconnect.
        app.Pick("server", 1);
        app.Press("Подключить VPN");
        Assert.Equal("VPN подключён · 🇸🇪 Швеция", app.Subtitle);
        Assert.NotNull(Xray.XrayCore.Tun);

        app.Pick("server", 3);
        app.Press("Сменить сервер");
        Assert.Equal("🇩🇪 Германия", app.Engine.ActiveName);
        Assert.True(app.Get<ServerList>().Rows[3].Connected);

        app.Press("Отключить VPN");
        Assert.Equal("VPN отключён", app.Subtitle);
        Assert.Null(app.Engine.ActiveName);
        Assert.Null(Xray.XrayCore.Tun);
    }

    [Fact]
    public void KeyAndQrCodeThenTheKeyIsReplaced()
    {
        using var app = Trial();
        app.Open("Личный кабинет");
        app.Press("Ключ и QR-код");
        // The QR image is recognised by the PNG signature bytes.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], app.Get<QrImage>().Png[..4]);
        app.Press("Скопировать ключ");
        string key = app.Copied.Single();
        Assert.StartsWith("https://sub.vpn-service.example/sub/", key);

        app.Press("Заменить ключ");
        app.Press("Заменить");
        Assert.Equal(("Ключ заменён.", false), app.Statuses[^1]);
        app.Press("Ключ и QR-код");
        app.Press("Скопировать ключ");
        // After replacement, the copied key differs from the one copied before.
        Assert.NotEqual(key, app.Copied[^1]);
    }

    [Fact]
    public void DevicesAreListedAndOneIsRemoved()
    {
        using var app = Trial();
        app.Open("Устройства");
        // The trial account's own device is the only one listed, and removing it leaves zero.
        Assert.Equal("Подключено: 1", app.Subtitle);
        Assert.Contains("linux", app.Texts.First(text => text.StartsWith("linux")));
        app.Press("Убрать устройство");
        app.Press("Подтвердить");
        Assert.Equal("Доступ удалён", app.Title);
        app.Open("Устройства");
        Assert.Equal("Подключено: 0", app.Subtitle);
    }

    [Fact]
    public async Task TheDeviceLimitHeaderShowsItsMessage()
    {
        using var app = Trial();
        var subscription = (await app.Api.GetProfileAsync(CancellationToken.None)).Subscription!;
        // With the first device plus second-device connected, the third download is refused with
        // the device-limit message as a VeldeRiaException.
        await app.Api.DownloadSubscriptionAsync(subscription, "second-device", "linux", CancellationToken.None);
        var error = await Assert.ThrowsAsync<VeldeRiaException>(() =>
            app.Api.DownloadSubscriptionAsync(subscription, "third-device", "linux", CancellationToken.None));
        Assert.Equal("Достигнут лимит устройств. Проверьте список устройств в личном кабинете.", error.Message);
    }
}
