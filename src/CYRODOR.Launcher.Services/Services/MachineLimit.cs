namespace CYRODOR.Launcher.Services;

/// <summary>A recusa da licença foi pelo limite de computadores da conta (409 ou o texto do servidor).</summary>
public static class MachineLimit
{
    public static bool IsHit(string? detail, string? message)
        => detail?.EndsWith(" 409", StringComparison.Ordinal) == true
           || (message?.Contains("limite", StringComparison.OrdinalIgnoreCase) == true
               && (message.Contains("máquina", StringComparison.OrdinalIgnoreCase)
                   || message.Contains("computador", StringComparison.OrdinalIgnoreCase)));
}
