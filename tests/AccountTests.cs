using VeldeRia.Server;

namespace VeldeRia.Tests;

public class AccountTests
{
    [Fact]
    public void SignInRestoresOnTheNextStartAndARejectedSessionSignsOut()
    {
        string email = Service.NewAccount();
        using var app = new RecordingView();
        Assert.Equal("Вход в аккаунт", app.Title);
        app.Fill("email", email);
        app.Fill("password", "wrong-password");
        app.Press("Войти по email");
        Assert.Equal("Неверная почта или пароль.", app.Error);

        app.Fill("email", email);
        app.Fill("password", Service.Password);
        app.Press("Войти по email");
        Assert.Equal("VPN и серверы", app.Title);

        app.Start();
        Assert.Equal(["Восстановление входа", "VPN и серверы"], app.Titles[^3..^1]);
        app.Session.Write("unknown-session");
        app.Start();
        Assert.Equal("Вход в аккаунт", app.Title);
        Assert.Equal("Сессия завершена. Войдите заново.", app.Statuses[^1].Text);
        Assert.Null(app.Session.Read());
    }

    [Fact]
    public void RegistrationChecksTheDocumentVersionFirst()
    {
        using var app = new RecordingView();
        app.Press("Создать аккаунт");
        app.Fill("email", Service.NewEmail());
        app.Fill("password", Service.Password);
        Store.LegalVersion = "2026-01-01";
        try { app.Press("Принять условия и создать аккаунт"); }
        finally { Store.LegalVersion = "2026-06-12"; }
        Assert.Equal("Документы сервиса обновились. Установите свежую версию приложения.", app.Error);
        Assert.Null(app.Session.Read());

        app.Press("Принять условия и создать аккаунт");
        Assert.Equal("VPN и серверы", app.Title);
        Assert.Contains("Попробовать бесплатно", app.Texts);
        Assert.NotNull(app.Session.Read());
    }

    [Fact]
    public void TelegramSignInOpensTheBotAndEndsInTheCabinet()
    {
        using var app = new RecordingView();
        app.Press("Войти через Telegram");
        Assert.Equal("t.me", app.Opened.Single().Host);
        Assert.Equal("VPN и серверы", app.Title);
        app.Open("Личный кабинет");
        Assert.Equal("Telegram", app.Subtitle);
    }

    [Fact]
    public void SignOutDisconnectsAndClearsTheStores()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        app.Press("Подключить VPN");
        app.Restricted.Write("{}");

        app.Open("Выйти из аккаунта");
        Assert.Equal("Вход в аккаунт", app.Title);
        Assert.Null(app.Engine.ActiveName);
        Assert.Null(app.Session.Read());
        Assert.Null(app.Restricted.Read());
    }

    [Fact]
    public async Task MailAndPasswordChangeTogetherOrThePasswordAlone()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Почта и пароль");
        app.Press("Изменить почту и пароль");
        string email = Service.NewEmail();
        app.Fill("email", email);
        app.Fill("password", "new-password-1");
        app.Press("Сохранить");
        Assert.Equal(("Данные обновлены.", false), app.Statuses[^1]);
        Assert.Equal(email, app.Subtitle);

        app.Press("Изменить пароль");
        app.Fill("password", "short");
        app.Press("Сохранить");
        Assert.Equal("Пароль должен содержать не менее 8 символов.", app.Error);
        app.Fill("password", "new-password-2");
        app.Press("Сохранить");
        using var api = new VeldeRiaApi();
        Assert.Equal(email, (await api.SignInAsync(email, "new-password-2", CancellationToken.None)).User.Email);
    }

    [Fact]
    public void TelegramLinkIsApprovedInTheBot()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Привязка Telegram");
        app.Press("Продолжить в Telegram");
        Assert.Equal("t.me", app.Opened.Single().Host);
        Assert.Equal("Telegram уже привязан.", app.Subtitle);
        Assert.Empty(app.Items);
    }

    [Fact]
    public void CabinetShowsTheSubscription()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Личный кабинет");
        Assert.Contains("Нет действующей подписки: VeldeRia ", app.Texts);
        Assert.Contains("Купить подписку", app.Texts);
        app.Open("VPN и серверы");
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        app.Open("Личный кабинет");
        Assert.Contains("Подписка активна: Пробный доступ ", app.Texts);
        Assert.Contains("Устройства: 1 из 2 Можно подключить ещё: 1", app.Texts);
        Assert.Contains("Ключ и QR-код", app.Texts);
    }

    [Fact]
    public void AnUnauthorizedAnswerWhileSignedInSignsOut()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Api.RestoreSession("revoked-session");
        app.Open("Личный кабинет");
        Assert.Equal("Вход в аккаунт", app.Title);
        Assert.Equal("Войдите в аккаунт VeldeRia.", app.Error);
        Assert.Null(app.Session.Read());
    }
}
