// Stands in for the Odoo server (see OdooServer.cs): dotnet run --project stubs/OdooStandIn -- --port 8069 [--git-root DIR]
using OdooStandIn;

var port = 8069;
var gitRoot = Path.Combine(Path.GetTempPath(), "pelvonia-odoo-standin-git");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--git-root") gitRoot = Path.GetFullPath(args[i + 1]);
}

using var server = OdooServer.Start(port, Path.Combine(AppContext.BaseDirectory, "seed.json"), gitRoot);
Console.WriteLine($"Odoo stand-in on {server.BaseUrl} (git repositories in {gitRoot}); Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
