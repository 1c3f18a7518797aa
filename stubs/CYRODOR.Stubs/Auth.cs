// Stand-in for the vendor's sign-in service, which can't be had here. Accounts come from data/accounts.json
// (an account whose password is null awaits its first access); codes are "e-mailed" by printing them on the
// console; tokens are random and live in memory.
//
// JSON is camelCase; every refusal is a problem detail whose "detail" the client shows.
//   POST auth/login                   {email,password}              → 200 Token | 401 "E-mail ou senha incorretos."
//   POST auth/refresh                 {refreshToken}                → 200 Token (a new pair; the old refresh token ends) | 401
//   POST auth/first-access/request    {email}                       → 204; prints "CODE first-access <email> <code>" when the account has no password yet
//   POST auth/first-access/complete   {email,code,password}         → 200 Token | 400  (the first-access code or an invite code of that e-mail)
//   POST auth/invite/request          {email,name?}                 → 204; creates the account if missing, prints "CODE invite <email> <code>" (the vendor's side)
//   POST auth/invite/accept           {email,code,password,name?}   → 200 Token | 400
//   POST auth/password-reset/request  {email}                       → 204; prints "CODE reset <email> <code>" when the account exists
//   POST auth/password-reset/complete {email,code,password}         → 204 | 400  (the account's tokens end)
// Token: {accessToken, refreshToken, expiresIn (seconds), name, email, channel (the account's update channel, or null)}.
// Codes look like ABCD-EFGH and serve once.
// Other areas check the bearer token with Accounts.User(HttpContext) → the Account, or null (answer 401).
using System.Security.Cryptography;
using System.Text.Json;

namespace CYRODOR.Stubs;

public sealed class Account
{
    public string Email { get; set; } = "";
    public string? Password { get; set; }
    public string Name { get; set; } = "";
    public string? Channel { get; set; }
}

public sealed record AuthBody(string? Email, string? Password, string? RefreshToken, string? Code, string? Name);

public sealed class Accounts(Outbox outbox)
{
    public static readonly TimeSpan AccessLife = TimeSpan.FromHours(1);

    private readonly Dictionary<string, Account> _byEmail = JsonSerializer
        .Deserialize<List<Account>>(File.ReadAllText(StandIn.DataFile("accounts.json")), JsonSerializerOptions.Web)!
        .ToDictionary(a => a.Email, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, DateTimeOffset Ends)> _access = new();
    private readonly Dictionary<string, string> _refresh = new();
    private readonly Dictionary<(string Kind, string Email), string> _codes = new();

    /// <summary>The account of the request's bearer token, or null when it is missing, unknown or ended.</summary>
    public static Account? User(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var me = ctx.RequestServices.GetRequiredService<Accounts>();
        lock (me)
            return me._access.TryGetValue(h[7..].Trim(), out var t) && t.Ends > DateTimeOffset.UtcNow ? me.Find(t.Email) : null;
    }

    private Account? Find(string? email) => email != null && _byEmail.TryGetValue(email.Trim(), out var a) ? a : null;

    private static string Random() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private object Token(Account a)
    {
        string access = Random(), refresh = Random();
        _access[access] = (a.Email, DateTimeOffset.UtcNow + AccessLife);
        _refresh[refresh] = a.Email;
        return new { accessToken = access, refreshToken = refresh, expiresIn = (long)AccessLife.TotalSeconds, name = a.Name, email = a.Email, channel = a.Channel };
    }

    public object? Login(string? email, string? password)
    {
        lock (this) return Find(email) is { Password: not null } a && a.Password == password ? Token(a) : null;
    }

    public object? Refresh(string? refreshToken)
    {
        lock (this) return refreshToken != null && _refresh.Remove(refreshToken, out var email) && Find(email) is { } a ? Token(a) : null;
    }

    /// <summary>Makes a code for the account (when <paramref name="when"/> holds) and prints it.</summary>
    public void SendCode(string kind, string? email, Func<Account, bool> when)
    {
        lock (this)
        {
            if (Find(email) is not { } a || !when(a)) return;
            var c = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-");
            _codes[(kind, a.Email.ToLowerInvariant())] = c;
            outbox.Print($"CODE {kind} {a.Email} {c}");
        }
    }

    public void Invite(string? email, string? name)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return;
        lock (this) _byEmail.TryAdd(email.Trim(), new Account { Email = email.Trim(), Name = name ?? email.Split('@')[0] });
        SendCode("invite", email, _ => true);
    }

    /// <summary>Spends a code of one of <paramref name="kinds"/>: sets the new password (and name) and ends the account's tokens.</summary>
    public Account? UseCode(AuthBody b, params string[] kinds)
    {
        lock (this)
        {
            if (Find(b.Email) is not { } a || string.IsNullOrEmpty(b.Password) || b.Code == null) return null;
            var key = kinds.Select(k => (k, a.Email.ToLowerInvariant()))
                .FirstOrDefault(k => _codes.TryGetValue(k, out var c) && string.Equals(c, b.Code.Trim(), StringComparison.OrdinalIgnoreCase));
            if (key.k == null || !_codes.Remove(key)) return null;
            a.Password = b.Password;
            if (!string.IsNullOrWhiteSpace(b.Name)) a.Name = b.Name.Trim();
            foreach (var t in _access.Where(t => t.Value.Email == a.Email).ToList()) _access.Remove(t.Key);
            foreach (var t in _refresh.Where(t => t.Value == a.Email).ToList()) _refresh.Remove(t.Key);
            return a;
        }
    }

    public object? SignIn(Account? a) { if (a == null) return null; lock (this) return Token(a); }
}

public static class Auth
{
    private static IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);
    private const string BadCode = "Código inválido ou já usado.";

    public static void MapAuth(this WebApplication app)
    {
        app.MapPost("auth/login", (AuthBody b, Accounts a) =>
            a.Login(b.Email, b.Password) is { } t ? Results.Ok(t) : Problem(401, "E-mail ou senha incorretos."));
        app.MapPost("auth/refresh", (AuthBody b, Accounts a) =>
            a.Refresh(b.RefreshToken) is { } t ? Results.Ok(t) : Problem(401, "Sessão encerrada. Entre de novo."));

        app.MapPost("auth/first-access/request", (AuthBody b, Accounts a) =>
        { a.SendCode("first-access", b.Email, x => x.Password == null); return Results.NoContent(); });
        app.MapPost("auth/first-access/complete", (AuthBody b, Accounts a) =>
            a.SignIn(a.UseCode(b, "first-access", "invite")) is { } t ? Results.Ok(t) : Problem(400, BadCode));

        app.MapPost("auth/invite/request", (AuthBody b, Accounts a) => { a.Invite(b.Email, b.Name); return Results.NoContent(); });
        app.MapPost("auth/invite/accept", (AuthBody b, Accounts a) =>
            a.SignIn(a.UseCode(b, "invite")) is { } t ? Results.Ok(t) : Problem(400, BadCode));

        app.MapPost("auth/password-reset/request", (AuthBody b, Accounts a) =>
        { a.SendCode("reset", b.Email, _ => true); return Results.NoContent(); });
        app.MapPost("auth/password-reset/complete", (AuthBody b, Accounts a) =>
            a.UseCode(b, "reset") != null ? Results.NoContent() : Problem(400, BadCode));
    }
}
