// Starts the stand-ins for the outside servers on 127.0.0.1:
//   dotnet run --project stubs -- [gateway port, default 5080] [chart port, default 5081]
// then point the app at them with SYMBOLTRACKER_GATEWAY_URL and SYMBOLTRACKER_CHART_URL.
using SymbolTracker.Stubs;

var gatewayPort = args.Length > 0 ? int.Parse(args[0]) : 5080;
var chartPort = args.Length > 1 ? int.Parse(args[1]) : 5081;

var gateway = new QuotesGatewayStub().Build($"http://127.0.0.1:{gatewayPort}");
var chart = new ChartSourceStub().Build($"http://127.0.0.1:{chartPort}");
await gateway.StartAsync();
await chart.StartAsync();
Console.WriteLine($"SYMBOLTRACKER_GATEWAY_URL=http://127.0.0.1:{gatewayPort}");
Console.WriteLine($"SYMBOLTRACKER_CHART_URL=http://127.0.0.1:{chartPort}");
await gateway.WaitForShutdownAsync();
