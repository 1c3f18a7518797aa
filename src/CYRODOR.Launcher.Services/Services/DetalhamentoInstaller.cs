using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using CYRODOR.LibDetalhamento;

namespace CYRODOR.Launcher.Services;

/// <summary>
/// Instala o detalhamento CYRODOR nos bancos .mdf do Advance Steel em
/// C:\ProgramData\Autodesk\Advance Steel {ano}\. Os bancos são anexados numa instância
/// LocalDB própria (MTAdetalhamento). Com o Advance Steel aberto nada é mexido, e o
/// plugin confere ao abrir.
/// </summary>
internal static class DetalhamentoInstaller
{
    private static readonly object Gate = new();

    // anos conhecidos; os instalados que o AsVersoes encontra entram também
    private static readonly string[] Anos = ["2027", "2026", "2025"];

    /// <summary>versão interna do mdf → versão da LocalDB que o abre</summary>
    internal static readonly Dictionary<int, string> VersaoLocalDb = new()
    {
        [904] = "15.0",
        [957] = "16.0",
    };

    internal const string Instancia = "MTAdetalhamento";

    private static string MarkerFile =>
        Path.Combine(UserPrefs.Folder, "detalhamento.json");

    /// <summary>
    /// Bancos candidatos: (mdf, ldf|null, chave do pacote, rótulo), por ano do Advance
    /// Steel e por subpasta de instalação.
    /// </summary>
    internal static List<(string Mdf, string? Ldf, string Chave, string Rotulo)> Alvos(string programData)
    {
        var lista = new List<(string, string?, string, string)>();
        var versoes = Anos.Concat(LibPerfis.AsVersoes.AnosInstalados(programData).Select(a => a.ToString()));
        foreach (var ano in versoes.Distinct())
        {
            var raiz = Path.Combine(programData, "Autodesk", $"Advance Steel {ano}");
            if (!Directory.Exists(raiz)) continue;
            // BRA primeiro, as demais em ordem alfabética
            string[] subs;
            try { subs = Directory.GetDirectories(raiz); } catch { continue; }
            foreach (var sub in subs
                .OrderBy(r => Path.GetFileName(r) == "BRA" ? 0 : 1)   // BRA vence a de fábrica
                .ThenBy(r => r, StringComparer.OrdinalIgnoreCase))
            {
                var dados = Path.Combine(sub, "Steel", "Data");
                if (!Directory.Exists(dados)) continue;
                foreach (var chave in Pacote.Bancos)
                {
                    var nome = chave switch
                    {
                        "ASTORDETAILS" => "AstorDetails",
                        "ASTORSETTINGS" => "AstorSettings",
                        _ => "AstorBase",
                    };
                    var mdf = Path.Combine(dados, nome + ".mdf");
                    if (!File.Exists(mdf)) continue;
                    var ldf = Path.Combine(dados, nome + "_log.ldf");
                    lista.Add((mdf, File.Exists(ldf) ? ldf : null, chave,
                        $"Advance Steel {ano} {Path.GetFileName(sub)} {nome}"));
                }
            }
        }
        return lista;
    }

    /// <summary>
    /// Caminhos completos dos mdf listados em
    /// %AppData%\MTA\AdvanceSteel\detalhamento\fonte.json. São as fontes do pacote e
    /// ficam de fora da instalação.
    /// </summary>
    internal static HashSet<string> Fontes()
    {
        var arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CYRODOR", "AdvanceSteel", "detalhamento", "fonte.json");
        try
        {
            if (File.Exists(arq))
                return new HashSet<string>(
                    JsonSerializer.Deserialize<List<string>>(File.ReadAllText(arq)) ?? [],
                    StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Instala ou atualiza o padrão CYRODOR no(s) LocalDB(s) do cliente. Retorna uma frase
    /// para a bolha do launcher quando algo mudou, e null quando já estava em dia ou não
    /// teve o que fazer. Nunca lança, porque uma falha aqui não pode travar a instalação
    /// do bundle. O lock serializa chamadas concorrentes.
    /// </summary>
    public static string? TalvezInstalar(string implDir, bool forcar)
    {
        lock (Gate)
        {
            try { return Instalar(implDir, forcar); }
            catch (Exception e) { AppLog.Error("detalhamento CYRODOR", e); return null; }
        }
    }

    private static string? Instalar(string implDir, bool forcar)
    {
        var arq = Path.Combine(implDir, "CYRODOR.Detalhamento.json");
        if (!File.Exists(arq)) return null;
        var def = Pacote.Ler(File.ReadAllText(arq));
        var erro = def.Validar();
        if (erro != null) { AppLog.Info("detalhamento CYRODOR inválido no bundle: " + erro); return null; }

        // padronização desligada pelo cliente ou restauração pendente: nada é mexido
        var desligadoCliente = PadraoAs.LerEstado().Desligado;
        if (!PadraoAs.AutomaticoPermitido(desligadoCliente, PadraoAs.PendenteDesde is not null, false))
        { AppLog.Info("detalhamento CYRODOR: padronização desligada pelo cliente (Restaurar o meu AS) ou restauração pendente — não mexido"); return null; }
        var nomes = LerNomes(implDir);
        var fontes = Fontes();
        var marcador = LerMarcador(MarkerFile);
        var pendentes = Alvos(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
            // só bancos com tabelas no pacote e fora das fontes; o marcador pula o que já
            // está na versão alvo, a não ser que forçado
            .Where(a => def.Do(a.Chave).Any() && !fontes.Contains(a.Mdf.ToUpperInvariant()))
            .Where(a => forcar || !marcador.TryGetValue(a.Mdf, out var m) || m != VersaoAlvo(def, a.Chave))
            .ToList();

        // agrupa por instância LocalDB: um pedido por instância, os bancos dela dentro dele
        var porInst = new Dictionary<string, List<(string, string?, string, string)>>();
        foreach (var a in pendentes)
        {
            var versao = VersaoArquivo(a.Mdf);
            if (!VersaoLocalDb.TryGetValue(versao, out var ldb))
            { AppLog.Info($"detalhamento CYRODOR: {a.Rotulo}: banco versão {versao}, sem LocalDB conhecida — não mexido"); continue; }
            if (!porInst.TryGetValue(ldb, out var l)) porInst[ldb] = l = [];
            l.Add(a);
        }
        if (porInst.Count == 0) return null;

        if (BundleInstaller.IsAutoCadRunning())
        { AppLog.Info("detalhamento CYRODOR: Advance Steel aberto — o plugin confere ao abrir"); return null; }

        var exe = SqlLocalDbExe();
        if (exe == null)
        { AppLog.Info("detalhamento CYRODOR: SqlLocalDB.exe não encontrado — o plugin confere ao abrir o AS"); return null; }

        var mudou = new List<string>();
        foreach (var (ldb, grupo) in porInst)
        {
            Limpar(exe);   // recomeço de casa: instância com resíduo é destruída
            try
            {
                // -s já inicia a instância criada
                if (Run(exe, $"create {Instancia} {ldb} -s", out var so) != 0)
                { AppLog.Info($"detalhamento CYRODOR: sem LocalDB {ldb} ({so.Trim()}) — o plugin confere ao abrir o AS"); continue; }
                foreach (var (mdf, ldf, chave, rotulo) in grupo)
            {
                // mdf aberto = o AS trabalhando; attach ler-gravar por baixo dele corrompe
                if (BundleInstaller.IsAutoCadRunning())
                { AppLog.Info("detalhamento CYRODOR: o Advance Steel abriu — parado"); break; }
                try
                {
                    var r = AplicarArquivo(mdf, ldf, chave, def, nomes, out var prep);
                    if (prep.Count > 0)
                    {
                        AppLog.Info("padronizar AS: " + rotulo + ": " + string.Join("; ", prep));
                        mudou.Add(rotulo + ": " + string.Join("; ", prep));
                    }
                    marcador[mdf] = VersaoAlvo(def, chave);   // marca ao tocar: a 2ª passada é no-op
                    AppLog.Info($"detalhamento CYRODOR {def.Versao}: {rotulo}: {r.Mensagem}" +
                                (r.Plano.Conflitos.Count > 0 ? " | mantidos: " + string.Join("; ", r.Plano.Conflitos.Take(10)) : "") +
                                (r.Plano.Avisos.Count > 0 ? " | avisos: " + string.Join("; ", r.Plano.Avisos) : ""));
                    if (r.Gravado)
                        mudou.Add(rotulo + ": " + r.Plano.Resumo());
                }
                catch (Exception e) { AppLog.Error("detalhamento CYRODOR: " + rotulo, e); }
            }
            }
            finally { Limpar(exe); }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarkerFile)!);
            File.WriteAllText(MarkerFile,
                JsonSerializer.Serialize(marcador, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { AppLog.Error("detalhamento CYRODOR: marcador", e); }

        return mudou.Count == 0 ? null : "Detalhamento CYRODOR instalado no " + string.Join("; ", mudou) + ".";
    }

    /// <summary>
    /// Versão que o marcador guarda. É a do pacote mais a da correção de base (ASTORBASE)
    /// ou a da padronização (demais bancos). Mudar qualquer uma delas reaplica o pacote.
    /// </summary>
    internal static string VersaoAlvo(Pacote def, string banco) =>
        def.Versao + (banco == "ASTORBASE" ? "+base1" : "+padrao1");

    /// <summary>Lê o SQL de correção de base de dentro do instalador (recurso embarcado).</summary>
    internal static string? ScriptBase(string nome)
    {
        using var s = typeof(DetalhamentoInstaller).Assembly
            .GetManifestResourceStream("cyrodor/base/" + nome);
        return s == null ? null : new StreamReader(s, Encoding.UTF8).ReadToEnd();
    }

    private static string Conexao(string? db) =>
        "Server=(localdb)\\" + Instancia + ";Integrated Security=true;Pooling=false;Connect Timeout=60" +
        (db == null ? "" : ";Database=" + db);

    /// <summary>Catálogo dos nomes de fábrica dos produtos BRA, do CYRODOR.NomesBra.json do
    /// instalador; null sem o arquivo ou com ele ilegível.</summary>
    private static List<PadraoAs.NomeFabrica>? LerNomes(string implDir)
    {
        try
        {
            var arq = Path.Combine(implDir, "CYRODOR.NomesBra.json");
            return File.Exists(arq) ? PadraoAs.LerNomes(File.ReadAllText(arq)) : null;
        }
        catch (Exception e) { AppLog.Error("padronizar AS: nomes", e); return null; }
    }

    private static ResultadoBanco AplicarArquivo(string mdf, string? ldf, string banco, Pacote def,
        List<PadraoAs.NomeFabrica>? nomes, out List<string> prep)
    {
        string Lit(string s) => "N'" + s.Replace("'", "''") + "'";
        prep = [];
        var dbNome = "CYRODOR_det_" + Guid.NewGuid().ToString("N")[..12];
        using (var con = new SqlConnection(Conexao("master")))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandTimeout = 300;
            // com .ldf: attach puro (SQL recria o log); sem: attach que reconstrói
            cmd.CommandText = ldf != null
                ? $"CREATE DATABASE [{dbNome}] ON (FILENAME = {Lit(mdf)}), (FILENAME = {Lit(ldf)}) FOR ATTACH"
                : $"CREATE DATABASE [{dbNome}] ON (FILENAME = {Lit(mdf)}) FOR ATTACH_REBUILD_LOG";
            cmd.ExecuteNonQuery();
        }
        try
        {
            using var con = new SqlConnection(Conexao(dbNome));
            con.Open();
            // padronização primeiro: sem o backup do AS do cliente nada é gravado
            try { prep = PadraoAs.Preparar(con, banco, "launcher " + Hub.LauncherVersion, nomes, s => AppLog.Info("padronizar AS: " + s)); }
            catch (Exception e) { throw new InvalidOperationException($"sem o backup do AS do cliente ({e.Message}) — nada gravado em {mdf}; tenta de novo na próxima vez", e); }
            var r = DetalhamentoBanco.Aplicar(con, def, banco, "launcher " + Hub.LauncherVersion, null);
            // correção de base no mesmo checkin do pacote
            if (banco == "ASTORBASE")
            {
                try
                {
                    var r2 = LibBase.BaseCyrodor.Aplicar(con, ScriptBase, "launcher " + Hub.LauncherVersion,
                        s => AppLog.Info("base CYRODOR: " + s), false);
                    AppLog.Info($"base CYRODOR 1: {mdf}: {r2.Mensagem}");
                }
                // falhou: o banco não é marcado e a correção volta na próxima vez
                catch (Exception e) { throw new InvalidOperationException($"{r.Mensagem}; correção de base falhou ({e.Message}) em {mdf} — tenta de novo na próxima vez", e); }
            }
            return r;
        }
        finally
        {
            // desanexa sempre: o mdf volta livre para o Advance Steel
            try
            {
                using var con = new SqlConnection(Conexao("master"));
                con.Open();
                using var cmd = con.CreateCommand();
                cmd.CommandTimeout = 120;
                cmd.CommandText = $"ALTER DATABASE [{dbNome}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
                                  $"EXEC master.dbo.sp_detach_db @dbname = N'{dbNome}', @skipchecks = 'true'";
                cmd.ExecuteNonQuery();
            }
            catch (Exception e) { AppLog.Error("detalhamento CYRODOR: desanexar " + mdf, e); }
        }
    }

    /// <summary>Versão interna do .mdf (2 bytes no offset 73828); -1 se ilegível.</summary>
    internal static int VersaoArquivo(string mdf)
    {
        try
        {
            using var fs = new FileStream(mdf, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);   // companheiros e AS seguram shared
            if (fs.Length < 73830) return -1;
            fs.Seek(73828, SeekOrigin.Begin);
            var a = fs.ReadByte(); var b = fs.ReadByte();
            return a < 0 || b < 0 ? -1 : a | (b << 8);
        }
        catch { return -1; }
    }

    internal static Dictionary<string, string> LerMarcador(string arq)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(arq)) ?? []; }
        catch { return []; }
    }

    internal static string? SqlLocalDbExe()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        foreach (var v in new[] { "150", "160", "170" })   // 2019 / 2022 / 2025
        {
            var p = Path.Combine(pf, "Microsoft SQL Server", v, "Tools", "Binn", "SqlLocalDB.exe");
            if (File.Exists(p)) return p;
        }
        // instalações fora do %ProgramFiles%: procura no PATH
        foreach (var pasta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            try { var p = Path.Combine(pasta.Trim(), "SqlLocalDB.exe"); if (File.Exists(p)) return p; }
            catch { }
        }
        return null;
    }

    private static void Limpar(string exe)
    {
        Run(exe, $"stop {Instancia} -k", out _);
        Run(exe, $"delete {Instancia}", out _);
    }

    private static int Run(string exe, string args, out string output)
    {
        output = "";
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(90_000)) { try { p.Kill(); } catch { } output = "tempo esgotado"; return -1; }
            output = so.Result + se.Result;
            return p.ExitCode;
        }
        catch (Exception e) { output = e.Message; return -1; }
    }
}
