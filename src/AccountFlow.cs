/*
 * Builds every account screen as a list of screen items handed to the view, and routes button work
 * through Run. Run admits one asynchronous operation at a time, shows busy and status text, and
 * turns cancellation and errors into status messages. On a 401 while signed in, Run clears both
 * stores, disconnects and returns to sign-in. The session token is written to the session store
 * after sign-in and after operations when it changed. VPN stop events are shown at once or after
 * the running operation by redrawing the last registered connection screen. Admins get a separate
 * restricted-network server whose profile can be cached per account and device for offline
 * connects.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VeldeRia;

/// <summary>
/// Рецепт данных и действий личного кабинета; каждая платформа рендерит результат через <see cref="IAccountView"/>.
/// </summary>
public sealed class AccountFlow(
    VeldeRiaApi api,
    IAccountView view,
    VpnEngine vpn,
    string deviceId,
    string platform,
    ISessionStore? sessionStore = null,
    ISessionStore? restrictedStore = null) : IDisposable
{
    readonly VeldeRiaApi api = api;
    readonly IAccountView view = view;
    readonly VpnEngine vpn = vpn;
    readonly string deviceId = deviceId;
    readonly string platform = platform;
    /// <summary>
    /// When null, nothing is persisted: SaveSession returns early, and Start always goes straight
    /// to the sign-in screen because there is no saved token to read.
    /// </summary>
    readonly ISessionStore? sessionStore = sessionStore;
    /// <summary>
    /// Holds the cached restricted-network profile as a JSON string. It is cleared together with
    /// the session store on sign-out and on 401, and when the profile stops being an admin.
    /// </summary>
    readonly ISessionStore? restrictedStore = restrictedStore;
    /// <summary>
    /// Null means signed out. ShowHome falls back to sign-in on null, and Run's finally block
    /// persists the session token only while this is set.
    /// </summary>
    Profile? profile;
    /// <summary>
    /// Role from the most recent family fetch. The value "member" hides the buy and renew buttons
    /// on the home screen, because the owner pays for a family subscription.
    /// </summary>
    string? familyRole;
    /// <summary>
    /// Fixed Russian culture for dates and amounts, so 239.2 is formatted with a comma as the
    /// decimal separator whatever the device culture is.
    /// </summary>
    static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    /// <summary>
    /// File is the suffix of the embedded markdown resource read by ShowDocument, Title labels its
    /// button, and VersionKey names the public-config field that EnsureTermsCurrentAsync compares
    /// with LegalVersion.
    /// </summary>
    static readonly (string File, string Title, string VersionKey)[] LegalDocuments =
    [
        ("privacy-policy", "Политика конфиденциальности", "privacy_policy_version"),
        ("user-agreement", "Пользовательское соглашение", "user_agreement_version"),
        ("rules-of-use", "Правила пользования", "rules_of_use_version")
    ];
    /// <summary>
    /// The document version bundled with this client. Every VersionKey in the public config must
    /// equal it, otherwise registration and accepting terms are refused with a request to update
    /// the app.
    /// </summary>
    const string LegalVersion = "2026-06-12";
    /// <summary>
    /// Index of the chosen row in the last rendered server list; the next field keeps the row's
    /// name and transport, which identify the same server after a refresh even if its position
    /// moved.
    /// </summary>
    int serverIndex;
    (string Name, string Transport)? selectedServer;
    /// <summary>
    /// Latencies aligned by index with the node list they were measured for. The field is reset
    /// whenever a fresh list is loaded, so stale values never land on the wrong row.
    /// </summary>
    int?[]? serverLatencies;
    /// <summary>
    /// The token source of the Run in progress. While it is non-null, new Run calls are dropped,
    /// and Cancel signals it.
    /// </summary>
    CancellationTokenSource? operation;
    bool disposed;
    /// <summary>
    /// Start can be invoked again from the retry button, so this flag keeps the two event handlers
    /// from being attached twice; Dispose detaches them only when it is set.
    /// </summary>
    bool proxySubscribed;
    /// <summary>
    /// The token last written to the session store, so SaveSession skips the write when the API
    /// still holds the same token.
    /// </summary>
    string? persistedToken;
    /// <summary>
    /// Last restricted-server status from the API; RenderRestricted reads the traffic counter from
    /// it.
    /// </summary>
    JsonObject? restrictedStatus;
    /// <summary>
    /// Redraw callback of the screen currently showing connection state. Render clears it, so
    /// ShowHome, ShowServers and RenderRestricted set it after rendering; a VPN stop then redraws
    /// only those screens.
    /// </summary>
    Action? refreshConnectionScreen;
    /// <summary>
    /// Stop message waiting to be shown. The next flag marks a stop that has not yet been
    /// presented, even when it carried no message.
    /// </summary>
    string? connectionLoss;
    bool connectionStatePending;
    /// <summary>
    /// Display name given to the restricted connection, compared against vpn.ActiveName to tell it
    /// apart from ordinary subscription servers.
    /// </summary>
    const string RestrictedName = "Швеция · Обход белых списков";

    /// <summary>
    /// Entry point, and also the retry action of the restore screen. It wires VPN events once, then
    /// either shows sign-in or tries to restore the saved session in a cancellable Run.
    /// </summary>
    public void Start()
    {
        if (!proxySubscribed)
        {
            vpn.ManagementProxyChanged += api.SetManagementProxy;
            vpn.ConnectionStopped += ConnectionStopped;
            proxySubscribed = true;
        }
        // Applies the proxy in effect now, because the change event subscribed above only reports
        // later changes.
        api.SetManagementProxy(vpn.ManagementProxy);
        var saved = sessionStore?.Read();
        persistedToken = saved;
        // No stored token, or no store at all: nothing to restore.
        if (string.IsNullOrEmpty(saved))
        {
            ShowSignIn();
            return;
        }
        // The restore screen is drawn before the network call, and the call can be cancelled, so
        // retry, switching account and offline connect stay reachable while the API is slow or
        // unreachable.
        var restoreItems = new List<ScreenItem>
        {
            new ActionItem("Повторить", Start, Primary: true),
            new ActionItem("Войти в другой аккаунт", SignOut)
        };
        // The offline connect button is inserted first only when a cache matching this session and
        // device can be read, so an expired or foreign cache is never offered.
        if (ReadRestrictedCache() is not null)
            restoreItems.Insert(0, new ActionItem("Подключиться в ограниченной сети", ConnectRestrictedOffline, Primary: true));
        Render("Восстановление входа", null, restoreItems);
        Run("Восстанавливаем вход…", async ct =>
        {
            // The stored token is restored locally before the profile request, which is what
            // validates it against the server.
            api.RestoreSession(saved);
            try { profile = await api.GetProfileAsync(ct); }
            catch (VeldeRiaException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A rejected session also invalidates the restricted cache, because that cache is
                // bound to the session through SessionFingerprint. Other errors propagate to Run
                // and leave the restore screen with its retry buttons.
                sessionStore?.Write(null);
                restrictedStore?.Write(null);
                ShowSignIn();
                view.SetStatus("Сессия завершена. Войдите заново.", isError: false);
                return;
            }
            await EnterCabinetAsync(ct);
        }, canCancel: true);
    }

    /// <summary>
    /// Clears every per-account field and the API session so the next account starts clean; it does
    /// not touch the stores, which SignOut and the 401 paths clear themselves.
    /// </summary>
    public void ShowSignIn()
    {
        profile = null;
        familyRole = null;
        serverIndex = 0;
        selectedServer = null;
        serverLatencies = null;
        api.ResetSession();
        view.SetNavigation([]);
        var items = new List<ScreenItem>
        {
            new Field("email", "Электронная почта", "email@example.ru", maxLength: 255, autocomplete: true),
            new Field("password", "Пароль", "Введите пароль", maxLength: 128, secret: true),
            new ActionItem("Войти по email", () =>
            {
                // Field values are read when the button is tapped, before Run starts, so the
                // asynchronous work uses exactly what was on screen.
                string email = view.Read("email"), password = view.Read("password");
                Run("Входим в аккаунт…", async ct => { profile = await api.SignInAsync(email, password, ct); await EnterCabinetAsync(ct); });
            }, Primary: true),
            new ActionItem("Войти через Telegram", () =>
            {
                Run("Открываем Telegram…", async ct =>
                {
                    // The callback opens the bot link and tells the user to confirm there. The Run
                    // is cancellable because the sign-in waits on that confirmation.
                    profile = await api.SignInWithTelegramAsync(url =>
                    {
                        view.Open(url);
                        view.SetStatus("Подтвердите вход в боте и вернитесь в VeldeRia.", isError: false);
                    }, ct);
                    await EnterCabinetAsync(ct);
                }, canCancel: true);
            }),
            new ActionItem("Создать аккаунт", ShowRegistration)
        };
        // A tunnel can outlive the session, for example after sign-out failed to disconnect, so
        // the sign-in screen still offers to disconnect it.
        string? activeName = vpn.ActiveName;
        if (activeName is not null)
        {
            items.Add(new Paragraph("VPN подключён · " + activeName));
            items.Add(new ActionItem("Отключить VPN", () => Run("Отключаем VPN…",
                async _ => { await vpn.DisconnectAsync(); ShowSignIn(); })));
        }
        Render("Вход в аккаунт", null, items);
    }

    void ShowRegistration()
    {
        Render("Создать аккаунт", "Используйте пароль от 8 символов и ознакомьтесь с условиями.", new ScreenItem[]
        {
            new Field("email", "Электронная почта", "email@example.ru", maxLength: 255, autocomplete: true),
            new Field("password", "Пароль", "Введите пароль", maxLength: 128, secret: true),
            new ActionItem("Документы сервиса", () => ShowDocuments(ShowRegistration)),
            new ActionItem("Принять условия и создать аккаунт", () =>
            {
                string email = view.Read("email"), password = view.Read("password");
                Run("Создаём аккаунт…", async ct =>
                {
                    // Checked before the register call, so an account is not created against
                    // bundled documents that no longer match the server's versions.
                    await EnsureTermsCurrentAsync(ct);
                    profile = await api.RegisterAsync(email, password, ct);
                    await EnterCabinetAsync(ct);
                });
            }, Primary: true),
            new ActionItem("Вернуться ко входу", ShowSignIn)
        });
    }

    /// <summary>
    /// Runs after every successful sign-in, registration or restore. The token is saved first so a
    /// restart can restore it, navigation is rebuilt for the new profile's role, and the VPN screen
    /// reuses the profile just fetched.
    /// </summary>
    async Task EnterCabinetAsync(CancellationToken ct)
    {
        SaveSession();
        view.SetNavigation(BuildNavigation());
        await ShowVpnAsync(ct, refreshProfile: false);
    }

    /// <summary>
    /// The order here is the menu order; Section is set on the first item of each group.
    /// </summary>
    IReadOnlyList<ActionItem> BuildNavigation()
    {
        var items = new List<ActionItem>
        {
            new("VPN и серверы", SelectVpn, Section: "Подключение"),
            new("VPN для роутера", LoadRouter),
            new("Личный кабинет", Refresh, Section: "Аккаунт"),
            new("Моя семья", LoadFamily),
            new("Устройства", LoadDevices),
            new("Почта и пароль", ShowSettings),
            new("Привязка Telegram", ShowTelegramLink),
            new("Тарифы и промокоды", () => LoadTariffs(false), Section: "Подписка и оплата"),
            new("Баланс и автопродление", LoadWallet),
            new("Бонусы", LoadBonuses),
            new("История оплат", LoadPayments),
            new("Подарки", LoadGifts),
            new("Реферальная программа", LoadReferrals),
            new("Уведомления", () => Run("Загружаем настройки…",
                async ct => ShowNotifications(await api.GetNotificationsAsync(ct))),
                Section: "Настройки и помощь"),
            new("Помощь", ShowSupport),
            new("Документы", () => ShowDocuments(SelectVpn)),
            new("Открыть бота в Telegram", () => Run("Открываем бота…",
                async ct => Open(await api.GetBotLinkAsync(ct))), false, null, true),
            new("Новости в Telegram", () => Open(new("https://t.me/example_vpn_news")), false, null, true),
        };
        // Admins get the restricted server at index 1, directly after the VPN item, and the
        // administration item appended before sign-out, which is always last.
        if (profile?.User.Role == "admin") items.Insert(1, new("Обход белых списков", ShowRestricted));
        if (profile?.User.Role == "admin") items.Add(new("Управление сервисом", ShowAdministration));
        items.Add(new("Выйти из аккаунта", SignOut));
        return items;
    }

    /// <summary>
    /// Only keys the server returned get a button, in the fixed order of the table. A tap sends the
    /// inverse value and redraws from the preferences in the response.
    /// </summary>
    void ShowNotifications(Dictionary<string, bool> preferences)
    {
        var options = new (string Key, string Title)[]
        {
            ("subscription_expiry", "Срок подписки"), ("trial_traffic", "Пробный трафик"),
            ("payments", "Платежи"), ("family", "Семья"),
            ("referrals", "Реферальные начисления"), ("withdrawals", "Вывод средств"),
            ("devices", "Новые устройства"), ("news", "Новости")
        };
        var items = new List<ScreenItem>();
        foreach (var option in options)
            if (preferences.TryGetValue(option.Key, out bool enabled))
                items.Add(new ActionItem(option.Title + " · " + (enabled ? "вкл." : "выкл."), () =>
                    Run("Сохраняем настройку…", async ct =>
                        ShowNotifications(await api.UpdateNotificationAsync(option.Key, !enabled, ct)))));
        Render("Уведомления", "Выберите, какие сообщения получать от VeldeRia.", items);
    }

    /// <summary>
    /// The tunnel is stopped before the stores are cleared. If the disconnect throws, the session
    /// remains stored and Run reports the error.
    /// </summary>
    void SignOut() => Run("Выходим из аккаунта…", async _ =>
    {
        await vpn.DisconnectAsync();
        sessionStore?.Write(null);
        restrictedStore?.Write(null);
        persistedToken = null;
        ShowSignIn();
    });

    /// <summary>
    /// Refetches the profile and server list; used as the retry and refresh action on many screens.
    /// </summary>
    public void SelectVpn() => Run("Обновляем список серверов…", ct => ShowVpnAsync(ct, refreshProfile: true), canCancel: true);

    /// <summary>
    /// Builds the account summary from the cached profile without a network call; Refresh is the
    /// path that reloads it.
    /// </summary>
    public void ShowHome()
    {
        if (profile is null) { ShowSignIn(); return; }
        var data = profile;
        view.SetActiveNavigation("Личный кабинет");
        var items = new List<ScreenItem>
        {
            new InfoCard(data.SubscriptionStatus, data.Subscription?.TariffName ?? "VeldeRia", null, true)
        };
        if (data.Subscription is { } subscription)
        {
            var cards = new List<InfoCard>();
            // Remaining days are rounded up, so 1.2 days shows as 2. A past expiry shows the ended
            // text instead.
            if (subscription.ExpiresAt is { } expiry)
                cards.Add(new InfoCard("Действует до", expiry.ToLocalTime().ToString("d MMMM yyyy", Ru),
                    expiry > DateTimeOffset.Now ? "Осталось дней: " + Math.Ceiling((expiry - DateTimeOffset.Now).TotalDays).ToString() : "Срок подписки завершён"));
            // With 2 of 5 devices active this shows "Можно подключить ещё: 3"; at 5 of 5 it shows
            // that all places are taken.
            cards.Add(new InfoCard("Устройства",
                $"{subscription.ActiveDevices} из {subscription.DeviceLimit}",
                subscription.ActiveDevices < subscription.DeviceLimit
                    ? "Можно подключить ещё: " + (subscription.DeviceLimit - subscription.ActiveDevices)
                    : "Все места заняты"));
            // Values from 1024 GB are shown in terabytes, so 1536 GB becomes 1,50 ТБ.
            cards.Add(new InfoCard("Использовано трафика", subscription.TrafficUsedGb >= 1024
                ? (subscription.TrafficUsedGb / 1024).ToString("N2", Ru) + " ТБ"
                : subscription.TrafficUsedGb.ToString("N2", Ru) + " ГБ"));
            items.Add(new InfoGrid(cards));
        }
        string? activeName = vpn.ActiveName;
        if (activeName is not null)
        {
            items.Add(new Paragraph("VPN подключён · " + activeName));
            items.Add(new ActionItem("Отключить VPN",
                () => Run("Отключаем VPN…", async _ => { await vpn.DisconnectAsync(); ShowHome(); })));
        }
        // Server selection and the key are offered only while the subscription grants access.
        if (data.Subscription is { HasAccess: true })
        {
            items.Add(new ActionItem("Серверы VPN", SelectVpn) { Primary = true });
            items.Add(new ActionItem("Ключ и QR-код", ShowSubscriptionKey));
        }
        // A family member cannot buy or renew; familyRole is only as fresh as the last family
        // fetch.
        if (!(data.Subscription?.Type == "family" && familyRole == "member"))
        {
            // Renew is the primary action when access has lapsed; otherwise buying is primary for
            // anyone without access.
            if (data.Subscription is { CanRenew: true })
                items.Add(new ActionItem("Продлить подписку", () => LoadTariffs(true)) { Primary = !data.Subscription.HasAccess });
            else
                items.Add(new ActionItem("Купить подписку", () => LoadTariffs(false)) { Primary = data.Subscription?.HasAccess != true });
        }
        items.Add(new ActionItem("Семья", LoadFamily));
        items.Add(new ActionItem("Обновить данные", Refresh));
        Render("Личный кабинет", data.DisplayName, items);
        // Set after Render, which clears it, so a VPN stop redraws this screen with the new state.
        refreshConnectionScreen = ShowHome;
    }

    /// <summary>
    /// The profile is refetched and access reconciled before navigation is rebuilt, so a role
    /// change adds or removes admin items right away.
    /// </summary>
    void Refresh() => Run("Обновляем подписку…", async ct =>
    {
        profile = await api.GetProfileAsync(ct);
        await ReconcileConnectionAccessAsync();
        view.SetNavigation(BuildNavigation());
        ShowHome();
    });

    /// <summary>
    /// Enforces the freshly loaded profile on the live connection: non-admins lose the restricted
    /// cache, and an active tunnel is stopped when its access is gone.
    /// </summary>
    async Task ReconcileConnectionAccessAsync()
    {
        if (!CanListRestrictedServer)
        {
            restrictedStore?.Write(null);
            restrictedStatus = null;
        }
        string? active = vpn.ActiveName;
        if (active is null) return;
        // The restricted server depends on the admin role; any other active server depends on
        // subscription access.
        bool revoke = active == RestrictedName
            ? !CanListRestrictedServer
            : profile?.Subscription?.HasAccess != true;
        if (revoke) await vpn.DisconnectAsync();
    }

    /// <summary>
    /// Shows the server list for the current profile. refreshProfile is false right after sign-in,
    /// because EnterCabinetAsync already has a fresh profile.
    /// </summary>
    async Task ShowVpnAsync(CancellationToken ct, bool refreshProfile)
    {
        view.SetActiveNavigation("VPN и серверы");
        // An empty screen replaces the previous one, so its buttons can't be used during loading,
        // and Render drops the old redraw callback.
        Render("VPN и серверы", null, []);
        // Enables cancellation for the loading phase even when the surrounding Run was started
        // without it.
        view.SetBusy(true, allowCancel: true);
        view.SetStatus("Проверяем подписку…", isError: false);
        try
        {
            if (refreshProfile) profile = await api.GetProfileAsync(ct);
            await ReconcileConnectionAccessAsync();
            view.SetNavigation(BuildNavigation());
            var subscription = profile?.Subscription;
            // Without access, admins still get a list holding only the restricted row; everyone
            // else is disconnected and offered purchase, trial and bonus options.
            if (subscription is not { HasAccess: true })
            {
                if (CanListRestrictedServer)
                {
                    serverLatencies = null;
                    ShowServers([]);
                    return;
                }
                await vpn.DisconnectAsync();
                var items = new List<ScreenItem> { new Paragraph("Для выбора сервера нужна активная подписка.") };
                if (profile?.Subscription is { CanRenew: true })
                    items.Add(new ActionItem("Продлить подписку", () => LoadTariffs(true)) { Primary = true });
                else
                    items.Add(new ActionItem("Купить подписку", () => LoadTariffs(false)) { Primary = true });
                if (profile?.User.TrialAvailable == true)
                    items.Add(new ActionItem("Попробовать бесплатно", ShowTrial));
                items.Add(new ActionItem("Мои бонусы", LoadBonuses));
                items.Add(new ActionItem("Обновить доступ", SelectVpn));
                Render("VPN и серверы", null, items);
                return;
            }
            view.SetStatus("Загружаем серверы из подписки…", isError: false);
            // The subscription is downloaded for this device and platform, and the nodes are
            // parsed with the routing that came back with it.
            var response = await api.DownloadSubscriptionAsync(subscription, deviceId, platform, ct);
            serverLatencies = null;
            ShowServers(await vpn.ReadNodesAsync(response.Text, ct, response.Routing));
        }
        catch
        {
            // Any failure, including cancellation, leaves a retry button on screen; the rethrow
            // lets Run show the error or the cancelled status.
            Render("VPN и серверы", null, [new ActionItem("Обновить серверы", SelectVpn) { Primary = true }]);
            throw;
        }
    }

    /// <summary>
    /// Renders the node list plus, for admins, the restricted row at index nodes.Count. Every
    /// connect, disconnect and measurement path re-renders through here with the same nodes.
    /// </summary>
    void ShowServers(IReadOnlyList<VpnNode> nodes)
    {
        bool hasRestricted = CanListRestrictedServer;
        string? name = vpn.ActiveName;
        // Example: three nodes while the restricted server is active gives -1 from the search, and
        // the next line sets 3, the index of the appended restricted row.
        int activeIndex = name is null ? -1 : nodes.ToList().FindIndex(node => node.Name == name);
        if (hasRestricted && vpn.ActiveName == RestrictedName) activeIndex = nodes.Count;
        var items = new List<ScreenItem>
        {
            new ActionItem(vpn.ActiveName is null ? "Подключить VPN" : "Отключить VPN", () =>
            {
                if (vpn.ActiveName is not null) Run("Отключаем VPN…", async _ => { await vpn.DisconnectAsync(); ShowServers(nodes); });
                else ConnectSelected(nodes);
            })
            { Primary = true },
        };
        if (vpn.ActiveName is not null) items.Add(new ActionItem("Сменить сервер", () => ConnectSelected(nodes)));
        // Latencies use the same index as nodes, which is why the restricted row, never measured,
        // gets null.
        var rows = nodes.Select((node, index) => new ServerRow(node.Name, node.Transport, index == activeIndex,
            serverLatencies?[index])).ToList();
        if (hasRestricted) rows.Add(new ServerRow(RestrictedName, "OpenFlux · Отдельный тестовый доступ",
            vpn.ActiveName == RestrictedName, null));
        int preserved = selectedServer is { } identity
            ? rows.FindIndex(row => row.Name == identity.Name && row.Transport == identity.Transport)
            : -1;
        // Precedence is the previously chosen server by identity, then the active server, then the
        // first row.
        serverIndex = preserved >= 0 ? preserved : activeIndex >= 0 ? activeIndex : 0;
        RememberServer(rows, serverIndex);
        items.Add(new Heading(hasRestricted ? $"Серверы · {rows.Count}" : $"Серверы подписки · {nodes.Count}"));
        // The list reports selection changes through RememberServer, so the choice survives the
        // next re-render.
        items.Add(new ServerList("server", rows, serverIndex, selected => RememberServer(rows, selected)));
        // Latency is measured only while disconnected and when there are nodes to measure.
        if (vpn.ActiveName is null && nodes.Count > 0)
            items.Add(new ActionItem("Измерить задержку", () => Run("Измеряем задержку через серверы…", async ct =>
            {
                int index = view.SelectedIndex("server");
                RememberServer(rows, index);
                serverLatencies = await vpn.MeasureAsync(nodes, ct);
                ShowServers(nodes);
            }, canCancel: true)));
        items.Add(new ActionItem("Обновить серверы", SelectVpn));
        if (nodes.Count == 0)
        {
            items.Add(new Paragraph("Обычные VPN-серверы доступны по подписке. Тестовый доступ OpenFlux учитывается отдельно."));
            items.Add(new ActionItem(profile?.Subscription?.CanRenew == true ? "Продлить подписку" : "Купить подписку", () => LoadTariffs(profile?.Subscription?.CanRenew == true)));
        }
        Render("Подключение", vpn.ActiveName is null ? "VPN отключён" : "VPN подключён · " + vpn.ActiveName, items);
        // Rebinds the same nodes, so a VPN stop redraws this list without downloading it again.
        refreshConnectionScreen = () => ShowServers(nodes);
    }

    /// <summary>
    /// Out-of-range indexes, such as -1 when nothing is selected, are ignored and keep the previous
    /// choice.
    /// </summary>
    void RememberServer(IReadOnlyList<ServerRow> rows, int index)
    {
        if (index < 0 || index >= rows.Count) return;
        serverIndex = index;
        selectedServer = (rows[index].Name, rows[index].Transport);
    }

    /// <summary>
    /// Connects the row selected in the view. The restricted row is recognised by its position
    /// after the last node, which exists only for admins.
    /// </summary>
    void ConnectSelected(IReadOnlyList<VpnNode> nodes)
    {
        int index = view.SelectedIndex("server");
        if (CanListRestrictedServer && index == nodes.Count)
        {
            serverIndex = index;
            selectedServer = (RestrictedName, "OpenFlux · Отдельный тестовый доступ");
            if (vpn.ActiveName == RestrictedName)
            {
                view.SetStatus("Вы уже подключены к этому серверу.", isError: false);
                return;
            }
            Run("Подключаемся · Швеция · Обход белых списков…", async ct =>
            {
                // The finally block redraws the list after success, failure or cancellation, so
                // the button texts match the real connection state.
                try { await ConnectRestrictedAsync(ct); }
                finally { ShowServers(nodes); }
            }, canCancel: true);
            return;
        }
        // Covers nothing selected and an index past the end for non-admins.
        if (index < 0 || index >= nodes.Count)
        {
            view.SetStatus("Выберите сервер из списка.", isError: false);
            return;
        }
        serverIndex = index;
        var node = nodes[serverIndex];
        selectedServer = (node.Name, node.Transport);
        // Nodes are matched by name, as elsewhere, so reselecting the active server does not
        // reconnect.
        if (node.Name == vpn.ActiveName)
        {
            view.SetStatus("Вы уже подключены к этому серверу.", isError: false);
            return;
        }
        Run("Подключаемся · " + node.Name + "…", async ct =>
        {
            try { await vpn.ConnectAsync(node, ct); }
            finally { ShowServers(nodes); }
        }, canCancel: true);
    }

    /// <summary>
    /// renewal keeps only tariffs of the current subscription type; referralOnly keeps personal and
    /// family tariffs, the ones payable from the referral balance.
    /// </summary>
    void LoadTariffs(bool renewal, bool referralOnly = false) =>
        Run("Загружаем тарифы…", async ct =>
        {
            // The role is fetched fresh here rather than trusting familyRole, so a member is
            // stopped before seeing renewal prices.
            if (renewal && profile?.Subscription?.Type == "family")
            {
                var family = await api.GetFamilyAsync(ct);
                familyRole = family?.Role;
                if (familyRole == "member")
                {
                    ShowHome();
                    view.SetStatus("Семейную подписку продлевает владелец.", isError: false);
                    return;
                }
            }
            var tariffs = await api.GetTariffsAsync(ct);
            var offered = renewal
                ? tariffs.Where(tariff => tariff.Type == profile?.Subscription?.Type)
                : tariffs;
            if (referralOnly) offered = offered.Where(tariff => tariff.Type is "personal" or "family");
            var items = new List<ScreenItem>();
            // Groups keep the order in which each type first appears in the response; unknown
            // types get the generic heading.
            foreach (var group in offered.GroupBy(x => x.Type))
            {
                items.Add(new Heading(group.Key switch
                {
                    "personal" => "Личная подписка",
                    "family" => "Семейная подписка",
                    "traffic" => "По объёму трафика",
                    _ => "Тарифы"
                }));
                foreach (var tariff in group)
                    items.Add(new ActionItem(tariff.Label, () => ShowCheckout(tariff, renewal, referralOnly)));
            }
            if (items.Count == 0) items.Add(new Paragraph("Подходящие тарифы сейчас недоступны."));
            // Back returns to wherever this list was opened from: the referral overview or the
            // home screen.
            items.Add(new ActionItem("Назад", referralOnly ? LoadReferrals : ShowHome));
            Render(renewal ? "Продление подписки" : "Выберите тариф", referralOnly ? "Оплата реферальным балансом" : null, items);
        });

    void LoadFamily() => Run("Загружаем семью…", async ct => ShowFamily(await api.GetFamilyAsync(ct)));

    /// <summary>
    /// With no family, it offers invitation acceptance; an owner can remove members, invite, buy
    /// slots and manage pending invitations; a member sees only the list.
    /// </summary>
    void ShowFamily(Family? family)
    {
        familyRole = family?.Role;
        var items = new List<ScreenItem>();
        if (family is null)
        {
            items.Add(new Paragraph("Семья пока не подключена. Можно принять приглашение или приобрести семейную подписку."));
            items.Add(new Field("invite", "Приглашение", "Вставьте ссылку или код", maxLength: 350));
            items.Add(new ActionItem("Принять приглашение", () =>
            {
                string invitation = view.Read("invite");
                Run("Принимаем приглашение…", async ct =>
                {
                    // The pasted link or code is reduced to its token first. The role is then set
                    // locally and the profile refetched, because the family subscription changes
                    // access.
                    await api.AcceptInvitationAsync(Invitation.ParseToken(invitation), ct);
                    familyRole = "member";
                    profile = await api.GetProfileAsync(ct);
                    ShowHome();
                    view.SetStatus("Вы присоединились к семье.", isError: false);
                });
            })
            { Primary = true });
        }
        else
        {
            foreach (var member in family.Members)
            {
                items.Add(new Heading(member.DisplayName + " · " + (member.Role == "owner" ? "Владелец" : "Участник")));
                // Only an owner sees removal, never for the owner row, and only when the member
                // has an id to build the endpoint from.
                if (family.Role == "owner" && member.Role != "owner" && member.Id is { } memberId)
                    items.Add(new ActionItem("Убрать участника", () => ConfirmRemoval(member.DisplayName, $"family/members/{Segment(memberId)}", LoadFamily)));
            }
            if (family.Role == "owner")
            {
                // A new invitation needs a free slot; buying slots stays available either way.
                if (family.AvailableInviteSlots > 0)
                {
                    items.Add(new Field("name", "Имя участника", "Необязательно", maxLength: 80));
                    items.Add(new ActionItem("Создать приглашение", Invite) { Primary = true });
                }
                else items.Add(new Paragraph("Нет свободных мест для новых приглашений."));
                items.Add(new ActionItem("Добавить место в семье", () => ShowSlots(true)));
                // Only pending invitations get share and cancel buttons here; the full history is
                // on its own screen.
                foreach (var invitation in family.Invitations.Where(x => x.Status == "pending"))
                {
                    items.Add(ShareButton(invitation));
                    if (invitation.Id is { } invitationId)
                        items.Add(new ActionItem("Отменить приглашение", () =>
                            CancelFamilyInvitation(invitationId, invitation.RecipientName ?? "Приглашение", LoadFamily)));
                }
                items.Add(new ActionItem("Приглашения и история", LoadFamilyInvitations));
            }
        }
        items.Add(new ActionItem("Назад", ShowHome));
        Render("Семья", family is null ? null : $"Места заняты: {family.UsedSlots} из {family.TotalSlots}", items);
    }

    /// <summary>
    /// A blank name is sent as null, so the invitation is created without a recipient name.
    /// </summary>
    void Invite()
    {
        string name = view.Read("name").Trim();
        Run("Создаём приглашение…", async ct =>
        {
            var invitation = await api.InviteAsync(name.Length == 0 ? null : name, ct);
            Render("Приглашение готово", "Место зарезервировано. Отправьте ссылку участнику.", [
                ShareButton(invitation, primary: true),
                new ActionItem("К семье", LoadFamily)
            ]);
        });
    }

    /// <summary>
    /// Share runs outside Run, so its failures are caught here and shown as a status line.
    /// </summary>
    ActionItem ShareButton(Invitation invitation, bool primary = false)
    {
        string? recipient = invitation.RecipientName;
        return new(recipient is { Length: > 0 } ? "Поделиться · " + recipient : "Поделиться ссылкой",
            () =>
            {
                try { view.Share(invitation.Link); }
                catch (Exception error) { view.SetStatus(VeldeRiaException.Describe(error), isError: true); }
            }) { Primary = primary };
    }

    /// <summary>
    /// Opens a link outside Run; failures become an error status instead of an exception.
    /// </summary>
    void Open(Uri url)
    {
        try { view.Open(url); }
        catch (Exception error) { view.SetStatus(VeldeRiaException.Describe(error), isError: true); }
    }

    /// <summary>
    /// Does nothing when no operation is running. Run treats the cancellation as user-driven only
    /// if its own source was signalled.
    /// </summary>
    public void Cancel() => operation?.Cancel();

    /// <summary>
    /// async void, so every exception is handled inside. Calls arriving while another operation
    /// runs, or after Dispose, are silently dropped.
    /// </summary>
    async void Run(string initial, Func<CancellationToken, Task> action, bool canCancel = false)
    {
        if (operation is not null || disposed) return;
        // The source is disposed when Run finishes; the finally block clears operation first, so
        // Cancel never reaches a disposed source.
        using var source = new CancellationTokenSource();
        operation = source;
        view.SetBusy(true, canCancel);
        view.SetStatus(initial, isError: false);
        try
        {
            // Re-applies the VPN's management proxy before each operation, in case it changed
            // since the last event.
            api.SetManagementProxy(vpn.ManagementProxy);
            // A cancellation exception from this Run's own token becomes the neutral cancelled
            // status; anything else, including cancellations from other tokens, goes to the error
            // branch.
            await action(source.Token);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        { if (!disposed) view.SetStatus("Действие отменено.", isError: false); }
        catch (Exception error)
        {
            if (!disposed)
            {
                // A 401 while signed in means the server revoked the session: both stores and the
                // API session are cleared and the VPN stopped before sign-in is shown.
                if (error is VeldeRiaException { StatusCode: HttpStatusCode.Unauthorized } && profile is not null)
                {
                    // Строгий сервер отозвал сессию или пользователя: сразу закрываем личный VPN.
                    try { sessionStore?.Write(null); } catch (Exception) { }
                    try { restrictedStore?.Write(null); } catch (Exception) { }
                    persistedToken = null;
                    api.ResetSession();
                    // If the disconnect fails, its message is shown and the method returns. The
                    // finally block still runs, but the sign-in screen is not drawn.
                    try { await vpn.DisconnectAsync(); }
                    catch (VeldeRiaException vpnError) { view.SetStatus(vpnError.Message, isError: true); return; }
                    ShowSignIn();
                }
                // The error status is set after any sign-in render, so it stays visible on that
                // screen.
                view.SetStatus(VeldeRiaException.Describe(error), isError: true);
            }
        }
        finally
        {
            // After a 401, ShowSignIn has nulled profile, so a cleared session is not written
            // back.
            if (!disposed && profile is not null) SaveSession();
            operation = null;
            if (!disposed)
            {
                view.SetBusy(false);
                // Presents a VPN stop that ConnectionStopped deferred because this operation was
                // running.
                PresentConnectionLoss();
            }
        }
    }

    /// <summary>
    /// Writes only a new token. A storage failure shows an error but keeps persistedToken
    /// unchanged, so the next call tries again.
    /// </summary>
    void SaveSession()
    {
        string? token = api.SessionToken;
        if (sessionStore is null || token is null || token == persistedToken) return;
        try
        {
            sessionStore.Write(token);
            persistedToken = token;
        }
        catch (Exception) { view.SetStatus("Не удалось сохранить вход на этом устройстве.", isError: true); }
    }

    /// <summary>
    /// disposed is set before cancelling, so the cancelled Run's handlers skip every view update.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        if (proxySubscribed)
        {
            vpn.ManagementProxyChanged -= api.SetManagementProxy;
            vpn.ConnectionStopped -= ConnectionStopped;
        }
        operation?.Cancel();
    }

    /// <summary>
    /// Every screen goes through here, so any new screen first drops the connection redraw callback
    /// and any pending stop presentation of the previous one.
    /// </summary>
    void Render(string title, string? subtitle, IReadOnlyList<ScreenItem> items)
    {
        refreshConnectionScreen = null;
        connectionStatePending = false;
        view.Render(title, subtitle, items);
    }

    /// <summary>
    /// The stop event is marshalled through the view's dispatcher before any state is touched.
    /// </summary>
    void ConnectionStopped(string? message) => view.Dispatch(() =>
    {
        // Ignored when another connection is already active, as when switching servers, or after
        // disposal.
        if (disposed || vpn.ActiveName is not null) return;
        connectionStatePending = true;
        if (message is not null) connectionLoss = message;
        // During an operation, the stop is only recorded; Run's finally block presents it when the
        // operation ends.
        if (operation is null) PresentConnectionLoss();
    });

    /// <summary>
    /// Consumes the pending stop and redraws the registered connection screen, then shows the
    /// message as an error.
    /// </summary>
    void PresentConnectionLoss()
    {
        if (connectionLoss is null && !connectionStatePending) return;
        string? message = connectionLoss;
        connectionLoss = null;
        connectionStatePending = false;
        // The pending state is cleared even when nothing is shown, so an outdated stop is never
        // presented later.
        if (disposed || vpn.ActiveName is not null) return;
        refreshConnectionScreen?.Invoke();
        if (message is not null) view.SetStatus(message, isError: true);
    }

    /// <summary>
    /// Refetches the family so only a current owner sees invitation history; anyone else is sent to
    /// the family screen with an explanation.
    /// </summary>
    void LoadFamilyInvitations() =>
        Run("Загружаем приглашения…", async ct =>
        {
            var family = await api.GetFamilyAsync(ct);
            if (family?.Role != "owner") { ShowFamily(family); view.SetStatus("Приглашениями управляет владелец семьи.", isError: false); return; }
            var items = new List<ScreenItem>();
            if (family.Invitations.Length == 0)
                items.Add(new Paragraph("Приглашений пока нет. Создать ссылку можно на экране семьи."));
            foreach (var invitation in family.Invitations)
            {
                string name = string.IsNullOrWhiteSpace(invitation.RecipientName) ? "Приглашение" : invitation.RecipientName;
                string status = invitation.Status switch
                {
                    "pending" => "Ожидает принятия · место зарезервировано",
                    "expired" => "Срок ссылки истёк",
                    "canceled" => "Приглашение отменено",
                    "accepted" => "Участник присоединился",
                    _ => "Статус недоступен"
                };
                items.Add(new InfoCard(name, status));
                if (invitation.Status == "pending") items.Add(ShareButton(invitation));
                if (invitation.Id is { Length: > 0 } id)
                {
                    if (invitation.Status == "pending")
                        items.Add(new ActionItem("Отменить приглашение · " + name, () =>
                            CancelFamilyInvitation(id, name, LoadFamilyInvitations)));
                    // && binds tighter than ||, so pending invitations can always be repeated,
                    // while expired ones can be renewed only with a free slot.
                    if (invitation.Status == "pending" || invitation.Status == "expired" && family.AvailableInviteSlots > 0)
                        items.Add(new ActionItem(invitation.Status == "expired" ? "Обновить приглашение" : "Повторить приглашение", () => Run("Готовим приглашение…",
                            async ct =>
                            {
                                var updated = await api.RepeatInvitationAsync(id, ct);
                                Render("Приглашение готово", invitation.Status == "expired" ? "Ссылка обновлена. Отправьте новую ссылку участнику." : "Отправьте ссылку участнику ещё раз.", [
                                    ShareButton(updated, primary: true),
                                    new ActionItem("К приглашениям", LoadFamilyInvitations)
                                ]);
                            })));
                    else if (invitation.Status == "expired")
                        items.Add(new Paragraph("Для нового приглашения нужно свободное место в семье."));
                    if (invitation.Status is "expired" or "canceled")
                        items.Add(new ActionItem("Удалить запись · " + name, () =>
                            Confirm("Удалить запись из истории?", name + ". Состав семьи не изменится.", "Удалить запись",
                                () => Run("Удаляем запись…", async ct =>
                                {
                                    // Deletes only the history record. The family is refetched,
                                    // and if the caller is no longer owner, the family screen is
                                    // shown instead of the confirmation.
                                    await api.ChangeAccountAsync($"family/invitations/{Segment(id)}/record", HttpMethod.Delete, null, ct);
                                    Family? refreshedFamily = await api.GetFamilyAsync(ct);
                                    if (refreshedFamily?.Role != "owner") ShowFamily(refreshedFamily);
                                    else Render("Запись удалена", name, [new ActionItem("К приглашениям", LoadFamilyInvitations) { Primary = true }]);
                                }), LoadFamilyInvitations)));
                }
            }
            items.Add(new ActionItem("К семье", LoadFamily));
            Render("Приглашения и история", "История доступна владельцу семьи.", items);
        });

    /// <summary>
    /// Shows a confirmation first; the DELETE runs only after the confirm button, and back returns
    /// to the caller's screen.
    /// </summary>
    void CancelFamilyInvitation(string id, string name, Action back) =>
        Confirm("Отменить приглашение?",
            name + ". Ссылка перестанет работать, зарезервированное место освободится.",
            "Отменить приглашение", () => Run("Отменяем приглашение…", async ct =>
            {
                await api.ChangeAccountAsync($"family/invitations/{Segment(id)}", HttpMethod.Delete, null, ct);
                Render("Приглашение отменено", name, [new ActionItem("Назад", back) { Primary = true }]);
            }), back);

    /// <summary>
    /// Without access or a non-empty subscription URL, it throws before the QR request, and Run
    /// shows the message.
    /// </summary>
    void ShowSubscriptionKey() => Run("Загружаем QR-код…", async ct =>
    {
        string key = profile?.Subscription is { HasAccess: true, SubscriptionUrl.Length: > 0 } subscription
            ? subscription.SubscriptionUrl!
            : throw new VeldeRiaException("Ключ подписки недоступен.");
        var qr = await api.SubscriptionQrAsync(ct);
        Render("Ключ и QR-код", "Используйте для подключения на другом устройстве.", [
            new QrImage(qr),
            new ActionItem("Скопировать ключ", () => Copy(key)) { Primary = true },
            new ActionItem("Заменить ключ", () => Confirm("Заменить ключ подписки?", "Устройствам потребуется новый ключ.", "Заменить", () => Run("Заменяем ключ…", async ct =>
            {
                // After revoking, the VPN is disconnected and the profile refetched, so the home
                // screen reflects the new key.
                await api.ChangeAccountAsync("subscription/revoke", HttpMethod.Post, null, ct);
                await vpn.DisconnectAsync();
                profile = await api.GetProfileAsync(ct);
                ShowHome();
                view.SetStatus("Ключ заменён.", isError: false);
            }), ShowSubscriptionKey)),
            new ActionItem("Назад", ShowHome),
        ]);
    });

    /// <summary>
    /// The amount is computed when the user checks it: a server quote when a promo code is given,
    /// otherwise the local welcome discount.
    /// </summary>
    void ShowCheckout(Tariff tariff, bool renewal, bool referralOnly = false)
    {
        Render(renewal ? "Продление подписки" : "Покупка подписки", tariff.Label, [
            new Field("promo", "Промокод", "Необязательно", maxLength: 64),
            new ActionItem("Проверить сумму", () =>
            {
                string? promo = EmptyAsNull(view.Read("promo").Trim());
                Run("Считаем стоимость…", async ct =>
                {
                    decimal amount = tariff.Price;
                    // Referral data is fetched in both branches because its available balance
                    // decides the referral payment option later.
                    JsonElement referral = await api.AccountDataAsync("referrals", ct);
                    if (promo is not null)
                    {
                        // Серверный расчёт суммы включает только промокод, без приветственной скидки, чтобы не было двойного применения в клиенте.
                        JsonElement quote = await api.ChangeAccountAsync("promos/validate-discount", HttpMethod.Post,
                            new JsonObject { ["tariff_id"] = tariff.Id, ["code"] = promo }, ct);
                        // A missing total is an error rather than a fallback to the list price.
                        amount = AccountJson.Number(quote, "total") ?? throw new VeldeRiaException("Сумма оплаты недоступна.");
                    }
                    else if (AccountJson.Flag(referral, "welcome_discount_available"))
                    {
                        // Example: price 299 at 20% gives a discount of 59.80, rounded to kopecks
                        // with midpoints away from zero, so the amount becomes 239.20.
                        var discount = Math.Round(
                            amount * (AccountJson.Number(referral, "welcome_discount_percent") ?? 0) / 100m,
                            2, MidpointRounding.AwayFromZero);
                        amount -= discount;
                    }
                    ShowPaymentMethods(tariff, renewal, promo, amount, AccountJson.Number(AccountJson.Part(referral, "balance"), "available"), referralOnly);
                });
            })
            { Primary = true },
            new ActionItem("Назад к тарифам", () => LoadTariffs(renewal, referralOnly))
        ]);
    }

    /// <summary>
    /// Offers the payment paths for the computed amount; referralOnly hides the card and wallet
    /// paths and shows only the referral balance.
    /// </summary>
    void ShowPaymentMethods(Tariff tariff, bool renewal, string? promo, decimal amount, decimal? referralBalance, bool referralOnly = false)
    {
        Action back = () => ShowCheckout(tariff, renewal, referralOnly);
        string kind = renewal ? "renewal" : "tariff";
        var items = new List<ScreenItem>();
        if (!referralOnly)
            items.Add(new ActionItem("Перейти к оплате", () => Run("Создаём платёж…", ct => CreatePaymentAsync(
                "checkout",
                new JsonObject
                {
                    ["tariff_id"] = tariff.Id,
                    ["product_type"] = kind,
                    ["promo_code"] = promo
                },
                refresh: Refresh,
                back, ct)))
            { Primary = true });
        // Wallet purchases are limited to personal and family tariffs.
        if (!referralOnly && tariff.Type is "personal" or "family")
            items.Add(new ActionItem("Оплатить с баланса", () =>
            {
                // The request id is made once per tap, before confirmation, so repeating the
                // confirm button after a failure sends the same id.
                string requestId = Guid.NewGuid().ToString();
                Confirm("Оплатить с баланса?", Money(amount), "Оплатить", () =>
                    PayFromBalance("wallet/purchase", new JsonObject
                    {
                        ["tariff_id"] = tariff.Id,
                        ["promo_code"] = promo,
                        ["expected_amount"] = amount,
                        ["request_id"] = requestId
                    }, back), back);
            }));
        // Shown only when the referral balance is positive and covers the whole amount; for
        // example 200 against 239.20 hides it.
        if (tariff.Type is "personal" or "family" && referralBalance is > 0m && referralBalance >= amount)
            items.Add(new ActionItem("Оплатить реферальным балансом", () =>
                Confirm("Оплатить реферальным балансом?", Money(amount), "Оплатить", () =>
                    PayFromBalance("referrals/checkout", new JsonObject
                    {
                        ["tariff_id"] = tariff.Id,
                        ["promo_code"] = promo,
                        ["product_type"] = kind,
                        ["use_referral_balance"] = true
                    }, back), back)));
        else if (referralOnly)
            items.Add(new Paragraph("На реферальном балансе недостаточно средств. Доступно: " + Money(referralBalance)));
        items.Add(new ActionItem("Назад", back));
        Render("Способ оплаты", Join(tariff.Name, Money(amount)), items);
    }

    /// <summary>
    /// When TermsActionAsync returns false, the terms screen is already shown, so the VPN refresh
    /// is skipped.
    /// </summary>
    void PayFromBalance(string endpoint, JsonObject payload, Action back)
    {
        Run("Оплачиваем…", async ct =>
        {
            if (!await TermsActionAsync(async token => await api.ChangeAccountAsync(endpoint, HttpMethod.Post, payload, token), back, ct))
                return;
            await ShowVpnAsync(ct, refreshProfile: true);
            view.SetStatus("Подписка оплачена.", isError: false);
        });
    }

    /// <summary>
    /// Rows are materialised once, because both the count in the subtitle and the empty check use
    /// them.
    /// </summary>
    void LoadDevices() => Run("Загружаем устройства…", async ct =>
    {
        var rows = AccountJson.Rows(await api.AccountDataAsync("devices", ct)).ToArray();
        var items = new List<ScreenItem>();
        if (rows.Length == 0) items.Add(new Paragraph("Подключённых устройств пока нет."));
        foreach (var row in rows)
        {
            string name = AccountJson.Text(row, "device_name") ?? "Устройство";
            items.Add(new Heading(name));
            items.Add(new Paragraph(Join(AccountJson.Text(row, "platform"), Date(AccountJson.Text(row, "last_seen_at")))));
            if (AccountJson.Text(row, "id") is { } id)
                items.Add(new ActionItem("Убрать устройство", () => ConfirmRemoval(name, $"devices/{Segment(id)}", LoadDevices)));
        }
        // Buying more device places is offered only with an active subscription and is inserted at
        // the top.
        if (profile?.Subscription is { HasAccess: true })
            items.Insert(0, new ActionItem("Добавить место", () => ShowSlots(false)) { Primary = true });
        items.Add(new ActionItem("Обновить", LoadDevices));
        Render("Устройства", $"Подключено: {rows.Length}", items);
    });

    /// <summary>
    /// The refresh button is inserted after the empty check, so that check counts only payment
    /// rows.
    /// </summary>
    void LoadPayments() => Run("Загружаем платежи…", async ct =>
    {
        var items = new List<ScreenItem>();
        foreach (var row in AccountJson.Rows(await api.AccountDataAsync("payments", ct)))
        {
            items.Add(new Heading(Join(PaymentType(AccountJson.Text(row, "product_type")), Money(AccountJson.Number(row, "final_amount")))));
            items.Add(new Paragraph(Join(Date(AccountJson.Text(row, "created_at")), Status(AccountJson.Text(row, "status")))));
        }
        if (items.Count == 0) items.Add(new Paragraph("Платежей пока нет."));
        items.Insert(0, new ActionItem("Обновить", LoadPayments));
        Render("История оплат", null, items);
    });

    /// <summary>
    /// The auto-renewal toggle sends the inverse of the enabled flag shown on this screen.
    /// </summary>
    void LoadWallet() => Run("Загружаем баланс…", async ct =>
    {
        var wallet = await api.AccountDataAsync("wallet", ct);
        var renewal = AccountJson.Part(wallet, "auto_renewal");
        var items = new List<ScreenItem>
        {
            new Heading("Доступно: " + Money(AccountJson.Number(wallet, "balance"))),
            new ActionItem("Пополнить баланс", ShowTopup) { Primary = true },
            new ActionItem("Обновить баланс", LoadWallet),
            new Heading(AccountJson.Flag(renewal, "enabled") ? "Автопродление включено" : "Автопродление выключено"),
        };
        if (AccountJson.Text(renewal, "message") is { Length: > 0 } message) items.Add(new Paragraph(message));
        items.Add(new ActionItem(AccountJson.Flag(renewal, "enabled") ? "Отключить автопродление" : "Включить автопродление",
            () => ConfigureRenewal(!AccountJson.Flag(renewal, "enabled"))));
        foreach (var row in AccountJson.Rows(AccountJson.Part(wallet, "entries")))
            items.Add(new Paragraph(Join(Date(AccountJson.Text(row, "created_at")), AccountJson.Text(row, "description"), Money(AccountJson.Number(row, "amount")))));
        Render("Баланс и автопродление", null, items);
    });

    /// <summary>
    /// The range shown in the subtitle is enforced after parsing, inside Run.
    /// </summary>
    void ShowTopup()
    {
        Render("Пополнить баланс", "От 100 до 10 000 ₽", [
            new Field("amount", "Сумма в рублях", "Например, 500", maxLength: 10),
            new ActionItem("Перейти к оплате", () =>
            {
                string value = view.Read("amount");
                Run("Создаём платёж…", async ct =>
                {
                    decimal amount = ParseAmount(value);
                    // Amounts below 100 or above 10 000 are rejected before any request is made.
                    if (amount is < 100 or > 10000) throw new VeldeRiaException("Введите сумму от 100 до 10 000 ₽.");
                    await CreatePaymentAsync("wallet/topup", new JsonObject { ["amount"] = amount }, LoadWallet, ShowTopup, ct);
                });
            })
            { Primary = true },
            new ActionItem("Назад", LoadWallet)
        ]);
    }

    /// <summary>
    /// Enabling looks up the price of the profile's current tariff and sends it as max_amount;
    /// disabling sends null.
    /// </summary>
    void ConfigureRenewal(bool enable) => Run("Проверяем условия автопродления…", async ct =>
    {
        decimal? amount = null;
        if (enable)
        {
            Profile latest = await api.GetProfileAsync(ct);
            Tariff[] tariffs = await api.GetTariffsAsync(ct);
            // A subscription whose tariff is missing from the list, or no subscription, blocks
            // enabling.
            amount = tariffs.FirstOrDefault(t => t.Id == latest.Subscription?.TariffId)?.Price
                ?? throw new VeldeRiaException("Автопродление доступно для действующего личного или семейного тарифа.");
        }
        Confirm(enable ? "Включить автопродление?" : "Отключить автопродление?",
            enable ? "При продлении с баланса будет списано " + Money(amount) + "." : null,
            enable ? "Включить" : "Отключить", () => Run("Сохраняем…", async inner =>
            {
                // A terms refusal shows the terms screen, with the wallet screen as the way back.
                if (!await TermsActionAsync(async token => await api.ChangeAccountAsync("wallet/auto-renewal", HttpMethod.Put,
                        new JsonObject { ["enabled"] = enable, ["max_amount"] = amount }, token), LoadWallet, inner))
                    return;
                Render("Настройка сохранена", null, [new ActionItem("К балансу", LoadWallet) { Primary = true }]);
            }), LoadWallet);
    });

    /// <summary>
    /// Purchase and activation buttons stay first; each gift row adds its code-copy button only
    /// when the code is present.
    /// </summary>
    void LoadGifts() => Run("Загружаем подарки…", async ct =>
    {
        var items = new List<ScreenItem> { new ActionItem("Купить подарок", LoadGiftTariffs) { Primary = true }, new ActionItem("Активировать подарочный код", ShowRedeemGift) };
        foreach (var row in AccountJson.Rows(await api.AccountDataAsync("gifts", ct)))
        {
            items.Add(new Heading(AccountJson.Text(AccountJson.Part(row, "tariff"), "name") ?? "Подарок"));
            items.Add(new Paragraph(Join(Status(AccountJson.Text(row, "status")), Date(AccountJson.Text(row, "created_at")))));
            if (AccountJson.Text(row, "code") is { } code)
                items.Add(new ActionItem("Скопировать код", () => Copy(code)));
        }
        Render("Подарки", null, items);
    });

    /// <summary>
    /// Any tariff can be gifted; checkout sends the product type gift and returns to the gift
    /// screens.
    /// </summary>
    void LoadGiftTariffs() => Run("Загружаем тарифы…", async ct =>
    {
        var tariffs = await api.GetTariffsAsync(ct);
        var items = tariffs.Select(tariff => new ActionItem(tariff.Label, () =>
            Confirm("Купить подарок?", tariff.Label, "Перейти к оплате", () => Run("Создаём платёж…", inner =>
            CreatePaymentAsync("checkout", new JsonObject { ["tariff_id"] = tariff.Id, ["product_type"] = "gift" }, LoadGifts, LoadGiftTariffs, inner)),
            LoadGiftTariffs))).ToList();
        items.Add(new ActionItem("Назад", LoadGifts));
        Render("Тариф подарка", null, items);
    });

    /// <summary>
    /// On success, the VPN screen is reloaded with a fresh profile, because a redeemed gift can
    /// grant access.
    /// </summary>
    void ShowRedeemGift()
    {
        Render("Активировать подарок", null, [
            new Field("code", "Код", "Введите код подарка", maxLength: 64),
            new ActionItem("Активировать", () =>
            {
                string code = view.Read("code").Trim();
                Run("Активируем подарок…", async ct =>
                {
                    if (!await TermsActionAsync(async token =>
                        await api.ChangeAccountAsync("gifts/redeem", HttpMethod.Post, new JsonObject { ["code"] = code }, token),
                        ShowRedeemGift, ct))
                        return;
                    await ShowVpnAsync(ct, refreshProfile: true);
                });
            })
            { Primary = true },
            new ActionItem("Назад", LoadGifts)
        ]);
    }

    /// <summary>
    /// The public config and referral data are requested in parallel; if either fails, WhenAll
    /// throws and Run reports it.
    /// </summary>
    void LoadBonuses() =>
        Run("Проверяем доступные бонусы…", async ct =>
        {
            var configRequest = api.PublicConfigAsync(ct);
            var referralRequest = api.AccountDataAsync("referrals", ct);
            await Task.WhenAll(configRequest, referralRequest);
            var trial = AccountJson.Part(await configRequest, "trial");
            var referral = await referralRequest;
            var items = new List<ScreenItem>();
            if (profile?.User.TrialAvailable == true && AccountJson.Flag(trial, "enabled"))
            {
                items.Add(new Heading("Пробный доступ"));
                items.Add(new Paragraph(TrialDetails(trial)));
                items.Add(new ActionItem("Попробовать бесплатно", () => ShowTrial(back: LoadBonuses)) { Primary = true });
            }
            // The welcome discount section needs the available flag and a positive percent.
            if (AccountJson.Flag(referral, "welcome_discount_available")
                && AccountJson.Number(referral, "welcome_discount_percent") is { } discount
                && discount > 0)
            {
                bool renewal = profile?.Subscription is { CanRenew: true };
                items.Add(new Heading($"Приветственная скидка {discount:0.##}%"));
                items.Add(new Paragraph("Скидка учитывается при расчёте стоимости подписки без промокода."));
                items.Add(new ActionItem("Посмотреть тарифы", () => LoadTariffs(renewal, referralOnly: false)));
            }
            items.Add(new Heading("Приглашайте друзей"));
            items.Add(new Paragraph("Поделитесь персональной ссылкой и отслеживайте начисления в реферальной программе."));
            if (AccountJson.Number(AccountJson.Part(referral, "balance"), "available") is { } available && available > 0)
                items.Add(new Paragraph("Доступно на реферальном балансе: " + Money(available)));
            items.Add(new ActionItem("Реферальная программа", LoadReferrals));
            Render("Бонусы", null, items);
        });

    /// <summary>
    /// Referral data goes through ReadReferralsAsync so invite links are completed before the
    /// overview is drawn.
    /// </summary>
    void LoadReferrals() => Run("Загружаем реферальный кабинет…", async ct =>
        ShowReferralOverview(await ReadReferralsAsync(ct)));
    void ShowWithdrawal(decimal? minimum, decimal? available = null) =>
        Render("Вывести средства", minimum is null ? null : "Минимальная сумма: " + Money(minimum), [
            new Paragraph("Доступно к выводу: " + Money(available)),
            new ActionItem("На карту", () => ShowWithdrawalForm(minimum, phone: false, available)) { Primary = true },
            new ActionItem("По номеру телефона", () => ShowWithdrawalForm(minimum, phone: true, available)),
            new ActionItem("Назад", LoadReferrals)
        ]);

    /// <summary>
    /// The card number field is secret; the phone variant adds a bank field.
    /// </summary>
    void ShowWithdrawalForm(decimal? minimum, bool phone, decimal? available = null)
    {
        var items = new List<ScreenItem>
        {
            new Field("amount", "Сумма в рублях", "Введите сумму", maxLength: 12),
            new Field("number", phone ? "Номер телефона" : "Номер карты", "", maxLength: 24, secret: !phone)
        };
        if (phone) items.Add(new Field("bank", "Банк", "Введите название банка", maxLength: 100));
        items.Add(new ActionItem("Проверить заявку", () =>
        {
            // All inputs are read and trimmed at tap time; bank stays empty for card payouts.
            string raw = view.Read("amount"), number = view.Read("number").Trim(), bank = phone ? view.Read("bank").Trim() : "";
            // The synchronous lambda is wrapped in Run so parse and range errors appear as status
            // messages.
            Run("Проверяем…", _ =>
            {
                decimal amount = ParseAmount(raw);
                // Rejected when not positive, below the minimum, or above the available balance;
                // each bound applies only when known.
                if (amount <= 0 || minimum is { } low && amount < low || available is { } high && amount > high)
                    throw new VeldeRiaException("Проверьте сумму вывода.");
                Confirm("Отправить заявку на вывод?", Money(amount), "Отправить", () =>
                    Run("Отправляем заявку…", async ct =>
                    {
                        var body = new JsonObject { ["amount"] = amount, ["payout_method"] = phone ? "phone" : "card" };
                        // The number goes under a key that depends on the payout method.
                        body[phone ? "phone_number" : "card_number"] = number;
                        if (phone) body["bank_name"] = bank;
                        await api.ChangeAccountAsync("referrals/withdrawals", HttpMethod.Post, body, ct);
                        Render("Заявка отправлена", "После обработки статус появится в истории выплат.", [
                            new ActionItem("К реферальной программе", LoadReferrals) { Primary = true }
                        ]);
                    }), () => ShowWithdrawalForm(minimum, phone, available));
                return Task.CompletedTask;
            });
        })
        { Primary = true });
        items.Add(new ActionItem("Назад", () => ShowWithdrawal(minimum, available)));
        Render("Данные для выплаты", null, items);
    }

    /// <summary>
    /// The router subscription and the public catalog are fetched one after another; the current
    /// state is shown only when it is a JSON object.
    /// </summary>
    void LoadRouter() => Run("Загружаем данные роутера…", async ct =>
    {
        var current = await api.AccountDataAsync("router-subscription", ct);
        var catalog = AccountJson.Part(await api.PublicConfigAsync(ct), "router_catalog");
        var items = new List<ScreenItem>();
        if (current.ValueKind == JsonValueKind.Object)
        {
            items.Add(new Heading(AccountJson.Flag(current, "has_access") ? "Подписка роутера активна" : "Подписка роутера неактивна"));
            items.Add(new Paragraph(Join(Date(AccountJson.Text(current, "expires_at")), AccountJson.Text(current, "protocol_label"),
                AccountJson.Text(current, "traffic_used_gb") is { } traffic ? traffic + " ГБ" : null)));
        }
        // Each catalog period with a day count becomes a purchase button; the count is cast to
        // int, so 30.0 becomes 30.
        foreach (var period in AccountJson.Rows(AccountJson.Part(AccountJson.Part(catalog, "subscription"), "periods")))
            if (AccountJson.Number(period, "days") is { } days)
                items.Add(new ActionItem($"{days:0} дней · {Money(AccountJson.Number(period, "price"))}", () => ShowRouterCheckout((int)days)));
        items.Add(new Heading("Роутеры под заказ"));
        foreach (var product in AccountJson.Rows(AccountJson.Part(catalog, "products")))
            items.Add(new Paragraph(Join(AccountJson.Text(product, "public_name"), AccountJson.Text(product, "wifi"), Money(AccountJson.Number(product, "price")))));
        items.Add(new ActionItem("Связаться с поддержкой", ShowSupport));
        Render("VPN для роутера", null, items);
    });

    /// <summary>
    /// The quote sends the promo code escaped and possibly empty; checkout sends null for an empty
    /// code.
    /// </summary>
    void ShowRouterCheckout(int days)
    {
        Render("Подписка для роутера", $"{days} дней", [
            new Field("promo", "Промокод", "Необязательно", maxLength: 64),
            new ActionItem("Проверить стоимость", () =>
            {
                string promo = view.Read("promo").Trim();
                Run("Получаем стоимость…", async ct =>
                {
                    var quote = await api.AccountDataAsync($"router-subscription/quote?duration_days={days}&promo_code={Segment(promo)}", ct);
                    Confirm("Подписка для роутера", Join(days + " дней", Money(AccountJson.Number(quote, "final_amount"))), "Перейти к оплате",
                        () => Run("Создаём платёж…", ct => CreatePaymentAsync("router-subscription/checkout",
                            new JsonObject { ["duration_days"] = days, ["promo_code"] = EmptyAsNull(promo) },
                            LoadRouter, () => ShowRouterCheckout(days), ct)), () => ShowRouterCheckout(days));
                });
            })
            { Primary = true },
            new ActionItem("Назад", LoadRouter)
        ]);
    }

    void ShowSettings() => Render("Почта и пароль", profile?.User.Email ?? "Почта пока не привязана", [
        new ActionItem("Изменить почту и пароль", () => ShowCredentials(true)) { Primary = true },
        new ActionItem("Изменить пароль", () => ShowCredentials(false)),
        new ActionItem("Привязка Telegram", ShowTelegramLink)
    ]);

    /// <summary>
    /// The email field appears only when changing email; a null email leaves the address unchanged
    /// in the request.
    /// </summary>
    void ShowCredentials(bool changeEmail)
    {
        var items = new List<ScreenItem>();
        if (changeEmail) items.Add(new Field("email", "Электронная почта", profile?.User.Email ?? "email@example.ru", maxLength: 255, autocomplete: true));
        items.Add(new Field("password", "Новый пароль", "От 8 символов", maxLength: 128, secret: true));
        items.Add(new ActionItem("Сохранить", () =>
        {
            // Email is trimmed but the password is sent exactly as typed.
            string? email = changeEmail ? view.Read("email").Trim() : null;
            string password = view.Read("password");
            Run("Обновляем данные…", async ct =>
            {
                profile = await api.ChangeCredentialsAsync(email, password, ct);
                ShowSettings();
                view.SetStatus("Данные обновлены.", isError: false);
            });
        })
        { Primary = true });
        items.Add(new ActionItem("Назад", ShowSettings));
        Render(changeEmail ? "Изменить почту" : "Изменить пароль", null, items);
    }

    /// <summary>
    /// The link button appears only while no Telegram id is bound.
    /// </summary>
    void ShowTelegramLink()
    {
        Render("Привязка Telegram", profile?.User.TelegramId is null ? "Подтвердите привязку в боте VeldeRia." : "Telegram уже привязан.",
            profile?.User.TelegramId is null
                ? [new ActionItem("Продолжить в Telegram", () => Run("Готовим привязку…", LinkTelegramAsync, canCancel: true)) { Primary = true }]
                : []);
    }

    /// <summary>
    /// Asks the server for a link ticket. If it is not approved at once, the bot is opened and the
    /// ticket polled until approved or expired, and the profile is then refetched.
    /// </summary>
    async Task LinkTelegramAsync(CancellationToken ct)
    {
        var ticket = await api.ChangeAccountAsync("telegram-link", HttpMethod.Post, null, ct);
        // An approved ticket skips the bot step entirely.
        if (AccountJson.Text(ticket, "status") != "approved")
        {
            // The ticket needs a token, an HTTPS bot link on the t.me host and a parsable expiry;
            // otherwise nothing is opened.
            if (AccountJson.Text(ticket, "token") is not { } token
                || !VeldeRiaApi.TryHttps(AccountJson.Text(ticket, "bot_url"), out var link)
                || link.Host != "t.me" || !DateTimeOffset.TryParse(AccountJson.Text(ticket, "expires_at"), out var expiry))
                throw new VeldeRiaException("Ссылка привязки недоступна.");
            view.Open(link);
            view.SetStatus("Подтвердите привязку в боте и вернитесь в приложение.", isError: false);
            // Polls every 2 seconds. Expiry, or any status other than pending or approved, ends
            // with an error; cancellation stops the delay.
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                if (DateTimeOffset.UtcNow >= expiry) throw new VeldeRiaException("Срок подтверждения истёк.");
                string status = AccountJson.Text(await api.AccountDataAsync($"telegram-link/{Segment(token)}", ct), "status") ?? "";
                if (status == "approved") break;
                if (status != "pending") throw new VeldeRiaException("Привязка не подтверждена.");
            }
        }
        profile = await api.GetProfileAsync(ct);
        ShowTelegramLink();
    }

    /// <summary>
    /// A context header with client version and platform is prepended to the message, so the
    /// message field's limit is reduced by the header length.
    /// </summary>
    void ShowSupport()
    {
        string context = "Приложение: VeldeRia " + AppUpdates.ClientVersion + "\nПлатформа: " + platform + "\n\n";
        // These live in the closure of one rendered screen, so retries from that screen share
        // them, and reopening the screen starts fresh.
        string? attemptedSubject = null;
        string? attemptedMessage = null;
        string requestId = Guid.NewGuid().ToString("D");
        Render("Помощь", null, [
            new Field("subject", "Тема", "О чём вопрос?", maxLength: 255),
            new Field("message", "Сообщение", "Опишите проблему", maxLength: 4000 - context.Length, multiline: true),
            new ActionItem("Отправить обращение", () =>
            {
                string subject = view.Read("subject").Trim(), message = view.Read("message").Trim();
                Run("Отправляем…", async ct =>
                {
                    if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(message))
                        throw new VeldeRiaException("Укажите тему и опишите проблему.");
                    if (subject.Length < 3)
                        throw new VeldeRiaException("Тема обращения должна содержать не менее 3 символов.");
                    // Example: a 60-character header allows at most 3940 message characters.
                    if (subject.Length > 255 || message.Length > 4000 - context.Length)
                        throw new VeldeRiaException("Сократите тему или текст обращения.");
                    // Повтор после сетевой ошибки использует тот же идентификатор, чтобы сервер не создал дубль.
                    if (attemptedSubject != subject || attemptedMessage != message)
                    {
                        requestId = Guid.NewGuid().ToString("D");
                        attemptedSubject = subject;
                        attemptedMessage = message;
                    }
                    var result = await api.ChangeAccountAsync("support", HttpMethod.Post, new JsonObject
                    {
                        ["subject"] = subject,
                        ["body"] = context + message,
                        ["request_id"] = requestId
                    }, ct);
                    Render("Обращение зарегистрировано", "Номер: " + AccountJson.Text(result, "id"), [
                        new Paragraph("Обращение сохранено. Уведомление поддержки отправляется отдельно; подтверждения доставки пока нет. Контакты для ответа берутся из вашего аккаунта."),
                        new ActionItem("Вернуться к VPN", SelectVpn) { Primary = true }
                    ]);
                });
            })
            { Primary = true },
            new ActionItem("Поддержка в Telegram", () => Run("Открываем поддержку…", async ct =>
            {
                // Only an HTTPS link on the t.me host from the public config is opened.
                if (VeldeRiaApi.TryHttps(AccountJson.Text(await api.PublicConfigAsync(ct), "support_url"), out var link)
                    && link.Host == "t.me") Open(link);
                else throw new VeldeRiaException("Ссылка поддержки недоступна.");
            }))
        ]);
    }

    /// <summary>
    /// The overload without arguments returns to the VPN screen.
    /// </summary>
    void ShowTrial() => ShowTrial(back: SelectVpn);

    /// <summary>
    /// Trial availability is checked from the public config before the confirmation; back is used
    /// both for the confirm screen and the terms screen.
    /// </summary>
    void ShowTrial(Action back) => Run("Проверяем пробный доступ…", async ct =>
    {
        var trial = AccountJson.Part(await api.PublicConfigAsync(ct), "trial");
        if (!AccountJson.Flag(trial, "enabled")) throw new VeldeRiaException("Пробный доступ сейчас недоступен.");
        Confirm("Активировать пробный доступ?", TrialDetails(trial), "Активировать", () => Run("Активируем…",
            async inner =>
            {
                if (!await TermsActionAsync(
                    async token => await api.ChangeAccountAsync("trial", HttpMethod.Post, null, token),
                    () => ShowTrial(back), inner))
                    return;
                await ShowVpnAsync(inner, refreshProfile: true);
            }), back);
    });

    /// <summary>
    /// Example: days 7 and traffic 10 gives "Срок в днях: 7 · 10 ГБ"; unlimited traffic replaces
    /// the gigabyte part.
    /// </summary>
    static string TrialDetails(JsonElement trial) => Join(
        AccountJson.Text(trial, "days") is { } days ? "Срок в днях: " + days : null,
        AccountJson.Flag(trial, "unlimited_traffic") ? "Без ограничения трафика" : AccountJson.Text(trial, "traffic_gb") is { } traffic ? traffic + " ГБ" : null);

    /// <summary>
    /// Serves both family slots and personal device places; familySlots picks the route, the scope
    /// and the back screen.
    /// </summary>
    void ShowSlots(bool familySlots)
    {
        Action back = familySlots ? LoadFamily : LoadDevices;
        Render(familySlots ? "Места в семье" : "Места для устройств", null, new ScreenItem[]
        {
            new ChoiceItem("slots", "Количество мест", ["1", "2", "3"]),
            new Field("promo", "Промокод", "Необязательно", maxLength: 64),
            new ActionItem("Рассчитать стоимость", () =>
            {
                // The choice index is zero-based, so the first option means 1 slot.
                int count = view.SelectedIndex("slots") + 1;
                string promo = view.Read("promo").Trim();
                string route = familySlots ? "family-slots" : "device-limit";
                Run("Получаем стоимость…", async ct =>
                {
                    // Device quotes add scope=me, and the checkout body mirrors it.
                    var quote = await api.AccountDataAsync($"{route}/quote?slots={count}{(familySlots ? "" : "&scope=me")}&promo_code={Segment(promo)}", ct);
                    Confirm("Добавить места?", Join("Количество: " + count, Money(AccountJson.Number(quote, "final_amount"))), "Перейти к оплате",
                        () => Run("Создаём платёж…", async ct =>
                        {
                            var body = new JsonObject { ["slots"] = count, ["promo_code"] = EmptyAsNull(promo) };
                            if (!familySlots) body["scope"] = "me";
                            await CreatePaymentAsync(route + "/checkout", body, back, () => ShowSlots(familySlots), ct);
                        }), () => ShowSlots(familySlots));
                });
            })
            { Primary = true },
            new ActionItem("Назад", back)
        });
    }

    /// <summary>
    /// Shared confirmation for removing a device or family member through a DELETE to the given
    /// endpoint.
    /// </summary>
    void ConfirmRemoval(string name, string endpoint, Action back)
    {
        Confirm("Убрать доступ?", name, "Подтвердить", () => Run("Обновляем доступ…", async ct =>
        {
            await api.ChangeAccountAsync(endpoint, HttpMethod.Delete, null, ct);
            Render("Доступ удалён", name, [new ActionItem("Назад", back) { Primary = true }]);
        }), back);
    }

    /// <summary>
    /// Creates a payment and opens its HTTPS page. The result is captured by assignment inside the
    /// lambda, because TermsActionAsync only reports success.
    /// </summary>
    async Task CreatePaymentAsync(string endpoint, JsonObject payload, Action refresh, Action back, CancellationToken ct)
    {
        JsonElement result = default;
        // A terms refusal has already shown the terms screen, so nothing else is rendered.
        if (!await TermsActionAsync(async token => result = await api.ChangeAccountAsync(endpoint, HttpMethod.Post, payload, token), back, ct))
            return;
        if (!VeldeRiaApi.TryHttps(AccountJson.Text(result, "payment_url"), out var url)) throw new VeldeRiaException("Сервис не вернул ссылку оплаты.");
        Render("Оплата", "После оплаты вернитесь в приложение и проверьте статус.", [
            new ActionItem("Открыть платёжную страницу", () => Open(url)) { Primary = true },
            new ActionItem("Обновить", refresh)
        ]);
        // The payment screen is rendered before the page opens, so it is there when the user
        // returns.
        Open(url);
    }

    /// <summary>
    /// Returns true after the action succeeds. A 403 whose message mentions terms shows the terms
    /// screen and returns false; every other error propagates to Run.
    /// </summary>
    async Task<bool> TermsActionAsync(Func<CancellationToken, Task> action, Action back, CancellationToken ct)
    {
        try
        {
            await action(ct);
            return true;
        }
        catch (VeldeRiaException error) when (error.StatusCode == HttpStatusCode.Forbidden
            && error.Message.Contains("услов", StringComparison.OrdinalIgnoreCase))
        {
            ShowRequiredTerms(back);
            return false;
        }
    }

    /// <summary>
    /// After acceptance, Continue returns to the screen that hit the refusal; the user repeats the
    /// action from there.
    /// </summary>
    void ShowRequiredTerms(Action back)
    {
        Render("Условия сервиса", null, [
            new ActionItem("Прочитать документы", () => ShowDocuments(() => ShowRequiredTerms(back))),
            new ActionItem("Принять условия", () => Run("Сохраняем согласие…", async ct =>
            {
                await EnsureTermsCurrentAsync(ct);
                await api.AcceptTermsAsync(ct);
                Render("Условия приняты", null, [new ActionItem("Продолжить", back) { Primary = true }]);
            })) { Primary = true },
            new ActionItem("Назад", back)
        ]);
    }

    /// <summary>
    /// Fails unless every document version in the public config equals LegalVersion, so acceptance
    /// is never sent for documents this client cannot show.
    /// </summary>
    async Task EnsureTermsCurrentAsync(CancellationToken ct)
    {
        var config = await api.PublicConfigAsync(ct);
        if (LegalDocuments.Any(doc => AccountJson.Text(config, doc.VersionKey) != LegalVersion))
            throw new VeldeRiaException("Документы сервиса обновились. Установите свежую версию приложения.");
    }

    void ShowDocuments(Action back)
    {
        var items = LegalDocuments.Select(doc => new ActionItem(doc.Title, () => ShowDocument(doc.File, doc.Title, back))).ToList<ScreenItem>();
        items.Add(new ActionItem("Назад", back));
        Render("Документы сервиса", null, items);
    }

    /// <summary>
    /// Reads the markdown document embedded in this assembly; a missing resource throws
    /// InvalidOperationException.
    /// </summary>
    void ShowDocument(string file, string title, Action back)
    {
        using var stream = typeof(AccountFlow).Assembly.GetManifestResourceStream($"VeldeRia.Legal.{file}.md")
            ?? throw new InvalidOperationException("Документ отсутствует в сборке.");
        using var reader = new StreamReader(stream);
        var items = new List<ScreenItem> { new ActionItem("К документам", () => ShowDocuments(back)) };
        foreach (var rawLine in reader.ReadToEnd().Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0) continue;
            // Клиент не имеет отдельного Markdown-рендерера: заменяем типовой синтаксис читаемым текстом.
            line = System.Text.RegularExpressions.Regex.Replace(line, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)").Replace("**", "");
            // Markdown links become "text (url)" and bold markers are removed; lines starting with
            // # become headings with the hashes and spaces stripped.
            items.Add(line.StartsWith('#') ? new Heading(line.TrimStart('#', ' ')) : new Paragraph(line));
        }
        Render(title, null, items);
    }

    void ShowAdministration() => Render("Управление сервисом", null, [
        new ActionItem("Промокоды", () => LoadAdminList("Промокоды", "promos", "code")),
        new ActionItem("Реферальные программы", () => LoadAdminList("Реферальные программы", "referral-programs", "name")),
        new ActionItem("Заявки на выплаты", () => LoadAdminList("Заявки на выплаты", "referral-withdrawals", "id"))
    ]);

    /// <summary>
    /// Only promo rows with an id get an enable or disable toggle; other sections are read-only
    /// lists.
    /// </summary>
    void LoadAdminList(string title, string section, string label) => Run("Загружаем данные…", async ct =>
    {
        var items = new List<ScreenItem> { new ActionItem("Назад", ShowAdministration) };
        foreach (var row in AccountJson.Rows(await api.AdminDataAsync(section, ct)))
        {
            string name = AccountJson.Text(row, label) ?? "Запись";
            items.Add(new Paragraph(Join(name, Status(AccountJson.Text(row, "status")), Date(AccountJson.Text(row, "created_at")))));
            if (section == "promos" && AccountJson.Text(row, "id") is { } id)
            {
                bool enable = !AccountJson.Flag(row, "is_active");
                string action = enable ? "Включить" : "Выключить";
                Action back = () => LoadAdminList(title, section, label);
                items.Add(new ActionItem(action, () => Confirm(action + " промокод?", name, action, () => Run("Сохраняем промокод…", async inner =>
                {
                    await api.AdminChangeAsync($"promos/{Segment(id)}", HttpMethod.Patch, new JsonObject { ["is_active"] = enable }, inner);
                    Render("Промокод обновлён", name, [new ActionItem("К промокодам", back) { Primary = true }]);
                }), back)));
            }
        }
        // One item means only the back button, so there are no records.
        if (items.Count == 1) items.Add(new Paragraph("Записей пока нет."));
        Render(title, null, items);
    });

    /// <summary>
    /// Every confirmation has the action as its primary button plus a back button.
    /// </summary>
    void Confirm(string title, string? subtitle, string button, Action action, Action back) =>
        Render(title, subtitle, [new ActionItem(button, action) { Primary = true }, new ActionItem("Назад", back)]);

    void Copy(string text)
    {
        view.CopyText(text);
        view.SetStatus("Скопировано.", isError: false);
    }

    /// <summary>
    /// Escapes user and server text before it is put into a URL path or query.
    /// </summary>
    static string Segment(string text) => Uri.EscapeDataString(text);
    static string? EmptyAsNull(string text) => text.Length == 0 ? null : text;
    /// <summary>
    /// Example: 239.2 becomes "239,2 ₽", 1000 becomes "1000 ₽", and null becomes "—".
    /// </summary>
    static string Money(decimal? amount) => amount is { } value ? value.ToString("0.##", Ru) + " ₽" : "—";
    /// <summary>
    /// Unparsable or missing dates return null, so Join drops them.
    /// </summary>
    static string? Date(string? value) => DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("d MMM yyyy, HH:mm", Ru) : null;
    /// <summary>
    /// Null, empty and whitespace parts are skipped, so no separators are doubled.
    /// </summary>
    static string Join(params string?[] values) => string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Accepts a comma or a dot as the separator but no sign, spaces or thousands grouping: "500,5"
    /// parses, "1 000" and "12.345" are rejected.
    /// </summary>
    static decimal ParseAmount(string raw)
    {
        if (!decimal.TryParse(raw.Trim().Replace(',', '.'),
            NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)
            || decimal.Round(value, 2) != value)
            throw new VeldeRiaException("Введите сумму с точностью до копеек.");
        return value;
    }

    static string PaymentType(string? type) => type switch
    {
        "tariff" => "Подписка", "renewal" => "Продление", "gift" => "Подарок",
        "wallet_topup" => "Пополнение баланса", "router_subscription" => "VPN для роутера",
        "device_limit" => "Места для устройств", "family_slots" => "Места в семье", _ => "Платёж"
    };

    /// <summary>
    /// Matched case-insensitively; unknown statuses are shown as sent.
    /// </summary>
    static string? Status(string? status) => status?.ToLowerInvariant() switch
    {
        "confirmed" or "paid" => "Оплачено", "pending" => "Ожидает подтверждения",
        "cancelled" or "canceled" => "Отменён", "chargebacked" => "Возврат", "active" => "Активен",
        "redeemed" => "Активирован", "approved" => "Одобрен", "rejected" => "Отклонён", _ => status
    };

    /// <summary>
    /// Fills in missing or non-HTTPS invite links from a validated referral code; otherwise the
    /// data is returned unchanged.
    /// </summary>
    async Task<JsonElement> ReadReferralsAsync(CancellationToken ct)
    {
        var data = await api.AccountDataAsync("referrals", ct);
        string? code = AccountJson.Text(data, "code");
        // Codes must be 3 to 64 ASCII letters, digits, hyphens or underscores before they are put
        // into a link.
        if (code is not { Length: >= 3 and <= 64 } || !code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            return data;
        // Серверное поле может отсутствовать или содержать несовместимый URL: клиент строит только канонический HTTPS-адрес.
        var copy = JsonNode.Parse(data.GetRawText())!.AsObject();
        if (!VeldeRiaApi.TryHttps(AccountJson.Text(data, "site_link"), out _))
            copy["site_link"] = VeldeRiaApi.Site.AbsoluteUri + "?ref=" + Uri.EscapeDataString(code);
        if (!VeldeRiaApi.TryHttps(AccountJson.Text(data, "bot_link"), out _))
            try
            {
                var bot = await api.GetBotLinkAsync(ct);
                copy["bot_link"] = bot.AbsoluteUri + "?start=ref_" + Uri.EscapeDataString(code);
            }
            catch (Exception error) when (error is VeldeRiaException or HttpRequestException) { }
        // A failed bot-link lookup is ignored, so the bot link may still be missing and
        // ShowReferralLinks offers only the site link.
        return JsonSerializer.SerializeToElement(copy);
    }

    static string Percent(decimal? value) => value is { } percent ? percent.ToString("0.##", Ru) + "%" : "—";

    /// <summary>
    /// Draws the balance, tier progress and withdrawal state from one referral payload, which the
    /// sub-screens reuse without refetching.
    /// </summary>
    void ShowReferralOverview(JsonElement data)
    {
        var balance = AccountJson.Part(data, "balance");
        decimal available = AccountJson.Number(balance, "available") ?? 0m;
        var minimum = AccountJson.Number(data, "withdrawal_min_amount");
        decimal paid = AccountJson.Number(data, "paid") ?? 0m;
        // Example with tier thresholds 0, 5 and 10 and 7 paid friends: next is 10, lower is 5,
        // progress is (7-5)*100/5 = 40%, and 3 friends remain.
        var tiers = AccountJson.Rows(AccountJson.Part(data, "tiers")).OrderBy(t => AccountJson.Number(t, "threshold") ?? 0m).ToArray();
        var next = tiers.FirstOrDefault(t => AccountJson.Number(t, "threshold") is { } threshold && threshold > paid);
        var items = new List<ScreenItem>
        {
            new InfoCard("Реферальный баланс", Money(available), "Доступно для оплаты VPN или вывода", true),
            new ActionItem("Пригласить друзей", () => ShowReferralLinks(data)) { Primary = true },
            new InfoGrid(
            [
                new InfoCard("Приглашено", (AccountJson.Number(data, "invited") ?? 0).ToString("0", Ru)),
                new InfoCard("Оплатили", paid.ToString("0", Ru)),
                new InfoCard("Заработано", Money(AccountJson.Number(balance, "earned")))
            ], true),
            new InfoCard("Ваш уровень", AccountJson.Text(data, "level") ?? "Участник",
                Percent(AccountJson.Number(data, "first_commission_percent")) + " с первой оплаты · " +
                Percent(AccountJson.Number(data, "repeat_commission_percent") ?? AccountJson.Number(data, "commission_percent")) + " с последующих")
        };
        if (next.ValueKind == JsonValueKind.Object)
        {
            decimal lower = AccountJson.Number(tiers.LastOrDefault(t => (AccountJson.Number(t, "threshold") ?? 0m) <= paid), "threshold") ?? 0m;
            decimal upper = AccountJson.Number(next, "threshold") ?? paid;
            // Math.Max keeps the divisor at least 1 even when two tiers share a threshold.
            decimal progress = Math.Clamp((paid - lower) * 100m / Math.Max(1, upper - lower), 0m, 100m);
            items.Add(new InfoCard("Следующий уровень · " + AccountJson.Text(next, "name"),
                $"Ещё {upper - paid:0} оплативших друзей", $"Прогресс уровня: {progress:0}%"));
        }
        else if (tiers.Length != 0) items.Add(new Paragraph("Достигнут максимальный уровень программы."));
        if (available > 0) items.Add(new ActionItem("Оплатить VPN реферальным балансом", () => LoadTariffs(profile?.Subscription?.CanRenew == true, referralOnly: true)));
        items.Add(new Paragraph("Минимум для вывода: " + Money(minimum)));
        // Withdrawal needs a positive balance that meets the minimum, if one is set; otherwise the
        // shortfall is shown.
        if (available > 0 && (minimum is not { } low || available >= low))
            items.Add(new ActionItem("Вывести средства", () => ShowWithdrawal(minimum, available)));
        else if (minimum is { } min && available < min)
            items.Add(new Paragraph("До вывода не хватает " + Money(min - available) + "."));
        items.Add(new ActionItem("Условия и уровни программы", () => ShowReferralRules(data)));
        items.Add(new ActionItem("Движение баланса и выплаты", () => ShowReferralHistory(data)));
        items.Add(new ActionItem("Рейтинг участников", () => ShowReferralLeaderboard(data)));
        items.Add(new ActionItem("Уведомления о начислениях и выплатах", () => ShowReferralNotifications(data)));
        if (AccountJson.Rows(AccountJson.Part(data, "partner_programs")).Any())
            items.Add(new ActionItem("Мои партнёрские программы", () => ShowPartnerPrograms(data)));
        items.Add(new ActionItem("Обновить данные", LoadReferrals));
        Render("Реферальная программа", "Приглашайте друзей и получайте вознаграждение.", items);
    }

    /// <summary>
    /// Marks the tier whose name equals the current level; threshold 0 is labelled as the starting
    /// tier.
    /// </summary>
    void ShowReferralRules(JsonElement data)
    {
        var items = new List<ScreenItem> { new Paragraph("Чем больше приглашённых друзей оплатили подписку, тем выше ваш уровень и процент вознаграждения.") };
        foreach (var tier in AccountJson.Rows(AccountJson.Part(data, "tiers")).OrderBy(t => AccountJson.Number(t, "threshold") ?? 0m))
        {
            decimal threshold = AccountJson.Number(tier, "threshold") ?? 0m;
            items.Add(new InfoCard(
                Join(AccountJson.Text(tier, "name"), AccountJson.Text(tier, "name") == AccountJson.Text(data, "level") ? "Ваш уровень" : null),
                Percent(AccountJson.Number(tier, "first_percent")) + " / " + Percent(AccountJson.Number(tier, "repeat_percent")),
                (threshold == 0 ? "Стартовый уровень" : $"От {threshold:0} оплативших друзей") + "\nПервая оплата / последующие оплаты"));
        }
        items.Add(new Heading("Как начисляется вознаграждение"));
        items.Add(new Paragraph("• Друг получает скидку " + Percent(AccountJson.Number(data, "welcome_discount_percent")) + " на первый платёж.\n• Вознаграждение считается от полной цены до скидки приглашённого.\n• Участвуют покупка и продление личной или семейной подписки.\n• Роутеры, дополнительные услуги и подарки в программе не участвуют.\n• Акции и промокоды не суммируются: применяется самая большая доступная скидка."));
        items.Add(new ActionItem("Пригласить друзей", () => ShowReferralLinks(data)) { Primary = true });
        ReferralBack(items, data);
        Render("Условия программы", "Уровень определяется числом оплативших друзей.", items);
    }

    /// <summary>
    /// Only HTTPS site and bot links are offered; with two links, a choice decides which one is
    /// shared.
    /// </summary>
    void ShowReferralLinks(JsonElement data)
    {
        var items = new List<ScreenItem>();
        var links = new List<(string Label, Uri Url)>();
        if (VeldeRiaApi.TryHttps(AccountJson.Text(data, "site_link"), out var site)) links.Add(("Сайт", site));
        if (VeldeRiaApi.TryHttps(AccountJson.Text(data, "bot_link"), out var bot)) links.Add(("Telegram", bot));
        if (links.Count == 0) items.Add(new Paragraph("Реферальные ссылки пока недоступны. Обновите данные."));
        else
        {
            if (links.Count > 1) items.Add(new ChoiceItem("referral-channel", "Ссылка для друга", links.Select(link => link.Label).ToArray()));
            else items.Add(new Paragraph("Регистрация друга: " + links[0].Label));
            // Read at tap time and clamped, so an out-of-range selection still picks a valid link.
            Uri SelectedLink() => links[links.Count == 1 ? 0 : Math.Clamp(view.SelectedIndex("referral-channel"), 0, links.Count - 1)].Url;
            if (view.SupportsNativeShare)
                items.Add(new ActionItem("Поделиться", () => view.Share(SelectedLink())) { Primary = true });
            items.Add(new ActionItem("Скопировать ссылку", () => Copy(SelectedLink().AbsoluteUri), !view.SupportsNativeShare));
        }
        ReferralBack(items, data);
        Render("Пригласить друзей", "Приглашение будет учтено, когда друг зарегистрируется по вашей ссылке.", items);
    }

    /// <summary>
    /// Adds nothing unless the value is a valid HTTPS link.
    /// </summary>
    void AddReferralLink(List<ScreenItem> items, string label, string description, string? value)
    {
        if (!VeldeRiaApi.TryHttps(value, out var url)) return;
        items.Add(new Heading(label));
        items.Add(new Paragraph(description + "\n" + url.AbsoluteUri));
        items.Add(new ActionItem("Скопировать · " + label, () => Copy(url.AbsoluteUri)));
        items.Add(new ActionItem("Поделиться · " + label, () => view.Share(url)));
    }

    void ShowReferralHistory(JsonElement data)
    {
        var balance = AccountJson.Part(data, "balance");
        var items = new List<ScreenItem>
        {
            new InfoGrid(
            [
                new InfoCard("Всего заработано", Money(AccountJson.Number(balance, "earned"))),
                new InfoCard("Потрачено на VPN", Money(AccountJson.Number(balance, "spent"))),
                new InfoCard("Выплачено", Money(AccountJson.Number(balance, "withdrawn"))),
                new InfoCard("Ожидает выплаты", Money(AccountJson.Number(balance, "pending_withdrawal")))
            ]),
            new Heading("История заявок на вывод")
        };
        var rows = AccountJson.Rows(AccountJson.Part(data, "withdrawals")).ToArray();
        if (rows.Length == 0) items.Add(new Paragraph("Заявок на вывод пока нет."));
        // Known withdrawal statuses get their own texts; others fall back to the shared mapping or
        // a neutral text.
        foreach (var row in rows)
            items.Add(new InfoCard(Money(AccountJson.Number(row, "amount")), AccountJson.Text(row, "status") switch
            {
                "pending" => "На рассмотрении", "paid" => "Выплачено", "rejected" => "Отклонено", _ => Status(AccountJson.Text(row, "status")) ?? "Статус уточняется"
            }, Join(Date(AccountJson.Text(row, "created_at")), AccountJson.Text(row, "payout_method") == "phone" ? "По номеру телефона" : "На карту",
                AccountJson.Text(row, "destination_masked"), AccountJson.Text(row, "destination_bank"), AccountJson.Text(row, "note"),
                AccountJson.Text(row, "processed_at") is { } processed ? "Обработано: " + Date(processed) : null)));
        ReferralBack(items, data);
        Render("Баланс и выплаты", "Заявки резервируют сумму: она учитывается отдельно от доступного баланса.", items);
    }

    void ShowReferralLeaderboard(JsonElement data)
    {
        var items = new List<ScreenItem>();
        foreach (var row in AccountJson.Rows(AccountJson.Part(data, "leaderboard")))
            items.Add(new InfoCard("#" + AccountJson.Text(row, "rank") + (AccountJson.Flag(row, "is_current_user") ? " · Вы" : ""),
                AccountJson.Text(row, "display_name") ?? "Участник",
                $"Приглашено: {AccountJson.Number(row, "invited") ?? 0:0} · Оплатили: {AccountJson.Number(row, "paid") ?? 0:0}",
                AccountJson.Flag(row, "is_current_user")));
        if (items.Count == 0) items.Add(new Paragraph("Рейтинг появится после первых приглашений."));
        ReferralBack(items, data);
        Render("Рейтинг участников", "Сортировка по числу приглашённых, затем — оплативших друзей.", items);
    }

    void ShowReferralNotifications(JsonElement data)
    {
        var pref = AccountJson.Part(data, "notification_preferences");
        var items = new List<ScreenItem> { new Paragraph("Начисления и изменения статусов выплат приходят в Telegram. Для получения сообщений Telegram должен быть привязан к аккаунту.") };
        foreach (var option in new (string Key, string Title)[] { ("referrals", "Начисления за приглашённых"), ("withdrawals", "Статусы выплат") })
        {
            // A preference counts as enabled unless it is explicitly false, including when the
            // object or key is missing.
            bool enabled = pref.ValueKind != JsonValueKind.Object || !pref.TryGetProperty(option.Key, out var value) || value.ValueKind != JsonValueKind.False;
            items.Add(new ActionItem(option.Title + (enabled ? " · Включены" : " · Выключены"), () => Run("Сохраняем настройку…", async ct =>
            { await api.UpdateNotificationAsync(option.Key, !enabled, ct); ShowReferralNotifications(await ReadReferralsAsync(ct)); })));
        }
        ReferralBack(items, data);
        Render("Уведомления рефералов", null, items);
    }

    void ShowPartnerPrograms(JsonElement data)
    {
        var items = new List<ScreenItem>();
        foreach (var row in AccountJson.Rows(AccountJson.Part(data, "partner_programs")))
        {
            items.Add(new InfoCard(AccountJson.Text(row, "name") ?? AccountJson.Text(row, "code") ?? "Партнёрская программа",
                Percent(AccountJson.Number(row, "commission_percent")),
                AccountJson.Flag(row, "is_active") ? "Программа активна" : "Программа неактивна"));
            items.Add(new InfoGrid(
            [
                new InfoCard("Приглашено / оплатили", $"{AccountJson.Number(row, "invited") ?? 0:0} / {AccountJson.Number(row, "paid_users") ?? 0:0}"),
                new InfoCard("Заработано", Money(AccountJson.Number(row, "earned"))),
                new InfoCard("Выплачено", Money(AccountJson.Number(row, "withdrawn"))),
                new InfoCard("К выплате", Money(AccountJson.Number(row, "payable")))
            ]));
            AddReferralLink(items, "Ссылка программы на сайт", "", AccountJson.Text(row, "site_link"));
            AddReferralLink(items, "Ссылка программы в Telegram", "", AccountJson.Text(row, "bot_link"));
        }
        ReferralBack(items, data);
        Render("Партнёрские программы", null, items);
    }

    void ReferralBack(List<ScreenItem> items, JsonElement data) => items.Add(new ActionItem("К реферальному кабинету", () => ShowReferralOverview(data)));

    /// <summary>
    /// The restricted server is tied to the admin role alone, not to subscription access.
    /// </summary>
    bool CanListRestrictedServer => profile?.User.Role == "admin";

    /// <summary>
    /// The status must report available as true, or the screen is not drawn.
    /// </summary>
    void ShowRestricted() => Run("Загружаем тестовый сервер…", async ct =>
    {
        restrictedStatus = await api.GetOpenFluxStatusAsync(ct);
        if (restrictedStatus["available"]?.GetValue<bool>() != true)
            throw new VeldeRiaException("Тестовый режим доступен только администратору.");
        RenderRestricted();
    });

    void RenderRestricted()
    {
        bool active = vpn.ActiveName == RestrictedName;
        // Traffic below one gigabyte is shown in megabytes, so 524288000 bytes becomes 500,00 МБ.
        long bytes = restrictedStatus?["traffic_used_bytes"]?.GetValue<long>() ?? 0;
        Render("Обход белых списков", active ? "VPN подключён" : "VPN отключён", new ScreenItem[]
        {
            new InfoCard("Тестовый доступ администратора", "Отдельный сервер OpenFlux",
                "Изолированный сервис на шведской ноде. Доступность в ограниченной сети зависит от оператора."),
            new ServerList("restricted-server", [new("Швеция · OpenFlux", "Обход белых списков", active, null)], 0, null),
            new InfoCard("Трафик тестового режима", (bytes < 1073741824 ? bytes / 1048576.0 : bytes / 1073741824.0)
                .ToString("N2", Ru) + (bytes < 1073741824 ? " МБ" : " ГБ"),
                "Отдельный учёт трафика OpenFlux."),
            new ActionItem(active ? "Отключить VPN" : "Подключить",
                active ? () => Run("Отключаем VPN…", async _ => { await vpn.DisconnectAsync(); RenderRestricted(); })
                : ConnectRestricted) { Primary = true },
            new Paragraph("Перед поездкой подготовьте подключение при доступном интернете: приложение сохранит защищённый профиль на устройстве."),
            new ActionItem("Обновить данные", ShowRestricted),
        });
        refreshConnectionScreen = RenderRestricted;
    }

    void ConnectRestricted() => Run("Готовим подключение для ограниченной сети…", async ct =>
    {
        await ConnectRestrictedAsync(ct);
        RenderRestricted();
    }, true);

    /// <summary>
    /// Fetches the restricted profile for this device, downloads its subscription, picks the
    /// Swedish VLESS-over-XHTTP node, caches everything and connects under RestrictedName.
    /// </summary>
    async Task ConnectRestrictedAsync(CancellationToken ct)
    {
        var flux = await api.GetOpenFluxProfileAsync(deviceId, ct);
        // Only the subscription URL from the profile data is taken; the subscription object exists
        // so the normal download path can be reused.
        var openFluxSubscription = new Subscription(true, "OpenFlux", null, 0, 3, 0, "openflux", null, flux.Data["subscription_url"]!.GetValue<string>());
        var response = await api.DownloadSubscriptionAsync(openFluxSubscription, deviceId, platform, ct);
        var nodes = await vpn.ReadNodesAsync(response.Text, ct, response.Routing);
        // The node is chosen by name, protocol and transport together; any mismatch fails rather
        // than connecting another node.
        var sweden = nodes.FirstOrDefault(n => n.Name.Contains("Шве", StringComparison.OrdinalIgnoreCase)
            && n.Outbound["protocol"]?.GetValue<string>() == "vless"
            && n.Outbound["streamSettings"]?["network"]?.GetValue<string>() == "xhttp");
        if (sweden is null) throw new VeldeRiaException("В подписке нет шведского сервера XHTTP. Обновите список серверов.");
        // The cache is written before connecting and stamped with the session fingerprint, so an
        // offline connect works only for the same account and device.
        if (restrictedStore is not null)
            restrictedStore.Write(new JsonObject { ["kind"] = "admin-openflux-v1", ["session"] = SessionFingerprint(),
                ["subscription"] = response.Text, ["routing"] = response.Routing,
                ["profile"] = flux.Data.DeepClone() }.ToJsonString());
        await vpn.ConnectAsync(sweden with { Name = RestrictedName, OpenFlux = flux }, ct);
    }

    /// <summary>
    /// Returns the cache only when its kind, session fingerprint and profile all check out;
    /// unreadable JSON gives null instead of an exception.
    /// </summary>
    JsonObject? ReadRestrictedCache()
    {
        try
        {
            string? raw = restrictedStore?.Read();
            if (raw is null) return null;
            JsonObject cache = JsonNode.Parse(raw)!.AsObject();
            if (cache["kind"]?.GetValue<string>() != "admin-openflux-v1"
                || cache["session"]?.GetValue<string>() != SessionFingerprint()
                || cache["profile"] is not JsonObject rawProfile || !new OpenFluxProfile(rawProfile).IsValid) return null;
            return cache;
        }
        catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// SHA-256 of the token and device id in hex ties the cache to both without storing the token
    /// itself. Without a live token, the stored one is used.
    /// </summary>
    string SessionFingerprint()
    {
        string token = api.SessionToken ?? sessionStore?.Read() ?? "";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(token + ":" + deviceId)));
    }

    /// <summary>
    /// Connects from the cache first, with no API call, so the tunnel comes up before the profile
    /// request.
    /// </summary>
    void ConnectRestrictedOffline() => Run("Подключаемся в ограниченной сети…", async ct =>
    {
        var cache = ReadRestrictedCache() ?? throw new VeldeRiaException("Сначала подготовьте профиль при доступном интернете.");
        // Кэш привязан к одному аккаунту: сначала локально восстанавливаем его сессию, затем проверяем её у API.
        if (api.SessionToken is null) { string? savedToken = sessionStore?.Read(); if (savedToken is not null) api.RestoreSession(savedToken); }
        // The cached subscription text and routing are parsed exactly as a fresh download would
        // be.
        var nodes = await vpn.ReadNodesAsync(cache["subscription"]!.GetValue<string>(), ct, cache["routing"]?.GetValue<string>());
        var sweden = nodes.FirstOrDefault(n => n.Name.Contains("Шве", StringComparison.OrdinalIgnoreCase)
            && n.Outbound["protocol"]?.GetValue<string>() == "vless"
            && n.Outbound["streamSettings"]?["network"]?.GetValue<string>() == "xhttp");
        if (sweden is null) throw new VeldeRiaException("Сохранённый профиль сервера не найден. Обновите его при доступном интернете.");
        await vpn.ConnectAsync(sweden with { Name = RestrictedName, OpenFlux = new OpenFluxProfile(cache["profile"]!.AsObject()) }, ct);
        // The profile is fetched only after the tunnel is up, presumably through the restricted
        // connection; failure leaves the VPN connected and Run reports the error.
        profile = await api.GetProfileAsync(ct);
        await EnterCabinetAsync(ct);
    }, true);
}
