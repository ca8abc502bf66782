using System.Net;
using System.Net.Sockets;
using OdooStandIn;
using SyroMex;
using Xunit;

namespace Pelvonia.Cad.Tests;

/// <summary>One Odoo stand-in for all tests, on a free loopback port (HOME and git config: TempUserFolders).</summary>
public sealed class OdooFixture : IDisposable
{
    public const string Db = "pelvonia", User = "designer", Password = "designer";

    public OdooFixture()
    {
        Temp = TempUserFolders.NewFolder();
        // Port 0 lets the OS choose a free loopback port, and the probe is stopped so the server
        // can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = OdooServer.Start(port, Path.Combine(AppContext.BaseDirectory, "seed.json"), Path.Combine(Temp, "git"));
        Client = new OdooJsonRpcClient(Server.BaseUrl);
        Uid = Client.LoginAsync(Db, User, Password).GetAwaiter().GetResult();
    }

    public string Temp { get; }
    public OdooServer Server { get; }
    public OdooJsonRpcClient Client { get; }
    public int Uid { get; }

    public void Dispose()
    {
        Client.Dispose();
        Server.Dispose();
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Odoo")]
public sealed class OdooCollection : ICollectionFixture<OdooFixture>;
