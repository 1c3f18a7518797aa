using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;

namespace CYRODOR.Licensing;

/// <summary>Resultado do ciclo de renovação — o host decide como mostrar ao usuário.</summary>
public enum RefreshOutcome
{
    /// <summary>Licença renovada (token já regravado em disco).</summary>
    Ok,
    /// <summary>Servidor inalcançável (rede/timeout/5xx). Manter o token atual (graça).</summary>
    Offline,
    /// <summary>Servidor recusou (cancelada/suspensa/assinatura ausente/sem acesso). Bloquear, sem graça.</summary>
    Denied,
    /// <summary>Nenhuma sessão suporta renovar — pede login no Launcher.</summary>
    NoSession,
    /// <summary>Sessão encerrada pelo servidor (401) — pede novo login no Launcher.</summary>
    SessionInvalid,
    /// <summary>Resposta inesperada (token/assinatura inválidos).</summary>
    Error
}

/// <summary>O que aconteceu pra não renovar. <see cref="Detail"/> é os erros crus (https vs
/// acesso-restrito vs ...) — vai pro diário. <see cref="Message"/> é o que o usuário lê, sem
/// "modo 1"/"falha de negociação" e o caralho.</summary>
public sealed record RefreshResult(RefreshOutcome Outcome, string Message, string? Detail = null);

/// <summary>
/// Renova/ativa a licença via license/refresh|activate, autenticado pelo refresh token da sessão do Launcher.
/// </summary>
internal static class LicenseClient
{
    /// <summary>
    /// Último modo de conexão que funcionou, compartilhado por todas as chamadas do processo,
    /// pra não ficar testando de novo os modos que já falharam.
    /// 0 padrão · 1 direto · 2 proxy do sistema.
    /// </summary>
    private static int _goodMode;

    /// <summary>only HTTPS vá por rede. HTTP puro, exceção: só loopback (Aspire/dev local) — mesma política do launcher.</summary>
    public static bool IsAllowedBase(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));

    /// <summary>Diário do porquê do último Offline (os mesmos texto do já conhecido). Não vai pra tela.</summary>
    public static string? LastNetworkError { get; private set; }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    private static System.Net.Http.HttpClient NewClient(string baseUrl, string userAgent, int mode, TimeSpan? timeout = null)
    {
        var h = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // intranet/captive portal — a API nunca redireciona
            ConnectTimeout = TimeSpan.FromSeconds(8),
        };
        switch (mode)
        {
            case 1: // direto: sem proxy
                h.UseProxy = false;
                break;
            case 2: // proxy do sistema c/ credenciais (corp proxies q pedem auth)
                h.UseProxy = true;
                h.Proxy = WebRequest.GetSystemWebProxy();
                h.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                break;
        }
        var c = new System.Net.Http.HttpClient(h) { BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"), Timeout = timeout ?? TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return c;
    }

    /// <summary>Cadeia de exceções, da externa pra interna (a mensagem de raiz fica no fim).</summary>
    private static string Describe(Exception ex)
    {
        var sb = new System.Text.StringBuilder();
        for (Exception? x = ex; x != null; x = x.InnerException)
            sb.Append(sb.Length > 0 ? " <- " : "").Append(x.GetType().Name).Append(": ").Append(x.Message);
        return sb.ToString();
    }

    private static async Task<HttpResponseMessage?> SendAsync(
        string baseUrl, string userAgent,
        Func<HttpClient, Task<HttpResponseMessage>> call, CancellationToken ct, TimeSpan? timeout = null)
    {
        // Um cliente por modo; o que respondeu fica guardado em OwnedResponse. Ordem: modo que
        // deu bom primeiro, depois 0, 1 e 2.
        var order = new[] { _goodMode, 0, 1, 2 }.Distinct().ToArray();
        var errors = new System.Collections.Generic.List<string>();
        foreach (var mode in order)
        {
            var http = NewClient(baseUrl, userAgent, mode, timeout);
            try
            {
                var resp = await call(http).ConfigureAwait(false);
                _goodMode = mode;
                if (errors.Count > 0) LastNetworkError = "ok no modo " + mode + " depois de: " + string.Join(" | ", errors);
                return new OwnedResponse(resp, http).Response;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                http.Dispose();
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or AuthenticationException)
            {
                errors.Add("modo " + mode + ": " + Describe(ex));
                http.Dispose();
            }
        }
        LastNetworkError = string.Join(" | ", errors);
        return null;
    }

    /// <summary>Mantém vivo o cliente que produziu a resposta; guarda os últimos 8 e descarta o mais antigo.</summary>
    private sealed class OwnedResponse
    {
        private static readonly System.Collections.Generic.List<System.Net.Http.HttpClient> Keep = new();
        private readonly System.Net.Http.HttpClient _owner;
        public HttpResponseMessage Response { get; }
        public OwnedResponse(HttpResponseMessage r, System.Net.Http.HttpClient owner) { Response = r; _owner = owner; lock (Keep) { Keep.Add(owner); if (Keep.Count > 8) { Keep[0].Dispose(); Keep.RemoveAt(0); } } }
    }

    /// <summary>
    /// Versão pública do <see cref="SendAsync"/> (mesma cadeia de modos), com timeout explícito.
    /// </summary>
    public static Task<HttpResponseMessage?> SendWithFallbackAsync(
        string baseUrl, string userAgent,
        Func<HttpClient, Task<HttpResponseMessage>> call, TimeSpan timeout, CancellationToken ct)
        => SendAsync(baseUrl, userAgent, call, ct, timeout);

    private static RefreshResult Offline() => new(RefreshOutcome.Offline, "Sem conexão com o servidor CYRODOR.", LastNetworkError);

    /// <summary>Sessão do Launcher → refresh → token de acesso.</summary>
    public static async Task<(string? token, RefreshResult result)> AccessTokenFromSessionAsync(string userAgent, CancellationToken ct)
    {
        var s = LicenseStore.LoadSession();
        if (s == null || string.IsNullOrEmpty(s.RefreshToken))
            return (null, new RefreshResult(RefreshOutcome.NoSession, "Sem sessão salva: abra o CYRODOR Launcher e entre com a sua conta.", null));
        if (!IsAllowedBase(s.ApiBaseUrl))
            return (null, new RefreshResult(RefreshOutcome.Error, "Endereço do servidor inválido.", null));
        try
        {
            using var resp = await SendAsync(s.ApiBaseUrl, userAgent, h => h.PostAsJsonAsyncSafe("auth/refresh", new { refreshToken = s.RefreshToken }, ct), ct).ConfigureAwait(false);
            if (resp == null) return (null, Offline());
            if (resp.StatusCode == HttpStatusCode.Forbidden)
            {
                var msg = await ProblemAsync(resp, ct).ConfigureAwait(false);
                return (null, new RefreshResult(RefreshOutcome.Denied, msg ?? "Acesso bloqueado pela CYRODOR.", "auth/refresh 403"));
            }
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return (null, new RefreshResult(RefreshOutcome.SessionInvalid, "Sua sessão foi encerrada. Abra o CYRODOR Launcher e entre de novo.", "auth/refresh 401"));
            if (!resp.IsSuccessStatusCode) return (null, new RefreshResult(RefreshOutcome.Offline, $"Servidor CYRODOR indisponível ({(int)resp.StatusCode}).", "auth/refresh " + (int)resp.StatusCode));
            var tk = await resp.Content.ReadFromJsonAsyncSafe<TokenDto>(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(tk?.AccessToken)) return (null, new RefreshResult(RefreshOutcome.Error, "Resposta inválida do servidor CYRODOR.", null));
            if (!string.IsNullOrEmpty(tk.RefreshToken)) { s.RefreshToken = tk.RefreshToken; try { LicenseStore.SaveSession(s); } catch { } }
            return (tk.AccessToken, new RefreshResult(RefreshOutcome.Ok, "", null));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (null, new RefreshResult(RefreshOutcome.Error, "Resposta inválida do servidor CYRODOR.", Describe(ex))); }
    }

    /// <summary>Renova a licença contra license/refresh (ou license/activate quando
    /// <paramref name="product"/> não é o plugin-as) e regrava o token no arquivo compartilhado.</summary>
    public static async Task<RefreshResult> RefreshLicenseAsync(string? accessToken, string? apiBaseUrl, string pluginVersion, string asVersion, string userAgent, CancellationToken ct = default, string? product = null)
    {
        if (accessToken == null)
        {
            // Sem token: usa a sessão salva pelo Launcher.
            var (tk, r) = await AccessTokenFromSessionAsync(userAgent, ct).ConfigureAwait(false);
            if (tk == null) return r;
            accessToken = tk;
        }
        apiBaseUrl ??= LicenseStore.LoadSession()?.ApiBaseUrl ?? "https://api.licensing.example/";
        if (!IsAllowedBase(apiBaseUrl)) return new RefreshResult(RefreshOutcome.Error, "Endereço do servidor inválido.", null);

        try
        {
            var multi = product != null && product.Length > 0 && product != "plugin-as";
            var body = new
            {
                machineId = MachineId.Hash(),
                machineName = Environment.MachineName,
                pluginVersion = multi ? null : pluginVersion,
                asVersion = multi ? null : asVersion,
                product = product ?? "plugin-as",
                userId = UserId.Hash(),
                pluginReported = pluginVersion,
            };
            // Outro produto: activate. plugin-as: refresh.
            using var resp = await SendAsync(apiBaseUrl, userAgent, h =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, multi ? "license/activate" : "license/refresh")
                {
                    Content = new StringContent(JsonSerializer.Serialize(body, Json), System.Text.Encoding.UTF8, "application/json"),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                return h.SendAsync(req, ct);
            }, ct).ConfigureAwait(false);

            if (resp == null) return Offline();
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                return new RefreshResult(RefreshOutcome.SessionInvalid, "Sua sessão foi encerrada. Abra o CYRODOR Launcher e entre de novo.", "license/refresh 401");
            if (resp.StatusCode is HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.Gone)
            {
                var msg = await ProblemAsync(resp, ct).ConfigureAwait(false);
                return new RefreshResult(RefreshOutcome.Denied, msg ?? "Licença negada pelo servidor CYRODOR.", "license/refresh " + (int)resp.StatusCode);
            }
            if (!resp.IsSuccessStatusCode) return new RefreshResult(RefreshOutcome.Offline, $"Servidor CYRODOR indisponível ({(int)resp.StatusCode}).", "license/refresh " + (int)resp.StatusCode);

            var lic = await resp.Content.ReadFromJsonAsyncSafe<LicenseDto>(ct).ConfigureAwait(false);
            var lp = LicenseValidator.Verify(lic?.Token, null);
            if (lp == null) return new RefreshResult(RefreshOutcome.Error, "O servidor devolveu uma licença com assinatura inválida.", null);

            LicenseStore.SaveToken(lic!.Token);
            // O mais recente entre o horário do servidor (no token) e o relógio local.
            var serverNow = lp.ServerTime > DateTimeOffset.UtcNow ? lp.ServerTime : DateTimeOffset.UtcNow;
            var seen = LicenseStore.LoadLastSeen();
            if (seen == null || serverNow > seen.Value) LicenseStore.SaveLastSeen(serverNow);

            // Status de bloqueio ou sem acesso = bloquear.
            var ls = (lp.Status ?? "").ToLowerInvariant();
            if (ls is "cancelled" or "canceled" or "suspended" or "blocked" || !lp.HasAnyAccess)
                return new RefreshResult(RefreshOutcome.Denied, LicenseValidator.BlockMessage(ls), "token status " + ls);
            return new RefreshResult(RefreshOutcome.Ok, "Licença renovada.", null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new RefreshResult(RefreshOutcome.Error, "Falha ao renovar a licença.", Describe(ex)); }
    }

    /// <summary>RFC-7807 "detail" (ou title) do corpo de erro. Best-effort.</summary>
    private static async Task<string?> ProblemAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String) return d.GetString();
            if (doc.RootElement.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String) return t.GetString();
        }
        catch { /* corpo não-JSON: cai no motivo genérico */ }
        return null;
    }

    // Path relativo ao BaseAddress e corpo JSON com charset UTF-8 explícito.
    private static Task<HttpResponseMessage> PostAsJsonAsyncSafe(this System.Net.Http.HttpClient http, string path, object body, CancellationToken ct)
        => http.PostAsync(path, new StringContent(System.Text.Json.JsonSerializer.Serialize(body, Json), System.Text.Encoding.UTF8, "application/json"), ct);

    private static async Task<T?> ReadFromJsonAsyncSafe<T>(this HttpContent c, CancellationToken ct) where T : class
        => System.Text.Json.JsonSerializer.Deserialize<T>(await c.ReadAsStringAsync(ct).ConfigureAwait(false), Json);

    private sealed class TokenDto { public string? AccessToken { get; set; } public string? RefreshToken { get; set; } public long ExpiresIn { get; set; } }
    private sealed class LicenseDto { public string? Token { get; set; } }
}
