/*
 * Starts a bundled carrier executable and sends it one JSON configuration line on standard input:
 * the profile's specs and secret, a loopback listen address, and a user and password. It waits for
 * one JSON line with "ready": true on standard output. After that, a background loop keeps reading
 * output until the process ends. Prepare rewrites a VpnNode so traffic reaches the carrier's
 * loopback SOCKS listener, and adds an authenticated inbound SOCKS listener on ApplicationPort.
 * Dispose closes standard input, waits two seconds, then kills the process.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;

namespace VeldeRia;

/// <summary>
/// Lifecycle of the bundled OpenFlux carrier.
/// A random loopback input password is delivered through standard input, never through argv.
/// </summary>
public sealed class OpenFluxWorker : IDisposable
{
    private readonly Process process;
    private readonly bool nativeExit;
    /// <summary>
    /// 24 random bytes become a 48-character hex password, made fresh for each instance and shared
    /// by the carrier listener, the SOCKS outbound and the application inbound.
    /// </summary>
    private readonly string password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    private readonly int port = FreePort();
    /// <summary>
    /// 0 until Dispose sets it to 1 with Interlocked.Exchange; read with Volatile.Read.
    /// </summary>
    private int disposed;

    public event Action? Stopped;
    public bool IsRunning
    {
        get
        {
            if (Volatile.Read(ref disposed) != 0) return false;
            // HasExited throws InvalidOperationException when no process is attached, for example
            // after Dispose, which counts as not running.
            try { return !process.HasExited; }
            catch (InvalidOperationException) { return false; }
        }
    }

    /// <summary>
    /// Interactive traffic enters here, while unrelated applications keep their own network path.
    /// </summary>
    public IWebProxy ApplicationProxy { get; }
    public int ApplicationPort { get; } = FreePort();

    private OpenFluxWorker(string path, bool nativeExit)
    {
        this.nativeExit = nativeExit;
        // These credentials match the "application" inbound account that Prepare adds.
        ApplicationProxy = new WebProxy($"socks5://127.0.0.1:{ApplicationPort}") { Credentials = new NetworkCredential("velderia", password) };
        process = new Process { StartInfo = new(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        } };
        process.StartInfo.Environment.Remove("VELDERIA_OPENFLUX_DIAGNOSTICS");
        process.EnableRaisingEvents = true;
        // Stopped is raised only when the process exits before Dispose has begun.
        process.Exited += (_, _) => { if (Volatile.Read(ref disposed) == 0) Stopped?.Invoke(); };
    }

    public static async Task<OpenFluxWorker> StartAsync(string path, OpenFluxProfile profile, CancellationToken ct, string? protectionSocket = null)
    {
        if (!profile.IsValid) throw new VeldeRiaException("Профиль ограниченной сети устарел. Обновите его при доступном интернете.");
        if (!File.Exists(path)) throw new VeldeRiaException("В этой сборке отсутствует компонент ограниченных сетей.");
        // A missing or null native_exit value means false.
        var worker = new OpenFluxWorker(path, profile.Data["native_exit"]?.GetValue<bool>() ?? false);
        try
        {
            worker.process.Start();
            worker.process.BeginErrorReadLine();
            var request = new JsonObject
            {
                ["role"] = "client",
                ["specs"] = profile.Data["specs"]!.DeepClone(),
                ["secret"] = profile.Data["secret"]!.GetValue<string>(),
                ["listen"] = $"127.0.0.1:{worker.port}",
                ["username"] = "velderia",
                ["password"] = worker.password
            };
            if (protectionSocket is not null) request["protect_socket"] = protectionSocket;
            await worker.process.StandardInput.WriteLineAsync(request.ToJsonString().AsMemory(), ct).ConfigureAwait(false);
            await worker.process.StandardInput.FlushAsync(ct).ConfigureAwait(false);
            // The 50-second limit is linked to ct. A timeout maps to the user-facing error below.
            // A cancellation by the caller goes through the general catch unchanged.
            using var readyCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readyCancel.CancelAfter(TimeSpan.FromSeconds(50));
            var ready = await worker.process.StandardOutput.ReadLineAsync(readyCancel.Token).ConfigureAwait(false);
            // End of stream (null), a false or missing "ready" value, or invalid JSON all fail.
            // Invalid JSON throws from Parse and reaches the general catch.
            if (ready is null || JsonNode.Parse(ready)?["ready"]?.GetValue<bool>() != true)
                throw new VeldeRiaException("Транспорт ограниченной сети не ответил. Попробуйте повторить подключение.");
            // Deliberately not awaited; it ends on its own when output closes.
            _ = worker.DrainAsync();
            return worker;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            worker.Dispose();
            throw new VeldeRiaException("Не удалось установить связь в ограниченной сети. Этот оператор может блокировать транспорт.");
        }
        catch
        {
            worker.Dispose();
            throw;
        }
    }

    private async Task DrainAsync()
    {
        try
        {
            // The loop ends at end of stream or once the worker is disposed or has exited.
            while (IsRunning && await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is not null)
            {
            }
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException or IOException)
        {
        }
    }

    public VpnNode Prepare(VpnNode node)
    {
        // The clone leaves the caller's node unchanged.
        JsonObject directOutbound = node.Outbound.DeepClone().AsObject();
        if (!nativeExit && directOutbound["streamSettings"]?["xhttpSettings"] is not JsonObject)
            throw new VeldeRiaException("Для этого транспорта нужен сервер XHTTP.");
        // With nativeExit true, Outbound becomes the carrier SOCKS hop and FluxSocks is null. With
        // false, Outbound stays the cloned original and FluxSocks holds the carrier hop.
        var connected = node with
        {
            Outbound = nativeExit ? SocksOutbound(port) : directOutbound,
            OpenFlux = null,
            NativeOpenFlux = nativeExit,
            FluxSocks = nativeExit ? null : SocksOutbound(port)
        };
        // UDP is off, so only TCP traffic from ApplicationProxy is accepted on this inbound.
        connected = connected with { ApplicationSocks = new()
        {
            ["tag"] = "application",
            ["protocol"] = "socks",
            ["listen"] = "127.0.0.1",
            ["port"] = ApplicationPort,
            ["settings"] = new JsonObject { ["auth"] = "password", ["udp"] = false, ["accounts"] = new JsonArray(new JsonObject { ["user"] = "velderia", ["pass"] = password }) }
        } };
        return connected;
    }

    private JsonObject SocksOutbound(int listenPort) => new()
    {
        ["tag"] = "openflux-carrier",
        ["protocol"] = "socks",
        ["settings"] = new JsonObject { ["servers"] = new JsonArray(new JsonObject
        {
            ["address"] = "127.0.0.1",
            ["port"] = listenPort,
            ["users"] = new JsonArray(new JsonObject { ["user"] = "velderia", ["pass"] = password })
        }) }
    };

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free port. The listener is stopped before the number is
        // used.
        try { listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose()
    {
        // Only the first call continues; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try
        {
            if (!process.HasExited)
            {
                // Closing standard input lets the carrier see end of input. It gets 2000 ms to
                // exit before Kill.
                process.StandardInput.Close();
                if (!process.WaitForExit(2000)) process.Kill();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
        }
        finally
        {
            // Runs even when the shutdown steps above throw one of the swallowed exceptions.
            process.Dispose();
        }
    }
}
