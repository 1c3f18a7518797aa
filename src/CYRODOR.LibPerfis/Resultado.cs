/*
 * Outcome of an add: the plan, whether it was applied, the backup copies made, and a one-line
 * message summarising them.
 */
using System.Collections.Generic;
using System.Linq;

namespace CYRODOR.LibPerfis;

sealed record Resultado(Plano Plano, bool Aplicado, IReadOnlyList<string> Backups)
{
    public string? AvisoRegistro { get; init; }

    public string Mensagem => Aplicado
        ? "acrescentado: " + Plano.Resumo() + (Backups.Count > 0 ? " (cópias: " + string.Join(", ", Backups) + ")" : "")
        : Plano.Resumo();
}
