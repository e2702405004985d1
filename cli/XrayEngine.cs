using Xray;

namespace VeldeRia.Cli;

/// <summary>
/// The console program's VPN engine: drives the Xray core (here its stand-in) through Invoke, and
/// runs the OpenFlux carrier for a node that carries an OpenFlux profile.
/// </summary>
public sealed class XrayEngine : VpnEngine
{
    readonly object gate = new();
    string? activeName;

    public XrayEngine()
    {
        if (Environment.GetEnvironmentVariable("VELDERIA_OPENFLUX_DIAGNOSTICS") is not null)
            ConnectivityDiagnostic = line => Console.Error.WriteLine(line);
    }

    public override string ActiveName => Volatile.Read(ref activeName)!;

    public override async Task ConnectAsync(VpnNode node, CancellationToken ct)
    {
        if (ActiveName is not null) await DisconnectAsync();
        bool started = false;
        try
        {
            Start(Invoke, node);
            started = true;
            await VerifyInternetAsync(ct);
            Volatile.Write(ref activeName, node.Name);
        }
        catch
        {
            if (started) Stop(Invoke);
            throw;
        }
    }

    public override Task DisconnectAsync()
    {
        lock (gate)
        {
            if (activeName is null) return Task.CompletedTask;
            activeName = null;
        }
        Stop(Invoke);
        SetManagementProxy(null);
        NotifyConnectionStopped();
        return Task.CompletedTask;
    }

    protected override string Invoke(string request) => XrayCore.Invoke(request);
}
