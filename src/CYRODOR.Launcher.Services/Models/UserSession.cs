namespace CYRODOR.Launcher.Models;

/// <summary>Sessão de quem entrou: o nome e o e-mail da conta e o token de acesso ao BE.</summary>
public sealed record UserSession(string Name, string Email, string AccessToken);

/// <summary>Entrar (senha, primeiro acesso, convite): Error é o texto do servidor.</summary>
public sealed record LoginResult(bool Ok, string? Error);

/// <summary>Pedir código / trocar senha: Message é o texto para o usuário (do servidor, quando falha).</summary>
public sealed record AuthResult(bool Ok, string? Message);
