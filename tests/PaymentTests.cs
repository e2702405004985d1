/*
 * Covers checkout and balances end to end: tariffs and promo codes, paying from the wallet or the
 * referral balance, wallet top-ups and auto-renewal, payment history, gifts, bonuses, extra device
 * slots, router plans and the terms screen. Each test registers its own account. External payments
 * are settled by Service.Pay, which marks the payment whose page the view opened last as paid, and
 * the test then presses "Обновить" so the flow reloads. The expected totals come from the prices
 * shown in the button labels. With a new account's 15% welcome discount, the 299 ₽ personal tariff
 * comes to 254,15 ₽, and the wallet and referral tests subtract exactly that amount.
 */
namespace VeldeRia.Tests;

public class PaymentTests
{
    /// <summary>
    /// Section headings on the current screen, in the order they appear. The tests use them to
    /// check how a screen is grouped.
    /// </summary>
    static string[] Headings(RecordingView app) => app.Items.OfType<Heading>().Select(heading => heading.Text).ToArray();

    /// <summary>
    /// Tops up the wallet through the real flow: the amount is typed in the ruble format with a
    /// decimal comma, paid through the payment route, and the balance screen is then refreshed.
    /// </summary>
    static void TopUp(RecordingView app, string amount)
    {
        app.Open("Баланс и автопродление");
        app.Press("Пополнить баланс");
        app.Fill("amount", amount);
        app.Press("Перейти к оплате");
        Service.Pay(app);
        app.Press("Обновить");
    }

    /// <summary>
    /// Stops on the quote screen for the personal 30-day tariff, where the payment options are
    /// offered. No promo is given, so the welcome price applies.
    /// </summary>
    static void Checkout(RecordingView app)
    {
        app.Open("Тарифы и промокоды");
        app.Press("Личный · 30 дней · 299 ₽");
        app.Press("Проверить сумму");
    }

    [Fact]
    public void TariffWithAPromoIsPaidAndTheRenewalKeepsItsType()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Тарифы и промокоды");
        Assert.Equal(["Личная подписка", "Семейная подписка", "По объёму трафика"], Headings(app));
        app.Press("Личный · 30 дней · 299 ₽");
        app.Press("Проверить сумму");
        // 299 × 0.85 = 254,15: the welcome discount is applied before any promo code is entered.
        Assert.Equal("Личный · 30 дней · 254,15 ₽", app.Subtitle);
        app.Press("Назад");
        app.Fill("promo", "SPRING25");
        app.Press("Проверить сумму");
        // An unknown promo code produces an error and leaves the checkout screen in place, so the
        // next code can be entered on it.
        Assert.Equal("Промокод не найден или больше не действует.", app.Error);
        app.Fill("promo", "WELCOME10");
        app.Press("Проверить сумму");
        // 299 × 0.9 = 269,1. WELCOME10 takes the place of the 15% welcome discount rather than
        // adding to it, so the price goes up compared with the previous quote.
        Assert.Equal("Личный · 30 дней · 269,1 ₽", app.Subtitle);
        app.Press("Перейти к оплате");
        // Paying by card opens exactly one external page, on the service host. Pay then uses the
        // last segment of that page's URL as the payment id.
        Assert.Equal("vpn-service.example", app.Opened.Single().Host);
        Service.Pay(app);
        app.Press("Обновить");
        Assert.Contains("Подписка активна: Личный · 30 дней ", app.Texts);

        app.Press("Продлить подписку");
        Assert.Equal("Продление подписки", app.Title);
        // Renewal offers only the personal group, the same type as the active subscription.
        Assert.Equal(["Личная подписка"], Headings(app));
    }

    [Fact]
    public void WalletPaysTheWelcomePrice()
    {
        using var app = new RecordingView(Service.NewAccount());
        TopUp(app, "500");
        Checkout(app);
        app.Press("Оплатить с баланса");
        app.Press("Оплатить");
        Assert.Equal(("Подписка оплачена.", false), app.Statuses[^1]);
        Assert.Equal("Подключение", app.Title);
        app.Open("Баланс и автопродление");
        // 500 − 254,15 = 245,85 left in the wallet.
        Assert.Contains("Доступно: 245,85 ₽", app.Texts);
    }

    [Fact]
    public void ReferralBalancePaysOnlyWhenItCoversTheSum()
    {
        string email = Service.NewAccount();
        using var app = new RecordingView(email);
        Service.Credit(email, 250);
        Checkout(app);
        // 250 ₽ is less than the 254,15 ₽ total, so paying from the referral balance is not
        // offered at all.
        Assert.DoesNotContain("Оплатить реферальным балансом", app.Texts);
        Service.Credit(email, 50);
        app.Press("Назад");
        // Back and a new quote make the flow reread the balance, which is now 300 ₽ and enough to
        // cover the sum.
        app.Press("Проверить сумму");
        app.Press("Оплатить реферальным балансом");
        app.Press("Оплатить");
        Assert.Equal(("Подписка оплачена.", false), app.Statuses[^1]);
        app.Open("Бонусы");
        // 300 − 254,15 = 45,85 left on the referral balance.
        Assert.Contains("Доступно на реферальном балансе: 45,85 ₽", app.Texts);
    }

    [Fact]
    public void WalletTopUpRefusesBadAmountsAndAutoRenewalSwitches()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("Баланс и автопродление");
        app.Press("Пополнить баланс");
        // Each bad amount keeps the view on the top-up screen, so the loop can retype the amount
        // and press again. A negative amount gets the precision message, not the range message.
        foreach (var (amount, error) in new[]
                 {
                     ("99", "Введите сумму от 100 до 10 000 ₽."), ("12,345", "Введите сумму с точностью до копеек."),
                     ("-5", "Введите сумму с точностью до копеек.")
                 })
        {
            app.Fill("amount", amount);
            app.Press("Перейти к оплате");
            Assert.Equal(error, app.Error);
        }
        // 1000,5 has one decimal place and falls inside the 100–10 000 ₽ range, so it is accepted.
        TopUp(app, "1000,5");
        Assert.Contains("Доступно: 1000,5 ₽", app.Texts);
        app.Press("Включить автопродление");
        // Auto-renewal is refused while the account has no active personal or family tariff.
        Assert.Equal("Автопродление доступно для действующего личного или семейного тарифа.", app.Error);

        Checkout(app);
        app.Press("Оплатить с баланса");
        app.Press("Оплатить");
        app.Open("Баланс и автопродление");
        app.Press("Включить автопродление");
        // The renewal charge is the full 299 ₽ price, not the 254,15 ₽ welcome price that was just
        // paid.
        Assert.Equal("При продлении с баланса будет списано 299 ₽.", app.Subtitle);
        app.Press("Включить");
        app.Press("К балансу");
        Assert.Contains("Автопродление включено", app.Texts);
        app.Press("Отключить автопродление");
        app.Press("Отключить");
        app.Press("К балансу");
        Assert.Contains("Автопродление выключено", app.Texts);
    }

    [Fact]
    public void PaymentHistoryShowsPaidAndPendingPayments()
    {
        using var app = new RecordingView(Service.NewAccount());
        TopUp(app, "300");
        Checkout(app);
        app.Press("Перейти к оплате");
        app.Open("История оплат");
        // The unpaid subscription checkout started here is listed above the earlier paid top-up,
        // so the list is newest first.
        Assert.Equal(["Подписка · 254,15 ₽", "Пополнение баланса · 300 ₽"], Headings(app));
        Assert.EndsWith("Ожидает подтверждения", app.Items.OfType<Paragraph>().First().Text);
        Assert.EndsWith("Оплачено", app.Items.OfType<Paragraph>().Last().Text);
    }

    [Fact]
    public void GiftIsBoughtThenRedeemedByAnotherAccount()
    {
        using var buyer = new RecordingView(Service.NewAccount());
        buyer.Open("Подарки");
        buyer.Press("Купить подарок");
        buyer.Press("Личный · 90 дней · 799 ₽");
        buyer.Press("Перейти к оплате");
        Service.Pay(buyer);
        buyer.Press("Обновить");
        Assert.Contains("Личный · 90 дней", buyer.Texts);
        // Puts the gift code into Copied, and the friend below types it in.
        buyer.Press("Скопировать код");

        using var friend = new RecordingView(Service.NewAccount());
        friend.Open("Подарки");
        friend.Press("Активировать подарочный код");
        friend.Fill("code", "GIFT-UNKNOWN");
        friend.Press("Активировать");
        Assert.Equal("Подарочный код не найден или уже активирован.", friend.Error);
        // The code is entered exactly as the buyer copied it. Activating it opens the connection
        // screen, and the buyer's gift list then shows it as activated.
        friend.Fill("code", buyer.Copied.Single());
        friend.Press("Активировать");
        Assert.Equal("Подключение", friend.Title);
        buyer.Open("Подарки");
        Assert.StartsWith("Активирован · ", buyer.Items.OfType<Paragraph>().Single().Text);
    }

    [Fact]
    public void BonusesOfferTheTrialWelcomeDiscountAndReferralBalance()
    {
        string email = Service.NewAccount();
        using var app = new RecordingView(email);
        Service.Credit(email, 50);
        app.Open("Бонусы");
        // A new account is offered the trial, the 15% welcome discount and the referral program,
        // in that order.
        Assert.Equal(["Пробный доступ", "Приветственная скидка 15%", "Приглашайте друзей"], Headings(app));
        Assert.Contains("Доступно на реферальном балансе: 50 ₽", app.Texts);
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        Assert.Equal("Подключение", app.Title);
    }

    [Fact]
    public void ExtraDeviceSlotsAreQuotedWithAPromoAndBought()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        app.Open("Устройства");
        app.Press("Добавить место");
        // Index 1 in the slots picker gives a quantity of 2, as the quote below shows.
        app.Pick("slots", 1);
        app.Fill("promo", "WELCOME10");
        app.Press("Рассчитать стоимость");
        // The quoted total for two slots already has the WELCOME10 discount applied.
        Assert.Equal("Количество: 2 · 178,2 ₽", app.Subtitle);
        app.Press("Перейти к оплате");
        Service.Pay(app);
        app.Open("Личный кабинет");
        // The device count is read from the dashboard after payment; nothing is refreshed first.
        Assert.Contains("Устройства: 1 из 4 Можно подключить ещё: 3", app.Texts);
    }

    [Fact]
    public void RouterSubscriptionIsQuotedAndBought()
    {
        using var app = new RecordingView(Service.NewAccount());
        app.Open("VPN для роутера");
        Assert.Contains("VeldeRia Router AX3000 · Wi-Fi 6 · 6990 ₽", app.Texts);
        app.Press("90 дней · 549 ₽");
        app.Press("Проверить стоимость");
        // Router plans show the listed 549 ₽ without any welcome discount.
        Assert.Equal("90 дней · 549 ₽", app.Subtitle);
        app.Press("Перейти к оплате");
        Service.Pay(app);
        app.Press("Обновить");
        Assert.Equal("Подписка роутера активна", app.Items.OfType<Heading>().First().Text);
    }

    [Fact]
    public void RequiredTermsAreAcceptedAndTheTrialContinues()
    {
        // No email is given, so the view stays on the sign-in screen and the Telegram sign-in path
        // is used instead.
        using var app = new RecordingView();
        app.Press("Войти через Telegram");
        app.Press("Попробовать бесплатно");
        app.Press("Активировать");
        // The trial cannot be activated until the required terms are accepted. After "Продолжить"
        // the trial screen comes back, and "Активировать" has to be pressed again.
        Assert.Equal("Условия сервиса", app.Title);
        app.Press("Принять условия");
        app.Press("Продолжить");
        app.Press("Активировать");
        Assert.Equal("Подключение", app.Title);
    }
}
