/*
 * Signs users in to the CYRODOR backend and keeps the signed-in session. Login, first-access
 * completion, invite acceptance and refresh all go through SignInAsync, which sets Current and
 * Hub.ServerChannel, saves email, refresh token and API base URL through LicenseStore, and starts
 * the background license renewal. The code-request and password-reset calls go through CallAsync
 * and change no state. HTTP failures come back as a failed result carrying the exception message
 * instead of being thrown.
 */
using CYRODOR.Launcher.Models;
using CYRODOR.Licensing;

namespace CYRODOR.Launcher.Services.Http;

public interface IAuthService
{
    /// <summary>Quem entrou; null = tela de login.</summary>
    UserSession? Current { get; }
    Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    /// <summary>Retoma a sessão salva (refresh token) sem pedir a senha; false = pede login.</summary>
    Task<bool> ResumeAsync(CancellationToken ct = default);
    void Logout();
    Task<AuthResult> RequestFirstAccessCodeAsync(string email, CancellationToken ct = default);
    Task<LoginResult> CompleteFirstAccessAsync(string email, string code, string password, CancellationToken ct = default);
    Task<LoginResult> AcceptInviteAsync(string email, string code, string password, CancellationToken ct = default);
    Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default);
    Task<AuthResult> CompletePasswordResetAsync(string email, string code, string password, CancellationToken ct = default);
}

/// <summary>Login no BE. Ao entrar grava a sessão (SessionData) para o plugin e o --license-refresh
/// renovarem sozinhos, e renova a licença deste PC.</summary>
public sealed class HttpAuthService(ApiClient api) : IAuthService
{
    public UserSession? Current { get; private set; }

    public Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
        => SignInAsync("auth/login", new { email, password }, ct);

    public Task<LoginResult> CompleteFirstAccessAsync(string email, string code, string password, CancellationToken ct = default)
        => SignInAsync("auth/first-access/complete", new { email, code, password }, ct);

    public Task<LoginResult> AcceptInviteAsync(string email, string code, string password, CancellationToken ct = default)
        => SignInAsync("auth/invite/accept", new { email, code, password }, ct);

    /// <summary>
    /// Returns false without any network call when no refresh token is saved; otherwise the refresh
    /// goes through SignInAsync, which also saves the refresh token returned by the server over the
    /// old one.
    /// </summary>
    public async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        var saved = LicenseStore.LoadSession();
        return !string.IsNullOrEmpty(saved?.RefreshToken)
            && (await SignInAsync("auth/refresh", new { refreshToken = saved.RefreshToken }, ct)).Ok;
    }

    public void Logout()
    {
        Current = null;
        Hub.ServerChannel = null;
        // An empty SessionData leaves no refresh token, so the next ResumeAsync returns false; a
        // failed save is only logged, and the in-memory logout above still stands.
        try { LicenseStore.SaveSession(new SessionData()); }   // sair: a próxima abertura pede login
        catch (Exception ex) { AppLog.Error("apagar a sessão", ex); }
    }

    public Task<AuthResult> RequestFirstAccessCodeAsync(string email, CancellationToken ct = default)
        => CallAsync("auth/first-access/request", new { email }, null, ct);

    public Task<AuthResult> RequestPasswordResetAsync(string email, CancellationToken ct = default)
        => CallAsync("auth/password-reset/request", new { email }, null, ct);

    public Task<AuthResult> CompletePasswordResetAsync(string email, string code, string password, CancellationToken ct = default)
        => CallAsync("auth/password-reset/complete", new { email, code, password }, "Senha alterada. Entre com a nova senha.", ct);

    private async Task<LoginResult> SignInAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            var t = await api.PostAsync<TokenDto>(path, body, ct: ct);
            // A response without an access token counts as a failure and leaves Current, the
            // channel and the saved session as they were.
            if (string.IsNullOrEmpty(t?.AccessToken)) return new(false, "Resposta inválida do servidor CYRODOR.");
            // The display name falls back to the email, then to an empty string.
            Current = new UserSession(t.Name ?? t.Email ?? "", t.Email ?? "", t.AccessToken);
            Hub.ServerChannel = t.Channel;
            try { LicenseStore.SaveSession(new SessionData { Email = Current.Email, RefreshToken = t.RefreshToken ?? "", ApiBaseUrl = api.BaseUrl }); }
            catch (Exception ex) { AppLog.Error("gravar a sessão", ex); }
            // Not awaited: the renewal runs in the background, and its task is kept in
            // LicenseSync.Last.
            Launcher.Http.LicenseSync.Start(t.AccessToken);
            return new(true, null);
        }
        catch (HttpRequestException ex) { return new(false, ex.Message); }
    }

    private async Task<AuthResult> CallAsync(string path, object body, string? done, CancellationToken ct)
    {
        try
        {
            // The response body is ignored; only a non-failing call matters. Of the callers, only
            // CompletePasswordResetAsync passes a message for done; the others pass null.
            await api.PostAsync<object>(path, body, ct: ct);
            return new(true, done);
        }
        catch (HttpRequestException ex) { return new(false, ex.Message); }
    }

    /// <summary>Resposta de login/refresh; Channel é o canal de atualização que a conta segue (opcional).</summary>
    private sealed record TokenDto(string? AccessToken, string? RefreshToken, string? Name, string? Email, string? Channel);
}
