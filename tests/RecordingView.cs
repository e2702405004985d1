using VeldeRia.Cli;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using VeldeRia.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldeRia.Tests;

/// <summary>The stand-in service, started in this process once per run.</summary>
static class Service
{
    public const string Password = "password123";
    static readonly Task<WebApplication> Started = StandIn.StartAsync();

    public static void Ensure() => Started.Wait();

    static readonly HttpClient Http = new() { BaseAddress = new("https://vpn-service.example/") };

    /// <summary>Marks the payment whose page the view opened last as paid, through the stand-in-only route.</summary>
    public static void Pay(RecordingView app) =>
        Http.PostAsync($"stub/payments/{app.Opened[^1].Segments[^1]}/paid", null).Result.EnsureSuccessStatusCode();

    public static void Credit(string email, decimal amount) => Http.PostAsync("stub/referrals/credit",
        JsonContent.Create(new { email, amount })).Result.EnsureSuccessStatusCode();

    /// <summary>Buys the tariff through the flow and pays it.</summary>
    public static void Buy(RecordingView app, string tariff)
    {
        app.Open("Тарифы и промокоды");
        app.Press(tariff);
        app.Press("Проверить сумму");
        app.Press("Перейти к оплате");
        Pay(app);
        app.Press("Обновить");
    }

    public static string NewEmail() => $"user-{Guid.NewGuid():N}@example.ru";

    /// <summary>Registers an account through the client's own API.</summary>
    public static string NewAccount()
    {
        Ensure();
        using var api = new VeldeRiaApi();
        string email = NewEmail();
        api.RegisterAsync(email, Password, CancellationToken.None).Wait();
        return email;
    }
}

/// <summary>
/// Runs AccountFlow with the real VeldeRiaApi, XrayEngine and FileSessionStores on a UiLoop thread, as
/// the console program does; records the screens, fills fields, presses actions by their text and
/// waits for the flow to be idle.
/// </summary>
sealed class RecordingView : IAccountView, IDisposable
{
    readonly UiLoop loop = new();
    readonly Dictionary<string, string> fields = [];
    readonly Dictionary<string, int> picks = [];
    readonly string directory = Directory.CreateTempSubdirectory().FullName;
    bool busy, cancellable;

    public VeldeRiaApi Api { get; private set; } = null!;
    public XrayEngine Engine { get; } = new();
    public FileSessionStore Session { get; }
    public FileSessionStore Restricted { get; }
    public string DeviceId { get; } = Guid.NewGuid().ToString("N");
    public AccountFlow Flow { get; private set; } = null!;
    public List<(string Title, IReadOnlyList<ScreenItem> Items)> Screens { get; } = [];
    public string[] Titles => Screens.Select(screen => screen.Title).ToArray();
    public string? Subtitle { get; private set; }
    public IReadOnlyList<ScreenItem> Items { get; private set; } = [];
    public IReadOnlyList<ActionItem> Navigation { get; private set; } = [];
    public List<(string Text, bool IsError)> Statuses { get; } = [];
    public List<Uri> Opened { get; } = [];
    public List<string> Copied { get; } = [];
    public bool SupportsNativeShare => false;
    public string Title => Screens[^1].Title;
    public string? Error => Statuses.LastOrDefault(status => status.IsError).Text;

    public RecordingView(string? email = null, string password = Service.Password)
    {
        Service.Ensure();
        Session = new(Path.Combine(directory, "session"));
        Restricted = new(Path.Combine(directory, "restricted"));
        new Thread(loop.Run) { IsBackground = true }.Start();
        Start();
        if (email is null) return;
        Fill("email", email);
        Fill("password", password);
        Press("Войти по email");
    }

    /// <summary>
    /// Starts a new flow and API on the same stores and engine, as the program's next start does;
    /// with cancel, cancels the first action at once where the view is allowed to.
    /// </summary>
    public void Start(bool cancel = false)
    {
        On(() => Flow?.Dispose());
        Api?.Dispose();
        Api = new VeldeRiaApi();
        Flow = new AccountFlow(Api, this, Engine, DeviceId, "linux", Session, Restricted);
        Act(() => { Flow.Start(); if (cancel && busy && cancellable) Flow.Cancel(); });
    }

    public void Fill(string id, string text) => fields[id] = text;

    public void Pick(string id, int index)
    {
        picks[id] = index;
        On(() => Items.OfType<ServerList>().FirstOrDefault(list => list.Id == id)?.SelectionChanged?.Invoke(index));
    }

    public void Press(string text) => Act(Find(Items.OfType<ActionItem>(), text).Run);

    public void Open(string text) => Act(Find(Navigation, text).Run);

    /// <summary>Every text on the current screen, one string per item or row.</summary>
    public IEnumerable<string> Texts => Items.SelectMany(item => item switch
    {
        ActionItem button => [button.Text],
        Paragraph paragraph => [paragraph.Text],
        Heading heading => [heading.Text],
        InfoCard card => [$"{card.Title}: {card.Value} {card.Detail}"],
        InfoGrid grid => grid.Cards.Select(card => $"{card.Title}: {card.Value} {card.Detail}"),
        ServerList list => list.Rows.Select(row => $"{row.Name} [{row.CountryCode}] {row.Detail} {row.LatencyLabel}"),
        ChoiceItem choice => choice.Options,
        _ => []
    });

    public T Get<T>() => Items.OfType<T>().Single();

    ActionItem Find(IEnumerable<ActionItem> actions, string text) => actions.FirstOrDefault(action => action.Text == text)
        ?? throw new InvalidOperationException($"No \"{text}\" on {Title}: {string.Join(", ", Texts)}");

    /// <summary>Presses the action without waiting for the flow to finish it.</summary>
    public void Begin(string text) => On(Find(Items.OfType<ActionItem>(), text).Run);

    /// <summary>Runs the action on the flow's thread and waits until the flow is idle again.</summary>
    public void Act(Action action)
    {
        On(action);
        WaitIdle();
    }

    public void WaitIdle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (On(() => busy))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The flow stayed busy on " + Title);
            Thread.Sleep(20);
        }
    }

    public T On<T>(Func<T> function)
    {
        var result = new TaskCompletionSource<T>();
        loop.Post(() =>
        {
            try { result.SetResult(function()); }
            catch (Exception error) { result.SetException(error); }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    public void On(Action action) => On(() => { action(); return 0; });

    public void Render(string title, string? subtitle, IReadOnlyList<ScreenItem> items)
    {
        (Subtitle, Items) = (subtitle, items);
        Screens.Add((title, items));
        fields.Clear();
        picks.Clear();
    }

    public void SetStatus(string text, bool isError) => Statuses.Add((text, isError));
    public void SetBusy(bool busy, bool allowCancel = false) => (this.busy, cancellable) = (busy, allowCancel);
    public void SetNavigation(IReadOnlyList<ActionItem> items) => Navigation = items;
    public void SetActiveNavigation(string title) { }
    public string Read(string id) => fields.GetValueOrDefault(id, "");

    public int SelectedIndex(string id) => picks.TryGetValue(id, out int index) ? index
        : Items.OfType<ChoiceItem>().FirstOrDefault(choice => choice.Id == id)?.InitialIndex
          ?? Items.OfType<ServerList>().FirstOrDefault(list => list.Id == id)?.InitialIndex ?? -1;

    void IAccountView.Open(Uri url) => Opened.Add(url);
    public void Share(Uri url) => Opened.Add(url);
    public void CopyText(string text) => Copied.Add(text);
    public void Dispatch(Action action) => loop.Post(action);

    public void Dispose()
    {
        On(() => Flow.Dispose());
        Engine.DisconnectAsync().Wait();
        Api.Dispose();
        loop.Complete();
    }
}
