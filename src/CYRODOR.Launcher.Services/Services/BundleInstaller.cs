using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using CYRODOR.Launcher.Models;

namespace CYRODOR.Launcher.Services;

/// <summary>Plugin instalado: versão do PackageContents.xml (AppVersion); sem bundle válido, Installed = false.</summary>
public sealed record BundleInstall(bool Installed, string? AppVersion);

/// <summary>
/// Instala o plugin como bundle do Autodesk (CYRODOR.bundle na pasta de plugins, com o
/// PackageContents.xml na raiz e o plugin em Contents). Ao lado do bundle ficam:
/// CYRODOR.bundle.rollback (a versão anterior, para "Voltar atrás"), CYRODOR.bundle.pending
/// (a atualização baixada com o AutoCAD aberto, aplicada na próxima abertura do launcher) e
/// CYRODOR.bundle.dev-{data} (backups do bundle de desenvolvimento, que o launcher nunca apaga).
/// O AutoCAD só carrega pastas terminadas em .bundle, então nenhuma delas é carregada.
/// </summary>
public sealed class BundleInstaller(string pluginsFolder)
{
    public const string BundleName = "CYRODOR.bundle";
    /// <summary>Marca gravada na raiz do bundle que o launcher instalou; sem ela, é um bundle de desenvolvimento.</summary>
    public const string MarkerFile = "installed-by-launcher.txt";

    public string PluginsFolder { get; } = pluginsFolder;
    public string BundleDir => Path.Combine(PluginsFolder, BundleName);
    /// <summary>Pasta do plugin dentro do bundle (DLLs e os JSON da biblioteca de perfis e do detalhamento).</summary>
    public string ImplPath => Path.Combine(BundleDir, "Contents");
    private string RollbackDir => BundleDir + ".rollback";
    private string PendingDir => BundleDir + ".pending";

    /// <summary>True se o bundle instalado foi posto pelo launcher (não é um bundle de desenvolvimento).</summary>
    public bool InstalledByLauncher => File.Exists(Path.Combine(BundleDir, MarkerFile));

    /// <summary>AutoCAD/Advance Steel aberto: os arquivos do bundle e os bancos do AS estão em uso.</summary>
    public static bool IsAutoCadRunning()
    {
        var list = Process.GetProcessesByName("acad");
        foreach (var p in list) p.Dispose();
        return list.Length > 0;
    }

    public BundleInstall GetInstalled()
    {
        var v = ReadVersion(BundleDir);
        return new BundleInstall(v != null, v);
    }

    /// <summary>AppVersion do PackageContents.xml da pasta; null sem o arquivo ou sem a versão.</summary>
    internal static string? ReadVersion(string dir)
    {
        var file = Path.Combine(dir, "PackageContents.xml");
        if (!File.Exists(file)) return null;
        try { return XDocument.Load(file).Root?.Attribute("AppVersion")?.Value is { Length: > 0 } v ? v : null; }
        catch (System.Xml.XmlException) { return null; }
    }

    /// <summary>
    /// Instala o bundle de um pacote .zip (o bundle na raiz do zip ou numa pasta *.bundle dentro dele).
    /// A versão instalada vira a de "Voltar atrás"; um bundle de desenvolvimento vai para um backup.
    /// Com o AutoCAD aberto e o plugin já instalado, nada é mexido: a versão nova fica pendente.
    /// </summary>
    public InstallResult Install(string zipPath)
    {
        var staging = BundleDir + ".new";
        DeleteDir(staging);
        ZipFile.ExtractToDirectory(zipPath, staging);
        var root = ReadVersion(staging) != null ? staging
            : Directory.GetDirectories(staging, "*.bundle").FirstOrDefault(d => ReadVersion(d) != null);
        if (root == null)
        {
            DeleteDir(staging);
            return new InstallResult(false, false, "O arquivo não é um pacote do plugin (falta o PackageContents.xml com AppVersion).", false, false);
        }
        var version = ReadVersion(root);
        File.WriteAllText(Path.Combine(root, MarkerFile), $"CYRODOR Tools {DateTime.Now:yyyy-MM-dd HH:mm}");
        try
        {
            DeleteDir(PendingDir);
            if (Directory.Exists(BundleDir) && IsAutoCadRunning())
            {
                Directory.Move(root, PendingDir);
                AppLog.Info($"plugin {version}: AutoCAD aberto — pendente");
                return new InstallResult(true, false, $"O AutoCAD está aberto: o plugin {version} será instalado na próxima abertura do CYRODOR Tools, com o AutoCAD fechado.", true, false);
            }
            bool reload = IsAutoCadRunning();
            Replace(root);
            AppLog.Info($"plugin {version} instalado em {BundleDir}");
            return new InstallResult(true, true, $"Plugin {version} instalado.", false, reload);
        }
        finally { DeleteDir(staging); }
    }

    /// <summary>Aplica a atualização que ficou pendente na sessão anterior, se o AutoCAD já fechou.</summary>
    public InstallResult ApplyPending()
    {
        if (!Directory.Exists(PendingDir)) return new InstallResult(true, false, "", false, false);
        var version = ReadVersion(PendingDir);
        if (IsAutoCadRunning())
            return new InstallResult(true, false, $"A atualização do plugin para {version} continua pendente: feche o AutoCAD e abra o CYRODOR Tools de novo.", true, false);
        Replace(PendingDir);
        AppLog.Info($"plugin {version}: atualização pendente aplicada");
        return new InstallResult(true, true, $"Plugin atualizado para {version}.", false, false);
    }

    /// <summary>"Voltar atrás": a versão anterior guardada substitui a instalada.</summary>
    public InstallResult Rollback()
    {
        var version = ReadVersion(RollbackDir);
        if (version == null) return new InstallResult(false, false, "Não há versão anterior do plugin guardada.", false, false);
        if (IsAutoCadRunning()) return Busy("voltar à versão anterior");
        DeleteDir(PendingDir);
        Retire(keepRollback: false);
        Directory.Move(RollbackDir, BundleDir);
        AppLog.Info($"plugin de volta à versão {version}");
        return new InstallResult(true, true, $"Plugin de volta à versão {version}.", false, false);
    }

    /// <summary>Remove o plugin, a versão anterior e a pendente; um bundle de desenvolvimento vai para um backup.</summary>
    public InstallResult Uninstall()
    {
        if (!Directory.Exists(BundleDir)) return new InstallResult(false, false, "O plugin não está instalado.", false, false);
        if (IsAutoCadRunning()) return Busy("desinstalar o plugin");
        DeleteDir(PendingDir);
        DeleteDir(RollbackDir);
        Retire(keepRollback: false);
        AppLog.Info("plugin desinstalado de " + BundleDir);
        return new InstallResult(true, true, "Plugin desinstalado.", false, false);
    }

    /// <summary>Backup mais novo do bundle de desenvolvimento (CYRODOR.bundle.dev-{data}); null se não houver.</summary>
    public string? LatestDevBackup() => Directory.Exists(PluginsFolder)
        ? Directory.GetDirectories(PluginsFolder, BundleName + ".dev-*").Max(StringComparer.Ordinal)
        : null;

    /// <summary>Devolve o bundle de desenvolvimento do backup mais novo; o bundle instalado pelo launcher sai.</summary>
    public InstallResult RestoreDevBundle()
    {
        var from = LatestDevBackup();
        if (from == null) return new InstallResult(false, false, "Não há backup do bundle de desenvolvimento.", false, false);
        if (IsAutoCadRunning()) return Busy("restaurar o bundle de desenvolvimento");
        DeleteDir(PendingDir);
        Retire(keepRollback: false);
        Directory.Move(from, BundleDir);
        AppLog.Info("bundle de desenvolvimento restaurado de " + from);
        return new InstallResult(true, true, "Bundle de desenvolvimento restaurado de " + Path.GetFileName(from) + ".", false, false);
    }

    /// <summary>Põe a pasta nova no lugar do bundle, guardando o atual.</summary>
    private void Replace(string newDir)
    {
        Retire(keepRollback: true);
        Directory.Move(newDir, BundleDir);
    }

    /// <summary>
    /// Tira o bundle atual do lugar: o de desenvolvimento vai para um backup com data; o do launcher
    /// vira a versão anterior (keepRollback) ou é apagado.
    /// </summary>
    private void Retire(bool keepRollback)
    {
        if (!Directory.Exists(BundleDir)) return;
        if (!InstalledByLauncher)
            Directory.Move(BundleDir, $"{BundleDir}.dev-{DateTime.Now:yyyyMMdd-HHmmss}");
        else if (keepRollback)
        {
            DeleteDir(RollbackDir);
            Directory.Move(BundleDir, RollbackDir);
        }
        else DeleteDir(BundleDir);
    }

    private static InstallResult Busy(string what) =>
        new(false, false, $"Feche o AutoCAD/Advance Steel para {what}.", false, false);

    private static void DeleteDir(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}
