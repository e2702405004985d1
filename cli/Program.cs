/*
 * Runs the console program on a single UiLoop thread while a background thread reads standard
 * input. It keeps a device id in a file and wires the view, flow, engine and update checker
 * together. Typed lines are posted to the loop and queued, and Drain runs them one at a time
 * whenever neither the flow nor an update command is busy. Quit, or the end of input, stops the
 * loop, and Run then returns.
 */
using VeldeRia;
using VeldeRia.Cli;

// The console start: the real flow, API, engine and update checker on one thread, with stdin read
// on another. Commands wait while the flow is busy, except cancel.
var loop = new UiLoop();
// Makes the loop the current context on the main thread before Run starts draining it.
SynchronizationContext.SetSynchronizationContext(loop);
string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldeRia");
Directory.CreateDirectory(data);
string deviceFile = Path.Combine(data, "device-id");
// Made once and read back on later starts, so the id stays the same; Trim drops whitespace around
// it.
if (!File.Exists(deviceFile)) File.WriteAllText(deviceFile, Guid.NewGuid().ToString("N"));
string deviceId = File.ReadAllText(deviceFile).Trim();

using var api = new VeldeRiaApi();
var view = new ConsoleView(Console.Out, loop, data);
var engine = new XrayEngine();
using var flow = new AccountFlow(api, view, engine, deviceId, "linux",
    new FileSessionStore(Path.Combine(data, "session")), new FileSessionStore(Path.Combine(data, "restricted")));
using var updates = new AppUpdates("linux-x64", AppUpdates.ClientVersion, Path.Combine(data, "updates"));
view.Flow = flow;

string? shownMessage = null, shownNotes = null;
updates.Changed += () =>
{
    // The assignment inside the line records what was printed, so a Changed event with the same
    // Message or Notes prints nothing again.
    if (updates.Message != shownMessage) Console.WriteLine("  Обновление: " + (shownMessage = updates.Message));
    if (updates.Notes.Length > 0 && updates.Notes != shownNotes) Console.WriteLine("  " + (shownNotes = updates.Notes));
};

var waiting = new Queue<string>();
// Update and install don't make the view busy, so this flag holds later lines back while they
// await.
bool working = false;
// Posting keeps Drain from running inside the SetBusy call that raised Idle.
view.Idle += () => loop.Post(Drain);

async void Drain()
{
    // If a command makes the view busy, the remaining lines wait in the queue until Idle posts
    // Drain again.
    while (!view.Busy && !working && waiting.TryDequeue(out var line))
    {
        switch (line.Trim())
        {
            case "quit":
                flow.Dispose();
                await engine.DisconnectAsync();
                // Completing ends Run's loop; work posted after this is dropped.
                loop.Complete();
                return;
            case "update":
                working = true;
                try { await updates.CheckAsync(manual: true, CancellationToken.None); }
                finally { working = false; }
                break;
            case "install":
                working = true;
                try { Console.WriteLine("  Пакет проверен: " + await updates.GetVerifiedPackageAsync(CancellationToken.None)); }
                catch (Exception error) { view.SetStatus(error.Message, isError: true); }
                finally { working = false; }
                break;
            default:
                view.Execute(line);
                break;
        }
    }
}

// Queued before Run, so the flow starts as the loop's first work.
loop.Post(flow.Start);
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        loop.Post(() =>
        {
            // Cancel skips the queue so it can reach a flow that is busy.
            if (line.Trim() == "cancel") view.Execute(line);
            else { waiting.Enqueue(line); Drain(); }
        });
    // End of input queues quit behind any lines still waiting.
    loop.Post(() => { waiting.Enqueue("quit"); Drain(); });
}) { IsBackground = true }.Start();
// Blocks the main thread until quit completes the loop; the using declarations then dispose the
// update checker, flow and API.
loop.Run();
