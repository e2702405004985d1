/*
 * Renders each screen as text and turns typed lines into calls on what that screen showed. Render
 * keeps the items it printed and clears the typed field values and picks. Execute and Pick then
 * look up action numbers, field ids and list ids in those kept items, so every command acts on the
 * last screen rendered. SetBusy reports the busy state and raises Idle when it ends, and Dispatch
 * hands work to the UiLoop, so callbacks run on the loop's thread in the order they were posted.
 */
namespace VeldeRia.Cli;

/// <summary>
/// Prints each screen and takes the typed commands: N presses action N, id=text fills a field,
/// id:N picks entry N of a choice or server list, menu lists the navigation, mN opens entry N,
/// cancel cancels the running action.
/// </summary>
public sealed class ConsoleView(TextWriter output, UiLoop loop, string directory) : IAccountView
{
    /// <summary>
    /// Text typed as id=text since the last Render, keyed by field id; Read gives an empty string
    /// for any id never typed.
    /// </summary>
    readonly Dictionary<string, string> fields = [];
    /// <summary>
    /// Zero-based indices picked with id:N since the last Render; SelectedIndex uses these before
    /// an item's InitialIndex.
    /// </summary>
    readonly Dictionary<string, int> picks = [];
    /// <summary>
    /// Items of the screen last rendered; numbered actions, field ids and pick targets are all
    /// resolved against this list, so a command typed after a new Render acts on the new screen.
    /// </summary>
    IReadOnlyList<ScreenItem> items = [];
    IReadOnlyList<ActionItem> navigation = [];
    /// <summary>
    /// Title of the current navigation entry; the menu listing marks the entry whose Text equals it
    /// with "&lt;".
    /// </summary>
    string? activeNavigation;

    public AccountFlow? Flow { get; set; }
    public bool Busy { get; private set; }
    /// <summary>Raised when the busy state ends, so that waiting commands can run.</summary>
    public event Action? Idle;
    public bool SupportsNativeShare => false;

    public void Render(string title, string? subtitle, IReadOnlyList<ScreenItem> items)
    {
        this.items = items;
        // Clearing on each Render keeps values typed for an earlier screen from carrying over,
        // even when the new screen reuses the same id.
        fields.Clear();
        picks.Clear();
        output.WriteLine();
        output.WriteLine($"=== {title} ===");
        if (subtitle is not null) output.WriteLine(subtitle);
        // Only ActionItems are counted, so for items [Heading, action A, Field, action B] A prints
        // as 1 and B as 2, the same order Execute gets from OfType<ActionItem>.
        int action = 0;
        foreach (var item in items)
        {
            switch (item)
            {
                case ActionItem button:
                    output.WriteLine($"  {++action}. {button.Text}{(button.Primary ? " *" : "")}{(button.IsExternal ? " ↗" : "")}");
                    break;
                case Field field:
                    output.WriteLine($"  {field.Id}= {field.Label}{(field.Placeholder.Length > 0 ? $" ({field.Placeholder})" : "")}{(field.Secret ? " [скрыто]" : "")}");
                    break;
                case ChoiceItem choice:
                    output.WriteLine($"  {choice.Label}:");
                    for (int i = 0; i < choice.Options.Count; i++)
                        output.WriteLine($"    {choice.Id}:{i + 1} {choice.Options[i]}{(i == choice.InitialIndex ? " <" : "")}");
                    break;
                case ServerList list:
                    for (int i = 0; i < list.Rows.Count; i++)
                    {
                        var row = list.Rows[i];
                        output.WriteLine($"    {list.Id}:{i + 1} {row.Name} [{row.CountryCode}] {row.Detail}{(row.LatencyLabel is { } latency ? " · " + latency : "")}{(i == list.InitialIndex ? " <" : "")}");
                    }
                    break;
                case Heading heading:
                    output.WriteLine("## " + heading.Text);
                    break;
                case Paragraph paragraph:
                    // Continuation lines of a multi-line paragraph get the same two-space indent
                    // as the first.
                    output.WriteLine("  " + paragraph.Text.Replace("\n", "\n  "));
                    break;
                case InfoCard card:
                    Card(card);
                    break;
                case InfoGrid grid:
                    // The grid's Highlighted flag marks every card in it; a card's own flag also
                    // marks it (see Card).
                    foreach (var card in grid.Cards) Card(card, grid.Highlighted);
                    break;
                case QrImage qr:
                    // Every QR image is written to the same qr.png, so a screen with two images
                    // leaves only the last one on disk.
                    string path = Path.Combine(directory, "qr.png");
                    Directory.CreateDirectory(directory);
                    File.WriteAllBytes(path, qr.Png);
                    output.WriteLine("  QR-код сохранён: " + path);
                    break;
            }
        }
    }

    void Card(InfoCard card, bool highlighted = false)
    {
        output.WriteLine($"  {(card.Highlighted || highlighted ? "* " : "")}{card.Title}: {card.Value}");
        if (card.Detail is not null) output.WriteLine("    " + card.Detail.Replace("\n", "\n    "));
    }

    public void SetStatus(string text, bool isError) => output.WriteLine((isError ? "! " : "· ") + text);

    public void SetBusy(bool busy, bool allowCancel = false)
    {
        Busy = busy;
        // Only the end of busy raises Idle; becoming busy just prints the marker.
        if (busy) output.WriteLine(allowCancel ? "… (cancel — отменить)" : "…");
        else Idle?.Invoke();
    }

    public void SetNavigation(IReadOnlyList<ActionItem> items) => navigation = items;

    public void SetActiveNavigation(string title) => activeNavigation = title;

    public string Read(string id) => fields.GetValueOrDefault(id, "");

    /// <summary>
    /// Lookup order is the typed pick, then the first ChoiceItem with this id, then the first
    /// ServerList; -1 when nothing on the screen has the id.
    /// </summary>
    public int SelectedIndex(string id) => picks.TryGetValue(id, out int index) ? index
        : items.OfType<ChoiceItem>().FirstOrDefault(choice => choice.Id == id)?.InitialIndex
          ?? items.OfType<ServerList>().FirstOrDefault(list => list.Id == id)?.InitialIndex ?? -1;

    public void Open(Uri url) => output.WriteLine("  Открыть: " + url.AbsoluteUri);

    public void Share(Uri url) => output.WriteLine("  Поделиться: " + url.AbsoluteUri);

    public void CopyText(string text) => output.WriteLine("  В буфер обмена: " + text);

    /// <summary>
    /// The action is queued behind work already posted, even when called on the loop thread.
    /// </summary>
    public void Dispatch(Action action) => loop.Post(action);

    /// <summary>Runs one typed command; update, install and quit belong to the program.</summary>
    public void Execute(string line)
    {
        line = line.Trim();
        // Found before the empty check for the branches below: "=" wins when it comes before any
        // ":", so "a=b:1" sets field a to "b:1", while "a:1=x" tries a pick and fails because
        // "1=x" is not a number.
        int equals = line.IndexOf('='), colon = line.IndexOf(':');
        if (line.Length == 0) return;
        // The stdin thread in Program sends cancel straight here, so it can reach the flow while
        // the view is busy.
        if (line == "cancel") Flow?.Cancel();
        else if (line == "menu")
        {
            for (int i = 0; i < navigation.Count; i++)
            {
                var entry = navigation[i];
                if (entry.Section is { } section) output.WriteLine("# " + section);
                output.WriteLine($"  m{i + 1}. {entry.Text}{(entry.Text == activeNavigation ? " <" : "")}{(entry.IsExternal ? " ↗" : "")}");
            }
            // Navigation stays empty until SetNavigation gives entries.
            if (navigation.Count == 0) output.WriteLine("  Меню появится после входа.");
        }
        else if (line.StartsWith('m') && int.TryParse(line[1..], out int entryNumber))
        {
            // Entries are numbered from 1. A line such as "mode=x" fails the number parse above
            // and falls through to the field branch.
            if (entryNumber >= 1 && entryNumber <= navigation.Count) navigation[entryNumber - 1].Run();
            else SetStatus("Нет такого пункта меню.", isError: true);
        }
        else if (int.TryParse(line, out int number))
        {
            // Rebuilt on each command from the current items, in the same order Render numbered
            // them.
            var actions = items.OfType<ActionItem>().ToList();
            if (number >= 1 && number <= actions.Count) actions[number - 1].Run();
            else SetStatus("Нет такого действия.", isError: true);
        }
        else if (equals > 0 && (colon < 0 || equals < colon))
        {
            // The id is everything before the first '='; the text after it is kept as typed,
            // including any further '=' signs.
            string id = line[..equals];
            if (items.OfType<Field>().Any(field => field.Id == id)) fields[id] = line[(equals + 1)..];
            else SetStatus($"На экране нет поля {id}.", isError: true);
        }
        else if (colon > 0 && int.TryParse(line[(colon + 1)..], out int entry)) Pick(line[..colon], entry - 1);
        else SetStatus("Команды: N, id=текст, id:N, menu, mN, cancel, update, install, quit.", isError: true);
    }

    void Pick(string id, int index)
    {
        var choice = items.OfType<ChoiceItem>().FirstOrDefault(item => item.Id == id);
        var list = items.OfType<ServerList>().FirstOrDefault(item => item.Id == id);
        // Count is 0 when no choice or list has this id, so any entry is refused; "srv:3" on a
        // two-row list gives index 2, which is also refused.
        int count = choice?.Options.Count ?? list?.Rows.Count ?? 0;
        if (index < 0 || index >= count)
        {
            SetStatus($"Нет такого варианта в {id}.", isError: true);
            return;
        }
        // Stored for choices and lists alike, but only a ServerList is told about the change
        // below, with the zero-based index.
        picks[id] = index;
        output.WriteLine("  Выбрано: " + (choice?.Options[index] ?? list!.Rows[index].Name));
        list?.SelectionChanged?.Invoke(index);
    }
}
