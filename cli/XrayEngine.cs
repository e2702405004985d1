using Xray;

namespace VeldeRia.Cli;

/// <summary>
/// The console program's VPN engine: drives the Xray core (here its stand-in) through Invoke, and
/// runs the OpenFlux carrier named by the VELDERIA_OPENFLUX setting for a node with an OpenFlux
/// profile, publishing the carrier's application proxy for the API.
/// </summary>
public sealed class XrayEngine : VpnEngine
{
    readonly object gate = new();
    string? activeName;
    OpenFluxWorker? worker;

    public XrayEngine()
    {
        if (Environment.GetEnvironmentVariable("VELDERIA_OPENFLUX_DIAGNOSTICS") is not null)
            ConnectivityDiagnostic = line => Console.Error.WriteLine(line);
    }

    public override string ActiveName => Volatile.Read(ref activeName)!;

    public override async Task ConnectAsync(VpnNode node, CancellationToken ct)
    {
        if (ActiveName is not null) await DisconnectAsync();
        OpenFluxWorker? carrier = null;
        bool started = false;
        try
        {
            if (node.OpenFlux is { } profile)
            {
                carrier = await OpenFluxWorker.StartAsync(Environment.GetEnvironmentVariable("VELDERIA_OPENFLUX") ?? "", profile, ct);
                carrier.Stopped += () => CarrierStopped(carrier);
                node = carrier.Prepare(node);
            }
            Start(Invoke, node);
            started = true;
            if (carrier is not null) SetManagementProxy(carrier.ApplicationProxy);
            await VerifyInternetAsync(ct, proxy: carrier?.ApplicationProxy);
            lock (gate) (worker, activeName) = (carrier, node.Name);
        }
        catch
        {
            if (started) Stop(Invoke);
            Release(carrier);
            throw;
        }
    }

    public override Task DisconnectAsync()
    {
        OpenFluxWorker? carrier;
        lock (gate)
        {
            if (activeName is null) return Task.CompletedTask;
            (carrier, worker, activeName) = (worker, null, null);
        }
        Stop(Invoke);
        Release(carrier);
        NotifyConnectionStopped();
        return Task.CompletedTask;
    }

    /// <summary>An unexpected carrier exit tears the connection down and reports the loss.</summary>
    void CarrierStopped(OpenFluxWorker carrier)
    {
        lock (gate)
        {
            if (worker != carrier) return;
            (worker, activeName) = (null, null);
        }
        Stop(Invoke);
        Release(carrier);
        NotifyConnectionLost("Соединение в ограниченной сети прервано: транспорт OpenFlux остановился.");
    }

    /// <summary>Stops the carrier, if any, and takes its proxy back from the API.</summary>
    void Release(OpenFluxWorker? carrier)
    {
        carrier?.Dispose();
        SetManagementProxy(null);
    }

    protected override string Invoke(string request) => XrayCore.Invoke(request);
}
