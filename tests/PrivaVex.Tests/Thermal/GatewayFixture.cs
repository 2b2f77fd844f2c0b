using System.Net;
using System.Net.Sockets;
using OblavioGateway;

namespace PrivaVex.Tests.Thermal;

/// <summary>The OBLAVIO gateway stand-in, started in-process on a free loopback port.</summary>
public sealed class GatewayFixture : IDisposable
{
    public GatewayFixture()
    {
        Server = new GatewayServer(FreePort());
        Server.Start();
    }

    /// <summary>A loopback port nothing listens on now.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public GatewayServer Server { get; }

    /// <summary>The chat URL as Ai.GatewayUrl holds it.</summary>
    public string GatewayUrl => Server.BaseUrl + "/api/ai/chat";

    public void Dispose() => Server.Dispose();
}
