/*
 * Drives the settings, help, documents and admin screens through a RecordingView. Each test
 * presses labelled controls and asserts on the recorded texts, titles, statuses, opened links and
 * copied strings. Most tests start from Service.NewAccount. The documents test starts signed out,
 * and the admin test signs in with the store's admin credentials.
 */
using VeldeRia.Server;

namespace VeldeRia.Tests;

public class SettingsTests
{
    [Fact]
    public void NotificationPreferenceToggles()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Уведомления");
        // The list opens with the subscription-term toggle on and news off. Pressing the first
        // toggle flips its own label, and it stays at the top.
        Assert.Equal("Новости · выкл.", app.Texts.Last());
        app.Press("Срок подписки · вкл.");
        Assert.Equal("Срок подписки · выкл.", app.Texts.First());
    }

    [Fact]
    public void SupportChecksTheRequestAndARetryKeepsItsId()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Помощь");
        // The subject is trimmed before the length check: " ab " becomes "ab", two characters
        // against a minimum of three, so the length error shows even though the message is valid.
        app.Fill("subject", " ab ");
        app.Fill("message", "VPN не подключается");
        app.Press("Отправить обращение");
        Assert.Equal("Тема обращения должна содержать не менее 3 символов.", app.Error);
        app.Fill("subject", "Не работает VPN");
        // A whitespace-only message counts as empty, which gives the missing-field error instead
        // of the length one.
        app.Fill("message", " ");
        app.Press("Отправить обращение");
        Assert.Equal("Укажите тему и опишите проблему.", app.Error);

        app.Fill("message", "VPN не подключается");
        int before;
        // The count is read, and the submit is started and then cancelled 500 ms later, all while
        // Store.Gate is held. WaitIdle runs only after the lock is released.
        lock (Store.Gate)
        {
            before = Store.SupportRequests.Count;
            app.Begin("Отправить обращение");
            Thread.Sleep(500);
            app.On(app.Flow.Cancel);
        }
        app.WaitIdle();
        Assert.Equal("Действие отменено.", app.Statuses[^1].Text);
        app.Press("Отправить обращение");
        Assert.Equal("Обращение зарегистрировано", app.Title);
        // Across the cancelled attempt and the retry, the count rises by exactly one, so the retry
        // did not register a second request. The subtitle shows the id stored for it.
        lock (Store.Gate) Assert.Equal(before + 1, Store.SupportRequests.Count);
        Assert.Equal("Номер: " + Store.SupportRequests.Values.Last(), app.Subtitle);
    }

    [Fact]
    public void TelegramLinksOpen()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Помощь");
        app.Press("Поддержка в Telegram");
        app.Open("Открыть бота в Telegram");
        app.Open("Новости в Telegram");
        Assert.Equal(["https://t.me/velderia_support", "https://t.me/velderia_stand_in_bot", "https://t.me/example_vpn_news"],
            app.Opened.Select(url => url.AbsoluteUri));
    }

    [Fact]
    public void TheThreeBundledDocumentsRender()
    {
        using var app = new RecordingView();
        app.Press("Создать аккаунт");
        app.Press("Документы сервиса");
        foreach (var title in new[] { "Политика конфиденциальности", "Пользовательское соглашение", "Правила пользования" })
        {
            app.Press(title);
            Assert.Equal(title, app.Title);
            // Each document's first paragraph is its edition line. Pressing К документам returns
            // to the list so the next title can be pressed.
            Assert.Equal("Редакция от 2026-06-12.", app.Items.OfType<Paragraph>().First().Text);
            app.Press("К документам");
        }
    }

    [Fact]
    public void AdminSwitchesAPromoAndSeesProgrammesAndWithdrawals()
    {
        using var app = new RecordingView(Store.AdminEmail, Store.AdminPassword);
        app.Open("Управление сервисом");
        app.Press("Промокоды");
        Assert.Equal(["Назад", "Выключить", "Включить"], app.Items.OfType<ActionItem>().Select(action => action.Text));
        // Switching a promo takes two presses of the same label, then К промокодам returns to the
        // list. Index 0 is Назад, so ElementAt(1) is the first promo.
        app.Press("Выключить");
        app.Press("Выключить");
        app.Press("К промокодам");
        Assert.Equal(["Назад", "Включить", "Включить"], app.Items.OfType<ActionItem>().Select(action => action.Text));
        app.Press("Включить");
        app.Press("Включить");
        app.Press("К промокодам");
        Assert.Equal("Выключить", app.Items.OfType<ActionItem>().ElementAt(1).Text);
        app.Press("Назад");
        app.Press("Реферальные программы");
        Assert.StartsWith("Блогеры VeldeRia · Активен · ", app.Items.OfType<Paragraph>().Single().Text);
        app.Press("Назад");
        app.Press("Заявки на выплаты");
        Assert.Equal("Заявки на выплаты", app.Title);

        app.Open("Реферальная программа");
        app.Press("Мои партнёрские программы");
        Assert.Contains("Блогеры VeldeRia: 25% Программа активна", app.Texts);
        app.Press("Скопировать · Ссылка программы на сайт");
        Assert.Equal("https://vpn-service.example/?partner=BLOG", app.Copied.Single());
    }
}
