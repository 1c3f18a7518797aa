using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CYRODOR.Licensing;

/// <summary>Conteúdo assinado do token de licença que o servidor devolve.</summary>
internal sealed class LicensePayload
{
    public string License { get; set; } = "";
    public string? Status { get; set; }
    public bool HasAnyAccess { get; set; }
    /// <summary>Até quando vale sem internet.</summary>
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>Horário do servidor quando assinou.</summary>
    public DateTimeOffset ServerTime { get; set; }
}

/// <summary>Resultado de conferir a licença gravada: <see cref="State"/> diz o porquê.</summary>
internal sealed record LicenseCheck(bool Allowed, string State);

/// <summary>
/// Confere o token do servidor: "payload.assinatura" em base64url, ECDSA P-256/SHA-256 sobre o texto do payload.
/// Só a chave pública fica aqui; a privada é do servidor de licenças.
/// </summary>
internal static class LicenseValidator
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF82r9Ymbq9x305KNHoy4oFcgKKf3Pq2pUj+kOgVqEeM+NMwjlRFXCqmcuIV64grBnwTklA82jmqasMx/8l9SjQ==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Payload do token se a assinatura é do servidor (e, com <paramref name="now"/>, se ainda vale); senão null.</summary>
    public static LicensePayload? Verify(string? token, DateTimeOffset? now)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 2) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ec.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                return null;
            var p = JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeFromChars(parts[0]), Json);
            return p == null || (now != null && now > p.ExpiresAt) ? null : p;
        }
        catch { return null; }
    }

    /// <summary>A licença gravada neste computador libera o uso agora? <paramref name="now"/> null = relógio local.</summary>
    public static LicenseCheck EvaluateStored(DateTimeOffset? now)
    {
        var token = LicenseStore.LoadToken();
        if (token == null) return new(false, "missing");
        var p = Verify(token, null);
        if (p == null) return new(false, "invalid");
        var status = (p.Status ?? "").ToLowerInvariant();
        if (status is "cancelled" or "canceled" or "suspended" or "blocked" || !p.HasAnyAccess) return new(false, "blocked");
        // O maior entre agora e o último horário visto: voltar o relógio não estende a licença.
        var t = now ?? DateTimeOffset.UtcNow;
        var seen = LicenseStore.LoadLastSeen();
        if (seen > t) t = seen.Value;
        return t > p.ExpiresAt ? new(false, "expired") : new(true, "valid");
    }

    /// <summary>O que o usuário lê quando o servidor bloqueia a licença.</summary>
    public static string BlockMessage(string? status) => (status ?? "").ToLowerInvariant() switch
    {
        "cancelled" or "canceled" => "Assinatura cancelada. Regularize a assinatura para continuar usando.",
        "suspended" => "Assinatura suspensa. Regularize a assinatura para continuar usando.",
        "blocked" => "Acesso bloqueado pela CYRODOR.",
        _ => "Sua conta não tem acesso liberado a este produto.",
    };
}
