/*
 * Exercises the family subscription from the owner's side and the invitee's side through the
 * RecordingView. Each test starts from Owner(), a fresh account that has bought and paid the
 * family tariff and opened the family screen. The first test uses the seat counter in the subtitle
 * to show that a pending invitation holds a seat and that cancelling it gives the seat back. It
 * also briefly sets the static Store.InvitationLifetime to zero to produce an expired invitation,
 * so that value has to be restored before any later test runs.
 */
using VeldeRia.Server;

namespace VeldeRia.Tests;

public class FamilyTests
{
    /// <summary>
    /// Returns the owner already on the family screen, where the subtitle shows one seat taken, the
    /// owner's own, out of four.
    /// </summary>
    static RecordingView Owner()
    {
        var owner = new RecordingView(Service.NewAccount());
        Service.Buy(owner, "Семейный · 30 дней · 499 ₽");
        owner.Open("Моя семья");
        return owner;
    }

    /// <summary>
    /// Every share press adds a URL to Opened, so the invitation links come back in the order they
    /// were shared; the payment page URL opened earlier is skipped because its path is not under
    /// /invite/.
    /// </summary>
    static Uri[] Links(RecordingView owner) => owner.Opened.Where(url => url.AbsolutePath.StartsWith("/invite/")).ToArray();

    [Fact]
    public void OwnerInvitesCancelsResendsRenewsDeletesAndRemoves()
    {
        using var owner = Owner();
        Assert.Equal("Места заняты: 1 из 4", owner.Subtitle);
        owner.Fill("name", "Мама");
        owner.Press("Создать приглашение");
        owner.Press("Поделиться · Мама");
        Assert.Single(Links(owner));
        owner.Press("К семье");
        // A named invitation that has not been accepted already counts as a taken seat, so the
        // count goes from 1 to 2.
        Assert.Equal("Места заняты: 2 из 4", owner.Subtitle);
        owner.Press("Отменить приглашение");
        // The second press with the same label confirms the cancellation on the follow-up screen.
        owner.Press("Отменить приглашение");
        owner.Press("Назад");
        Assert.Equal("Места заняты: 1 из 4", owner.Subtitle);
        owner.Fill("name", "Папа");
        owner.Press("Создать приглашение");
        owner.Press("Поделиться · Папа");
        // With a zero lifetime, the unnamed invitation created next is expired as soon as it
        // exists, and it never gets shared. The finally block puts back the seven-day lifetime so
        // that no other test gets expiring links.
        Store.InvitationLifetime = TimeSpan.Zero;
        try
        {
            owner.Press("К семье");
            owner.Press("Создать приглашение");
        }
        finally { Store.InvitationLifetime = TimeSpan.FromDays(7); }

        owner.Press("К семье");
        owner.Press("Приглашения и история");
        // Cards are listed in the order the invitations were created: the cancelled one, the
        // pending one that still holds its seat, and the expired unnamed one.
        Assert.Equal(["Мама: Приглашение отменено ", "Папа: Ожидает принятия · место зарезервировано ", "Приглашение: Срок ссылки истёк "],
            owner.Items.OfType<InfoCard>().Select(card => $"{card.Title}: {card.Value} {card.Detail}"));
        owner.Press("Повторить приглашение");
        Assert.Equal("Отправьте ссылку участнику ещё раз.", owner.Subtitle);
        owner.Press("К приглашениям");
        owner.Press("Обновить приглашение");
        Assert.Equal("Ссылка обновлена. Отправьте новую ссылку участнику.", owner.Subtitle);
        owner.Press("К приглашениям");
        owner.Press("Удалить запись · Мама");
        owner.Press("Удалить запись");
        Assert.Equal("Запись удалена", owner.Title);

        using var member = new RecordingView(Service.NewAccount());
        member.Open("Моя семья");
        // Index 1 is the second shared link, the one for Папа; Мама's link at index 0 was
        // cancelled.
        member.Fill("invite", Links(owner)[1].AbsoluteUri);
        member.Press("Принять приглашение");
        owner.Press("К приглашениям");
        Assert.Contains("Папа: Участник присоединился ", owner.Texts);
        owner.Press("К семье");
        owner.Press("Убрать участника");
        owner.Press("Подтвердить");
        Assert.Equal("Доступ удалён", owner.Title);
    }

    [Fact]
    public void AnInvitationIsAcceptedByLinkOrCodeAndABadCodeIsRefused()
    {
        using var owner = Owner();
        owner.Press("Создать приглашение");
        // The second share path, used for unnamed invitations; both links end up in Opened.
        owner.Press("Поделиться ссылкой");
        owner.Press("К семье");
        owner.Press("Создать приглашение");
        owner.Press("Поделиться ссылкой");

        using var member = new RecordingView(Service.NewAccount());
        member.Open("Моя семья");
        Assert.Equal("Семья пока не подключена. Можно принять приглашение или приобрести семейную подписку.", member.Texts.First());
        member.Fill("invite", "abc");
        member.Press("Принять приглашение");
        Assert.Equal("Введите код или ссылку приглашения VeldeRia.", member.Error);
        // Thirty-two characters pass the format check that rejected "abc", so this call reaches
        // the lookup and gets the not-found message instead.
        member.Fill("invite", new string('a', 32));
        member.Press("Принять приглашение");
        Assert.Equal("Приглашение не найдено или больше не действует.", member.Error);
        member.Fill("invite", Links(owner)[0].AbsoluteUri);
        member.Press("Принять приглашение");
        Assert.Equal(("Вы присоединились к семье.", false), member.Statuses[^1]);
        Assert.Contains("Подписка активна: Семейный · 30 дней ", member.Texts);
        // A member who joined a family is not offered renewal or purchase of their own.
        Assert.DoesNotContain(member.Texts, text => text is "Продлить подписку" or "Купить подписку");

        using var second = new RecordingView(Service.NewAccount());
        second.Open("Моя семья");
        // Only the last path segment of the link is passed, which shows that the bare code is
        // accepted as well as the full URL.
        second.Fill("invite", Links(owner)[1].Segments[^1]);
        second.Press("Принять приглашение");
        Assert.Equal("Личный кабинет", second.Title);
    }

    [Fact]
    public void FamilySlotsAreQuotedAndBought()
    {
        using var owner = Owner();
        owner.Press("Добавить место в семье");
        owner.Press("Рассчитать стоимость");
        // Pricing one extra seat: quantity 1 for 149 ₽.
        Assert.Equal("Количество: 1 · 149 ₽", owner.Subtitle);
        owner.Press("Перейти к оплате");
        Service.Pay(owner);
        owner.Press("Обновить");
        // After payment the seat limit rises from 4 to 5, while the owner still holds the only
        // taken seat.
        Assert.Equal("Места заняты: 1 из 5", owner.Subtitle);
    }
}
