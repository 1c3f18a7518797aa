/*
 * Installs or updates the profile-library tables in each Advance Steel content database found
 * under ProgramData, using the library definition bundled beside the launcher. Targets are
 * filtered by a per-user JSON marker (database file path to applied version) and by the on-disk
 * database version read from the .mdf. Applicable files are grouped by LocalDB series, and each
 * series gets a fresh temporary instance. Each file is attached under a random name, updated, and
 * then detached. The marker is rewritten at the end, and a summary is returned only when something
 * was applied.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using CYRODOR.LibPerfis;
using System.Data.SqlClient;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Tabelas da biblioteca de perfis (CYRODOR.BibliotecaPerfis.json do bundle): instala (ou atualiza) só com o
/// Advance Steel fechado, numa instância LocalDB MTAbibliotecaPerfis efémera. Banco de versão não
/// suportada não é mexido. Falhar é não instalar, não quebrar nada.
/// </summary>
internal static class BibliotecaPerfisInstaller
{
    /// <summary>
    /// The same instance name is created, stopped and deleted for every series group, and the
    /// connection string also points at it.
    /// </summary>
    internal const string Instancia = "MTAbibliotecaPerfis";
    internal const int VersaoSql2019 = 904;
    /// <summary>
    /// Serialises whole runs so that two callers never create or delete the shared instance at the
    /// same time.
    /// </summary>
    private static readonly object Gate = new();

    internal static System.Collections.Generic.List<(string Mdf, string Ldf, string Nome)> Alvos(string programData) =>
        AsVersoes.PastasConteudo(programData).Select(p => (p.Mdf, p.Ldf, p.Nome)).ToList();

    /// <summary>
    /// Reads a little-endian 16-bit value at a fixed offset. For example, bytes 0x88 and 0x03 give
    /// 136 | (3 &lt;&lt; 8) = 904. A file that is too short, a read past its end, or any I/O error
    /// gives -1.
    /// </summary>
    internal static int VersaoArquivo(string mdf)
    {
        try
        {
            using var fs = new FileStream(mdf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < 73830) return -1;
            fs.Seek(73828, SeekOrigin.Begin);
            int b0 = fs.ReadByte(), b1 = fs.ReadByte();
            return b0 < 0 || b1 < 0 ? -1 : b0 | (b1 << 8);
        }
        catch { return -1; }
    }

    private static string MarkerFile => Path.Combine(UserPrefs.Folder, "biblioteca-perfis.json");

    /// <summary>
    /// A missing, unreadable or null JSON file yields an empty map, which makes every target look
    /// pending.
    /// </summary>
    internal static System.Collections.Generic.Dictionary<string, string> LerMarcador(string file)
    {
        try { return JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(file)) ?? new System.Collections.Generic.Dictionary<string, string>(); }
        catch { return new System.Collections.Generic.Dictionary<string, string>(); }
    }

    /// <summary>
    /// Returns the summary text or null; any exception is logged and also becomes null.
    /// </summary>
    public static string? TalvezInstalar(string implDir, bool forcar)
    {
        lock (Gate)
        {
            try { return Instalar(implDir, forcar); }
            catch (Exception ex) { AppLog.Error("biblioteca de perfis", ex); return null; }
        }
    }

    private static string? Instalar(string implDir, bool forcar)
    {
        string jsonFile = Path.Combine(implDir, "CYRODOR.BibliotecaPerfis.json");
        if (!File.Exists(jsonFile)) return null;
        Biblioteca def = Biblioteca.Ler(File.ReadAllText(jsonFile));
        string? erro = def.Validar();
        if (erro != null) { AppLog.Info("biblioteca de perfis inválida no bundle: " + erro); return null; }

        string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var regs = Alvos(pd);
        var marcador = LerMarcador(MarkerFile);
        // A file is kept if the run is forced, has no marker entry, or was marked with another
        // version. For example, a marker value of 1.2 against a bundle version of 1.3 is retried.
        var alvos = regs.Where(a => forcar || !marcador.TryGetValue(a.Mdf, out var v) || v != def.Versao).ToList();
        var aplicaveis = new System.Collections.Generic.List<(string Mdf, string Ldf, string Nome, string Serie)>();
        foreach (var alvo in alvos)
        {
            int v = VersaoArquivo(alvo.Mdf);
            // An unsupported version is skipped without marking, so it is checked again on the
            // next run.
            string? serie = AsVersoes.LocalDbParaArquivo(v);
            if (serie == null) { AppLog.Info($"biblioteca de perfis: {alvo.Nome}: banco versão {v} (conhecidas: 904, 957), não mexido"); continue; }
            aplicaveis.Add((alvo.Mdf, alvo.Ldf, alvo.Nome, serie));
        }
        if (aplicaveis.Count == 0) return null;
        // The Advance Steel check repeats before each group and each file, because the program may
        // open while work is in progress.
        if (BundleInstaller.IsAutoCadRunning()) { AppLog.Info("biblioteca de perfis: Advance Steel aberto — o plugin confere ao abrir"); return null; }
        string? exe = SqlLocalDbExe();
        if (exe == null) { AppLog.Info("biblioteca de perfis: SqlLocalDB.exe não encontrado — o plugin confere ao abrir o AS"); return null; }

        var done = new System.Collections.Generic.List<string>();
        foreach (var grupo in aplicaveis.GroupBy(x => x.Serie))
        {
            if (BundleInstaller.IsAutoCadRunning()) { AppLog.Info("biblioteca de perfis: o Advance Steel abriu — parado"); break; }
            // Cleaning up both before and in finally removes any instance left from a crashed run
            // and never leaves one behind.
            Limpar(exe);
            try
            {
                // The instance is created with this group's series and started; if that fails,
                // only this group is skipped.
                if (Run(exe, $"create {Instancia} {grupo.Key} -s", out string outp) != 0)
                {
                    AppLog.Info("biblioteca de perfis: sem LocalDB " + grupo.Key + " (" + outp.Trim() + ") — o plugin confere ao abrir o AS");
                    continue;
                }
                foreach (var (mdf, ldf, nome, _) in grupo)
                {
                    if (BundleInstaller.IsAutoCadRunning()) { AppLog.Info("biblioteca de perfis: o Advance Steel abriu — parado"); break; }
                    try
                    {
                        var r = AplicarArquivo(mdf, ldf, def);
                        // The marker is set whenever AplicarArquivo returns, even if nothing was
                        // applied; an exception leaves it unset so the file is retried.
                        marcador[mdf] = def.Versao;
                        AppLog.Info($"biblioteca de perfis {def.Versao}: {nome}: {r.Mensagem}" + (r.Plano.Avisos.Count > 0 ? " | avisos: " + string.Join("; ", r.Plano.Avisos) : "") + (r.AvisoRegistro != null ? " | " + r.AvisoRegistro : ""));
                        if (r.Aplicado) done.Add(nome + ": " + r.Plano.Resumo());
                    }
                    catch (Exception ex) { AppLog.Error($"biblioteca de perfis: {nome}", ex); }
                }
            }
            finally { Limpar(exe); }
        }

        // Writing the marker is reached only when work was attempted; a failure here is logged and
        // does not discard the summary.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
            File.WriteAllText(MarkerFile, JsonSerializer.Serialize(marcador, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { AppLog.Error("biblioteca de perfis: marcador", ex); }

        return done.Count > 0 ? "Biblioteca de perfis CYRODOR instalada no " + string.Join("; ", done) + "." : null;
    }

    /// <summary>
    /// A null database omits the Database clause. With pooling off, no connection stays open on the
    /// attached database after its using block.
    /// </summary>
    private static string Conexao(string? db) =>
        "Server=(localdb)\\" + Instancia + ";Integrated Security=true;Pooling=false;Connect Timeout=60" + (db == null ? "" : ";Database=" + db);

    private static Resultado AplicarArquivo(string mdf, string ldf, Biblioteca def)
    {
        // Doubles single quotes inside an N'' literal, so a path containing O'Neil becomes
        // N'O''Neil'.
        static string Lit(string s) => "N'" + s.Replace("'", "''") + "'";
        // Uses 12 hex characters of a new GUID, so the attach name does not clash with other
        // databases on the instance.
        string nome = "CYRODOR_bib_" + Guid.NewGuid().ToString("N")[..12];
        using (var c = new SqlConnection(Conexao("master")))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandTimeout = 120;
            cmd.CommandText = $"CREATE DATABASE [{nome}] ON (FILENAME = {Lit(mdf)}), (FILENAME = {Lit(ldf)}) FOR ATTACH";
            cmd.ExecuteNonQuery();
        }
        try
        {
            using var conn = new SqlConnection(Conexao(nome));
            conn.Open();
            return BibliotecaBanco.Aplicar(conn, def, "launcher " + Hub.LauncherVersion, null);
        }
        finally
        {
            try
            {
                using var c = new SqlConnection(Conexao("master"));
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandTimeout = 120;
                // Single-user mode with immediate rollback drops any remaining sessions so that
                // the detach can release the files. A failure is only logged, so the result or
                // exception from the apply step still stands.
                cmd.CommandText = $"ALTER DATABASE [{nome}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC master.dbo.sp_detach_db @dbname = N'{nome}', @skipchecks = 'true'";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLog.Error($"biblioteca de perfis: desanexar {mdf}", ex); }
        }
    }

    /// <summary>
    /// Exit codes are ignored, so this also works when the instance does not exist.
    /// </summary>
    private static void Limpar(string exe)
    {
        Run(exe, $"stop {Instancia} -k", out _);
        Run(exe, $"delete {Instancia}", out _);
    }

    /// <summary>
    /// Looks in the Program Files tool folders for versions 150, 160 and 170, then in each PATH
    /// entry, and returns the first match.
    /// </summary>
    internal static string? SqlLocalDbExe()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var v in new[] { "150", "160", "170" })
        {
            string p = Path.Combine(pf, "Microsoft SQL Server", v, "Tools", "Binn", "SqlLocalDB.exe");
            if (File.Exists(p)) return p;
        }
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // An entry with invalid path characters throws here and is skipped.
            try { string p = Path.Combine(dir.Trim(), "SqlLocalDB.exe"); if (File.Exists(p)) return p; }
            catch { }
        }
        return null;
    }

    private static int Run(string exe, string args, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // block the child process.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            // After 90 seconds the process is killed and -1 is returned; a start failure also
            // returns -1, with the exception message as output.
            if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } output = "tempo esgotado"; return -1; }
            output = so.Result + se.Result;
            return p.ExitCode;
        }
        catch (Exception ex) { output = ex.Message; return -1; }
    }
}
