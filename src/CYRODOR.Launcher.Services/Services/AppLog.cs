using System;
using System.IO;

namespace CYRODOR.Launcher.Services;

/// <summary>Log simples em arquivo, para diagnosticar falhas sem exigir suporte presencial.
/// Fica na pasta do usuário (subpasta logs) e é preservado entre instalações.
/// Nunca lança: logar não pode derrubar o fluxo que tentava diagnosticar.</summary>
public static class AppLog
{
    private const long MaxBytes = 1_048_576; // ~1 MB por arquivo; ao passar, rotaciona (.1 guarda o anterior)
    private static readonly object Gate = new();

    public static string Folder => Path.Combine(UserPrefs.Folder, "logs");
    public static string FilePath => Path.Combine(Folder, "launcher.log");

    /// <summary>Registra um erro com a exceção completa (tipo, mensagem e pilha).</summary>
    public static void Error(string context, Exception? ex) =>
        Write("ERRO", context + (ex is null ? "" : Environment.NewLine + ex));

    public static void Info(string message) => Write("INFO", message);

    private static void Write(string level, string text)
    {
        try
        {
            // The lock only serializes writers within this process.
            lock (Gate)
            {
                // Creating the folder is needed on first run and does nothing if it exists.
                Directory.CreateDirectory(Folder);
                var fi = new FileInfo(FilePath);
                // Size is checked before appending, so the file can pass 1 MB by one line.
                // Overwriting replaces the previous .1, so only one older file is kept.
                if (fi.Exists && fi.Length > MaxBytes) File.Move(FilePath, FilePath + ".1", true);
                var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{level}] {text}{Environment.NewLine}";
                File.AppendAllText(FilePath, line, System.Text.Encoding.UTF8);
            }
        }
        catch { /* o log nunca derruba o fluxo */ }
    }
}
