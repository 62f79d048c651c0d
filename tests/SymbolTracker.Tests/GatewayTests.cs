using System.Net.Http.Json;
using SymbolTracker.Legal;
using SymbolTracker.Localization;
using Xunit;

namespace SymbolTracker.Tests;

[Collection("Stubs")]
public class GatewayTests(StubServers stubs)
{
    private const string Password = "password-1";

    [Fact]
    public async Task StartupDownloadsTheBundleAndTakesTheGatewaysAcceptanceOnceSignedIn()
    {
        var first = stubs.UseGateway();
        var result = await LegalStartup.PrepareAsync(first, "it", null, "device-a");
        Assert.True(result.NeedsAcceptance);
        Assert.Null(result.Warning);
        Assert.Equal("it", LegalDocumentCache.TryLoad(first)?.Language);

        var account = new AccountService();
        await account.RegisterAsync(NewEmail(), Password);
        var token = AccountSessionStore.Load()?.Token;
        await LegalStartup.SyncAcceptanceToServerIfSignedInAsync(first, result.Pack.RequiredEulaVersion, token, "device-a", "it");

        var second = stubs.UseGateway();
        var again = await LegalStartup.PrepareAsync(second, "en", token, "device-b");
        Assert.False(again.NeedsAcceptance);
        Assert.True(LegalAcceptanceStore.Load(second) is { AcceptedEulaVersion: 1, SyncedToServer: true });
    }

    [Fact]
    public async Task RegisterSignsInOnTheFreePlanAndSignOutAndDeleteEndTheAccount()
    {
        stubs.UseGateway();
        var email = NewEmail();
        var account = new AccountService();
        await account.RegisterAsync(email, Password);
        Assert.True(account.IsSignedIn);
        Assert.False(account.IsPro);
        Assert.Equal(email, account.Email);
        Assert.Equal(3, account.Entitlement.Features.MaxSymbols);
        Assert.Equal(email, AccountSessionStore.Load()?.Email);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new AccountService().LoginAsync(email, "wrong-password"));
        Assert.Equal("Invalid email or password.", refused.Message);

        await account.LogoutAsync();
        Assert.False(account.IsSignedIn);
        Assert.Null(AccountSessionStore.Load());

        await account.LoginAsync(email, Password);
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.DeleteAccountAsync("wrong-password"));
        await account.DeleteAccountAsync(Password);
        Assert.False(account.IsSignedIn);
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.LoginAsync(email, Password));
    }

    [Fact]
    public async Task AProAccountMovesToAnotherDeviceWithTheTransferCodeAndTheFirstDeviceIsSignedOut()
    {
        var firstDevice = stubs.UseGateway();
        var email = NewEmail();
        var first = new AccountService();
        await first.RegisterAsync(email, Password);
        await stubs.CallTestRouteAsync(HttpMethod.Post, $"/test/accounts/{email}/pro");
        await first.RefreshEntitlementAsync();
        Assert.True(first.IsPro);
        Assert.True(first.Entitlement.Features.Alarms);

        stubs.UseGateway();
        var second = new AccountService();
        await Assert.ThrowsAsync<DeviceActivationRequiredException>(() => second.LoginAsync(email, Password));
        Assert.False(second.IsSignedIn);
        await second.RequestDeviceTransferCodeAsync(email, Password);
        await Assert.ThrowsAsync<InvalidOperationException>(() => second.ConfirmDeviceTransferAsync(email, Password, "wrong"));
        await second.ConfirmDeviceTransferAsync(email, Password, (await ReadCodesAsync(email)).TransferCode!);
        Assert.True(second.IsPro);

        TestData.UseDataFolder(firstDevice);
        await first.RefreshEntitlementAsync();
        Assert.False(first.IsSignedIn);
        Assert.Null(AccountSessionStore.Load());
    }

    [Fact]
    public async Task APasswordResetReplacesThePassword()
    {
        stubs.UseGateway();
        LocalizationManager.Initialize("en");
        var email = NewEmail();
        var account = new AccountService();
        await account.RegisterAsync(email, Password);
        await account.LogoutAsync();

        Assert.Equal(LocalizationManager.Get("PasswordResetCodeIssued"), await account.RequestPasswordResetAsync(email));
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.ResetPasswordAsync(email, "wrong", "new-password"));
        await account.ResetPasswordAsync(email, (await ReadCodesAsync(email)).ResetCode!, "new-password");

        await Assert.ThrowsAsync<InvalidOperationException>(() => account.LoginAsync(email, Password));
        await account.LoginAsync(email, "new-password");
        Assert.True(account.IsSignedIn);
    }

    [Fact]
    public async Task NextEarningsDatesComeFromTheCalendar()
    {
        stubs.UseGateway();
        var dates = await EarningsCalendarClient.GetNextEarningsAsync(["SPLT", "NONE"]);

        var next = Assert.Single(dates).Value;
        Assert.InRange(next, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(100));
    }

    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    private async Task<Codes> ReadCodesAsync(string email) =>
        (await (await stubs.CallTestRouteAsync(HttpMethod.Get, $"/test/accounts/{email}/codes")).Content.ReadFromJsonAsync<Codes>())!;

    private sealed record Codes(string? ResetCode, string? TransferCode);
}
