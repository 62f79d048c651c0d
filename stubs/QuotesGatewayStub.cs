// Stand-in for the quotes gateway, the outside server behind sign-in, accounts, the legal documents
// and the earnings calendar, for tests and local runs. Everything is kept in memory and lost when it
// stops. Accounts start free; only the test routes under /test make one Pro or read the last reset
// or device-transfer code "sent" (there is no mail server). The legal bundles and the earnings dates
// come from files under data/.
using System.Globalization;
using System.Security.Cryptography;

namespace SymbolTracker.Stubs;

public sealed class QuotesGatewayStub(string? dataDirectory = null)
{
    private readonly string _dataDirectory = dataDirectory ?? Path.Combine(AppContext.BaseDirectory, "data");
    private readonly object _sync = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);

    public WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapGet("/v1/legal/bundle", (string? lang) =>
            Results.Text(
                File.ReadAllText(Path.Combine(_dataDirectory, lang == "it" ? "legal-it.json" : "legal-en.json")),
                "application/json"));

        app.MapGet("/v1/legal/eula/status", (HttpRequest request) => WithSession(request, (account, _) =>
        {
            var required = RequiredEulaVersion();
            return Results.Json(new
            {
                requiredVersion = required,
                acceptedVersion = account.AcceptedEulaVersion,
                acceptedAt = account.AcceptedEulaAt,
                needsAcceptance = !(account.AcceptedEulaVersion >= required)
            });
        }));

        app.MapPost("/v1/legal/eula/accept", (HttpRequest request, EulaAcceptance body) => WithSession(request, (account, _) =>
        {
            account.AcceptedEulaVersion = body.Version;
            account.AcceptedEulaAt = DateTimeOffset.UtcNow;
            return Results.Ok(new { acceptedVersion = body.Version });
        }));

        app.MapPost("/v1/auth/register", (Credentials body) =>
        {
            lock (_sync)
            {
                if (string.IsNullOrWhiteSpace(body.Email) || (body.Password ?? string.Empty).Length < 8)
                {
                    return Error(StatusCodes.Status400BadRequest, "An email address and a password of at least 8 characters are required.");
                }

                if (_accounts.ContainsKey(body.Email))
                {
                    return Error(StatusCodes.Status409Conflict, "An account with this email address already exists.");
                }

                var account = new Account(body.Email.Trim(), body.Password!);
                _accounts[account.Email] = account;
                return Results.Json(SignIn(account, body.DeviceKey));
            }
        });

        app.MapPost("/v1/auth/login", (Credentials body) =>
        {
            lock (_sync)
            {
                if (FindAccount(body.Email, body.Password) is not { } account)
                {
                    return Error(StatusCodes.Status401Unauthorized, "Invalid email or password.");
                }

                if (account.IsPro && account.ActiveDevice is { } device && device != body.DeviceKey)
                {
                    return Results.Json(
                        new { error = "This Pro account is active on another device.", code = "device_activation_required" },
                        statusCode: StatusCodes.Status409Conflict);
                }

                return Results.Json(SignIn(account, body.DeviceKey));
            }
        });

        app.MapPost("/v1/auth/device-transfer/request", (Credentials body) =>
        {
            lock (_sync)
            {
                if (FindAccount(body.Email, body.Password) is not { } account)
                {
                    return Error(StatusCodes.Status401Unauthorized, "Invalid email or password.");
                }

                account.TransferCode = NewCode();
                account.TransferDevice = body.DeviceKey;
                return Results.Json(new { message = $"A verification code was sent to {account.Email}.", transferCode = string.Empty });
            }
        });

        app.MapPost("/v1/auth/device-transfer/confirm", (Credentials body) =>
        {
            lock (_sync)
            {
                if (FindAccount(body.Email, body.Password) is not { } account)
                {
                    return Error(StatusCodes.Status401Unauthorized, "Invalid email or password.");
                }

                if (account.TransferCode is null || account.TransferCode != body.Code || account.TransferDevice != body.DeviceKey)
                {
                    return Error(StatusCodes.Status400BadRequest, "The verification code is not valid.");
                }

                account.TransferCode = null;
                // The other device is signed out once the code is verified.
                RevokeSessions(account);
                return Results.Json(SignIn(account, body.DeviceKey));
            }
        });

        app.MapPost("/v1/auth/password-reset/request", (Credentials body) =>
        {
            lock (_sync)
            {
                if (body.Email is not null && _accounts.TryGetValue(body.Email, out var account))
                {
                    account.ResetCode = NewCode();
                }

                // The same answer whether or not the account exists; the app shows its own text.
                return Results.Json(new { });
            }
        });

        app.MapPost("/v1/auth/password-reset/confirm", (Credentials body) =>
        {
            lock (_sync)
            {
                if (body.Email is null
                    || !_accounts.TryGetValue(body.Email, out var account)
                    || account.ResetCode is null
                    || account.ResetCode != body.Code)
                {
                    return Error(StatusCodes.Status400BadRequest, "The reset code is not valid.");
                }

                if ((body.NewPassword ?? string.Empty).Length < 8)
                {
                    return Error(StatusCodes.Status400BadRequest, "The new password must be at least 8 characters.");
                }

                account.Password = body.NewPassword!;
                account.ResetCode = null;
                RevokeSessions(account);
                return Results.Ok(new { });
            }
        });

        app.MapGet("/v1/me", (HttpRequest request) => WithSession(request, (account, _) =>
            Results.Json(new { user = PublicUser(account), entitlement = EntitlementOf(account) })));

        app.MapPost("/v1/auth/logout", (HttpRequest request) => WithSession(request, (account, session) =>
        {
            _sessions.Remove(session.Token);
            if (account.ActiveDevice == session.DeviceKey)
            {
                account.ActiveDevice = null;
            }

            return Results.Ok(new { });
        }));

        app.MapPost("/v1/account/delete", (HttpRequest request, Credentials body) => WithSession(request, (account, _) =>
        {
            if (account.Password != body.Password)
            {
                return Error(StatusCodes.Status401Unauthorized, "The password is not correct.");
            }

            RevokeSessions(account);
            _accounts.Remove(account.Email);
            return Results.Ok(new { });
        }));

        app.MapGet("/v1/earnings/calendar", (string? symbols) =>
        {
            var wanted = (symbols ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var now = DateTimeOffset.UtcNow;
            var dates = File.ReadLines(Path.Combine(_dataDirectory, "earnings.csv"))
                .Skip(1)
                .Select(line => line.Split(','))
                .Select(fields => (Symbol: fields[0], Date: DateTimeOffset.Parse(fields[1], CultureInfo.InvariantCulture)))
                .Where(entry => entry.Date > now)
                .ToList();
            return Results.Json(new
            {
                earnings = wanted.Select(symbol => new
                {
                    symbol,
                    nextEarningsDate = dates
                        .Where(entry => string.Equals(entry.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                        .Select(entry => (DateTimeOffset?)entry.Date)
                        .Min()
                })
            });
        });

        // Test routes: there is no billing and no mail server.
        app.MapPost("/test/accounts/{email}/pro", (string email) =>
        {
            lock (_sync)
            {
                if (!_accounts.TryGetValue(email, out var account))
                {
                    return Error(StatusCodes.Status404NotFound, "No such account.");
                }

                account.IsPro = true;
                return Results.Ok(new { });
            }
        });

        app.MapGet("/test/accounts/{email}/codes", (string email) =>
        {
            lock (_sync)
            {
                return _accounts.TryGetValue(email, out var account)
                    ? Results.Json(new { resetCode = account.ResetCode, transferCode = account.TransferCode })
                    : Error(StatusCodes.Status404NotFound, "No such account.");
            }
        });

        return app;
    }

    private IResult WithSession(HttpRequest request, Func<Account, Session, IResult> action)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
        lock (_sync)
        {
            return _sessions.TryGetValue(token, out var session) && _accounts.TryGetValue(session.Email, out var account)
                ? action(account, session)
                : Error(StatusCodes.Status401Unauthorized, "The session is not valid. Sign in again.");
        }
    }

    private Account? FindAccount(string? email, string? password) =>
        email is not null && _accounts.TryGetValue(email.Trim(), out var account) && account.Password == password
            ? account
            : null;

    private object SignIn(Account account, string? deviceKey)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _sessions[token] = new Session(token, account.Email, deviceKey);
        account.ActiveDevice = deviceKey;
        return new
        {
            token,
            expiresAt = DateTimeOffset.UtcNow.AddDays(30),
            user = PublicUser(account),
            entitlement = EntitlementOf(account)
        };
    }

    private void RevokeSessions(Account account)
    {
        foreach (var token in _sessions.Values.Where(session => session.Email == account.Email).Select(session => session.Token).ToList())
        {
            _sessions.Remove(token);
        }

        account.ActiveDevice = null;
    }

    private int RequiredEulaVersion()
    {
        using var bundle = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_dataDirectory, "legal-en.json")));
        return bundle.RootElement.GetProperty("meta").GetProperty("requiredEulaVersion").GetInt32();
    }

    private static object PublicUser(Account account) =>
        new { id = account.Id, email = account.Email, plan = account.IsPro ? "pro" : "free", createdAt = account.CreatedAt };

    private static object EntitlementOf(Account account) => account.IsPro
        ? new { plan = "pro", status = "active", email = account.Email, features = new { maxSymbols = 30, minManualRefreshMinutes = 1, autoRefresh = true, alarms = true } }
        : new { plan = "free", status = "none", email = account.Email, features = new { maxSymbols = 3, minManualRefreshMinutes = 15, autoRefresh = false, alarms = false } };

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    private static IResult Error(int statusCode, string message) => Results.Json(new { error = message }, statusCode: statusCode);

    public sealed record Credentials(string? Email, string? Password, string? DeviceKey, string? Code, string? NewPassword);

    public sealed record EulaAcceptance(int Version, string? Locale);

    private sealed record Session(string Token, string Email, string? DeviceKey);

    private sealed class Account(string email, string password)
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public string Email { get; } = email;
        public string Password { get; set; } = password;
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public bool IsPro { get; set; }
        public string? ActiveDevice { get; set; }
        public string? TransferCode { get; set; }
        public string? TransferDevice { get; set; }
        public string? ResetCode { get; set; }
        public int? AcceptedEulaVersion { get; set; }
        public DateTimeOffset? AcceptedEulaAt { get; set; }
    }
}
