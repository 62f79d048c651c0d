using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SymbolTracker.Legal;
using SymbolTracker.Localization;
using Xunit;

namespace SymbolTracker.Tests;

public class StartupTests
{
    [Fact]
    public void GatewayUrlComesFromTheEnvironmentThenConfigThenTheLocalFlagThenProduction()
    {
        var folder = TestData.UseFreshDataFolder();
        var configPath = Path.Combine(folder, "config.json");
        try
        {
            Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", null);
            GatewayEndpoints.Initialize(folder);
            Assert.Equal(GatewayEndpoints.ProductionBaseUrl, GatewayEndpoints.BaseUrl);

            File.WriteAllText(configPath, """{ "UseLocalGateway": "true" }""");
            GatewayEndpoints.Initialize(folder);
            Assert.Equal(GatewayEndpoints.LocalBaseUrl, GatewayEndpoints.BaseUrl);
            Assert.True(GatewayEndpoints.IsUsingLocalGateway);

            File.WriteAllText(configPath, """{ "UseLocalGateway": true, "GatewayBaseUrl": "http://localhost:7001/" }""");
            GatewayEndpoints.Initialize(folder);
            Assert.Equal("http://localhost:7001", GatewayEndpoints.BaseUrl);

            Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", " http://localhost:7002/ ");
            GatewayEndpoints.Initialize(folder);
            Assert.Equal("http://localhost:7002", GatewayEndpoints.BaseUrl);
            Assert.False(GatewayEndpoints.IsUsingLocalGateway);

            Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", "ftp://localhost");
            Assert.Throws<InvalidOperationException>(() => GatewayEndpoints.Initialize(folder));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", null);
            GatewayEndpoints.Initialize(folder);
        }
    }

    [Fact]
    public void MigrationCopiesOnlyMissingFilesAndNeverOverwrites()
    {
        var data = TestData.UseFreshDataFolder();
        var legacy = Directory.CreateTempSubdirectory("symboltracker-legacy-").FullName;
        File.WriteAllText(Path.Combine(legacy, "config.json"), "legacy config");
        File.WriteAllText(Path.Combine(legacy, "market-data.db"), "legacy database");
        File.WriteAllText(Path.Combine(legacy, "market-data.db-wal"), "legacy journal");
        File.WriteAllText(Path.Combine(data, "config.json"), "current config");

        AppDataPaths.InitializeAndMigrateLegacy(legacy);

        Assert.Equal("current config", File.ReadAllText(Path.Combine(data, "config.json")));
        Assert.Equal("legacy database", File.ReadAllText(Path.Combine(data, "market-data.db")));
        Assert.Equal("legacy journal", File.ReadAllText(Path.Combine(data, "market-data.db-wal")));

        // A clean close of the migrated database removes its journal; a later start must not bring
        // the legacy one back beside it.
        File.Delete(Path.Combine(data, "market-data.db-wal"));
        AppDataPaths.InitializeAndMigrateLegacy(legacy);
        Assert.False(File.Exists(Path.Combine(data, "market-data.db-wal")));
        Assert.False(File.Exists(Path.Combine(data, "legal-cache.json")));
        Assert.Empty(Directory.GetFiles(data, "*.migrating"));
        Assert.True(File.Exists(Path.Combine(legacy, "market-data.db")));
    }

    [Fact]
    public async Task WithTheGatewayUnreachableOnlyAnAcceptedCachedEulaLetsStartupGoOn()
    {
        var folder = TestData.UseFreshDataFolder();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", $"http://127.0.0.1:{closedPort}");
        try
        {
            GatewayEndpoints.Reload(folder);
            LocalizationManager.Initialize("en");

            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => LegalStartup.PrepareAsync(folder, "en", null, "device"));

            LegalDocumentCache.Save(folder, new LegalBundleDto
            {
                Meta = new LegalMetaDto { EulaVersion = 2, RequiredEulaVersion = 2 },
                Eula = new LegalDocumentDto { Markdown = "Cached agreement" }
            });
            await Assert.ThrowsAnyAsync<InvalidOperationException>(() => LegalStartup.PrepareAsync(folder, "en", null, "device"));

            LegalAcceptanceStore.SaveAcceptedEula(folder, 2);
            var result = await LegalStartup.PrepareAsync(folder, "en", null, "device");
            Assert.False(result.NeedsAcceptance);
            Assert.Equal("Cached agreement", result.Pack.EulaMarkdown);
            Assert.StartsWith("Using previously downloaded legal documents", result.Warning);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SYMBOLTRACKER_GATEWAY_URL", null);
        }
    }

    [Fact]
    public void LanguagePreferenceIsNormalisedAndAnUnsupportedSystemLanguageFallsBackToEnglish()
    {
        var systemCulture = CultureInfo.CurrentUICulture;
        try
        {
            LocalizationManager.Initialize(" DE ");
            Assert.Equal("de", LocalizationManager.PreferenceCode);
            Assert.Equal("Schließen", LocalizationManager.Get("Close"));
            Assert.Equal("A 1D: +1,50% ≥ 1,00%", LocalizationManager.Format("AlertTriggeredLine", "A", "1D", 1.5, "≥", 1.0));

            // The hour, day and week descriptions take no argument in any language.
            foreach (var language in LocalizationManager.LanguageOptions)
            {
                LocalizationManager.Initialize(language.Code);
                Assert.All(new[] { "PeriodDescHours", "PeriodDescDays", "PeriodDescWeeks" },
                    key => Assert.DoesNotContain("{", LocalizationManager.Format(key)));
            }

            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("pt-BR");
            LocalizationManager.Initialize("pt");
            Assert.Equal(string.Empty, LocalizationManager.PreferenceCode);
            Assert.Equal("en", LocalizationManager.EffectiveCulture.TwoLetterISOLanguageName);
            Assert.Equal("Close", LocalizationManager.Get("Close"));

            var configPath = Path.Combine(TestData.UseFreshDataFolder(), "config.json");
            Assert.Null(LocalizationManager.TryReadLanguageFromConfig(configPath));
            File.WriteAllText(configPath, """{ "Language": "it" }""");
            Assert.Equal("it", LocalizationManager.TryReadLanguageFromConfig(configPath));
        }
        finally
        {
            CultureInfo.CurrentUICulture = systemCulture;
            LocalizationManager.Initialize("en");
        }
    }

    [Fact]
    public void PendingReleaseNotesAreGivenOnceAndOnlyToTheirVersion()
    {
        TestData.UseFreshDataFolder();
        Assert.Null(PendingReleaseNotesStore.TryTake("2.0.0"));
        Assert.True(PendingReleaseNotesStore.TrySave("2.0.0", "New charts"));

        Assert.Null(PendingReleaseNotesStore.TryTake("1.9.0"));
        Assert.Equal(new PendingReleaseNotes("2.0.0", "New charts"), PendingReleaseNotesStore.TryTake("2.0.0"));
        Assert.Null(PendingReleaseNotesStore.TryTake("2.0.0"));
    }
}
