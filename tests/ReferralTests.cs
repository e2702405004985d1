/*
 * Tests the referral area with the referral balance filled directly by Service.Credit. One test
 * checks the tier, progress, invitation links, rules, leaderboard and notification toggles. The
 * other sends a withdrawal request that fails and then one that is accepted.
 */
namespace VeldeRia.Tests;

public class ReferralTests
{
    [Fact]
    public void OverviewShowsTierProgressLinksRulesLeaderboardAndToggles()
    {
        string email = Service.NewAccount();
        using var app = new RecordingView(email);
        // Seven credits of 10 ₽. The overview treats each one as a paying friend and shows a 70 ₽
        // balance.
        for (int friend = 0; friend < 7; friend++) Service.Credit(email, 10);
        app.Open("Реферальная программа");
        Assert.Contains("Ваш уровень: Партнёр 25% с первой оплаты · 12% с последующих", app.Texts);
        // Seven friends against the Партнёр threshold of 5. "Ещё 8" puts Амбассадор at 15, and (7
        // − 5) / (15 − 5) = 20%.
        Assert.Contains("Следующий уровень · Амбассадор: Ещё 8 оплативших друзей Прогресс уровня: 20%", app.Texts);
        // 70 ₽ on the balance and 430 ₽ missing means the withdrawal minimum is 500 ₽.
        Assert.Contains("До вывода не хватает 430 ₽.", app.Texts);

        app.Press("Пригласить друзей");
        app.Press("Скопировать ссылку");
        app.Pick("referral-channel", 1);
        app.Press("Скопировать ссылку");
        // The first copy uses the default channel and gives the site link with the ref code. After
        // index 1 is picked in "referral-channel", the second copy gives the Telegram bot link
        // carrying the same code format.
        Assert.Matches("^https://vpn-service.example/\\?ref=VR[0-9A-F]{8}$", app.Copied[0]);
        Assert.Matches("^https://t.me/velderia_stand_in_bot\\?start=ref_VR[0-9A-F]{8}$", app.Copied[1]);
        app.Press("К реферальному кабинету");
        app.Press("Условия и уровни программы");
        // The third text on the rules screen is the card for the user's current tier.
        Assert.StartsWith("Партнёр · Ваш уровень: 25% / 12% От 5 оплативших друзей", app.Texts.ElementAt(2));
        app.Press("К реферальному кабинету");
        app.Press("Рейтинг участников");
        Assert.Contains(app.Items.OfType<InfoCard>(), card => card.Title.EndsWith(" · Вы") && card.Highlighted);
        app.Press("К реферальному кабинету");
        app.Press("Уведомления о начислениях и выплатах");
        app.Press("Начисления за приглашённых · Включены");
        // The toggle label switches right away, without the screen being reloaded.
        Assert.Equal("Начисления за приглашённых · Выключены", app.Items.OfType<ActionItem>().First().Text);
    }

    [Fact]
    public void WithdrawalChecksTheAmountThenReservesIt()
    {
        string email = Service.NewAccount();
        using var app = new RecordingView(email);
        Service.Credit(email, 600);
        app.Open("Реферальная программа");
        app.Press("Вывести средства");
        app.Press("На карту");
        app.Fill("amount", "700");
        app.Fill("number", "2200 0000 0000 0001");
        app.Press("Проверить заявку");
        // 700 ₽ is more than the 600 ₽ balance, so the check fails before anything is reserved.
        Assert.Equal("Проверьте сумму вывода.", app.Error);
        app.Press("Назад");
        app.Press("По номеру телефона");
        app.Fill("amount", "550");
        app.Fill("number", "+7 900 123-45-67");
        app.Fill("bank", "Т-Банк");
        app.Press("Проверить заявку");
        app.Press("Отправить");
        Assert.Equal("Заявка отправлена", app.Title);
        app.Press("К реферальной программе");
        app.Press("Движение баланса и выплаты");
        // The accepted 550 ₽ request is reserved as awaiting payout.
        Assert.Contains("Ожидает выплаты: 550 ₽ ", app.Texts);
        Assert.StartsWith("550 ₽: На рассмотрении ", app.Texts.Single(text => text.StartsWith("550")));
        // Only the last four digits of the phone number are shown, together with the chosen bank.
        Assert.Contains("По номеру телефона · •••• 4567 · Т-Банк", app.Texts.Single(text => text.StartsWith("550")));
    }
}
