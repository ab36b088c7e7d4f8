// Starts the stand-in for the Ralvozo Upload Manager and the UUA tus server (see StandInServer.cs):
// `dotnet run --project stubs [-- PORT]`, 8443 by default, on 127.0.0.1 only.
using Ralvozo.StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 8443;
var certificate = Path.Combine(Path.GetTempPath(), "ralvozo-stand-in.pem");
var app = StandInServer.Build(port, certificate, TimeSpan.FromSeconds(1));
Console.WriteLine($"Stand-in for Upload Manager and UUA on https://127.0.0.1:{port}/");
Console.WriteLine($"Trust its certificate with SSL_CERT_FILE={certificate}");
app.Run();
