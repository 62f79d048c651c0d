using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SymbolTracker.Stubs;
using Xunit;

// The app keeps its data folder, gateway address and language in process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SymbolTracker.Tests;

/// <summary>
/// Starts the gateway and chart stand-ins on free loopback ports for the tests of this collection,
/// points SYMBOLTRACKER_GATEWAY_URL and SYMBOLTRACKER_CHART_URL at them, and stops them after.
/// </summary>
public sealed class StubServers : IAsyncLifetime
{
    private WebApplication? _gatewayApp;
    private WebApplication? _chartApp;

    public ChartSourceStub Chart { get; } = new();

    public string GatewayUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _gatewayApp = new QuotesGatewayStub().Build("http://127.0.0.1:0");
        _chartApp = Chart.Build("http://127.0.0.1:0");
        await _gatewayApp.StartAsync();
        await _chartApp.StartAsync();
        GatewayUrl = AddressOf(_gatewayApp);
        Environment.SetEnvironmentVariable("SYMBOLTRACKER_CHART_URL", AddressOf(_chartApp));
    }

    /// <summary>
    /// Points the app at this gateway in a fresh data folder.
    /// </summary>
    public string UseGateway()
    {
        var folder = TestData.UseFreshDataFolder();
        Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", GatewayUrl);
        GatewayEndpoints.Reload();
        return folder;
    }

    public async Task<HttpResponseMessage> CallTestRouteAsync(HttpMethod method, string path)
    {
        using var http = new HttpClient { BaseAddress = new Uri(GatewayUrl) };
        var response = await http.SendAsync(new HttpRequestMessage(method, path));
        response.EnsureSuccessStatusCode();
        return response;
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("SYMBOLTRACKER_CHART_URL", null);
        Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", null);
        await _gatewayApp!.DisposeAsync();
        await _chartApp!.DisposeAsync();
    }

    private static string AddressOf(WebApplication app) =>
        app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()!.Addresses.First()
            : throw new InvalidOperationException("The stand-in has no address.");
}

[CollectionDefinition("Stubs")]
public sealed class StubsCollection : ICollectionFixture<StubServers>;

public static class TestData
{
    /// <summary>
    /// Points LocalApplicationData, and so AppDataPaths.DataDirectory, at a new empty folder
    /// (XDG_DATA_HOME on Linux) and returns the data folder.
    /// </summary>
    public static string UseFreshDataFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("symboltracker-tests-").FullName);
        Directory.CreateDirectory(AppDataPaths.DataDirectory);
        return AppDataPaths.DataDirectory;
    }

    /// <summary>
    /// Goes back to a data folder that UseFreshDataFolder gave, as another installation would.
    /// </summary>
    public static void UseDataFolder(string dataDirectory) =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(Path.GetDirectoryName(dataDirectory)));
}
