using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text.Json;
using CYRODOR.Launcher.Models;
using Microsoft.Win32;

namespace CYRODOR.Launcher.Services;

public sealed record ProgramInstall(
    bool Installed,
    string? Version,     // versão instalada (DisplayVersion do registro ou ProductVersion do exe dev)
    string? Folder,      // pasta do executável
    string? ExeName,
    bool Dev = false)    // build de teste (CYRODOR_*_EXE ou dev-programs.json)
{
    public string? ExePath => Folder != null && ExeName != null ? Path.Combine(Folder, ExeName) : null;
    public static readonly ProgramInstall None = new(false, null, null, null);
}

public static class ProgramInstaller
{
    public static string UninstallKey(string appId) => $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{appId}_is1";

    /// <summary>Modo dev: variável de ambiente com o caminho do .exe local de um produto, ex.:
    /// CYRODOR_ELETROCALHAS_EXE="D:\...\MTA.Eletrocalhas.exe". Serve para testar o launcher contra um pacote
    /// recém-buildado — sem ela, vale a instalação do Inno como para qualquer usuário.</summary>
    public static string DevExeVariable(CatalogProduct p) => "CYRODOR_" + p.LicenseCode.ToUpperInvariant().Replace('-', '_') + "_EXE";

    /// <summary>Arquivo de overrides por produto (JSON {"EL":"Z:\\..\\CYRODOR.Eletrocalhas.exe", ...}) — usado pelo modo
    /// dev (Dev fica true).</summary>
    public static string DevFile => Path.Combine(UserPrefs.Folder, "dev-programs.json");

    /// <summary>Caminho dev de um produto: variável de ambiente (prioridade, para debug pontual) ou o arquivo
    /// dev-programs.json (overrides globais) indexado pelo LicenseCode. Só vale um caminho completo de um
    /// arquivo existente com o nome do executável do produto; senão, null.</summary>
    public static string? DevExe(CatalogProduct p)
    {
        var val = Environment.GetEnvironmentVariable(DevExeVariable(p));
        if (string.IsNullOrWhiteSpace(val))
        {
            try
            {
                if (File.Exists(DevFile))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(DevFile));
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        doc.RootElement.TryGetProperty(p.LicenseCode, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String)
                        val = el.GetString();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            { AppLog.Info("dev-programs.json: " + ex.Message); }
        }
        if (string.IsNullOrWhiteSpace(val)) return null;
        val = Environment.ExpandEnvironmentVariables(val.Trim());
        return Path.IsPathFullyQualified(val) && File.Exists(val)
            && string.Equals(Path.GetFileName(val), p.ExeName, StringComparison.OrdinalIgnoreCase) ? val : null;
    }

    /// <summary>Produto Inno: instalado se o executável existe na pasta. A pasta vem do registro de desinstalação (InstallLocation),
    /// que pode não bater com o caminho-base do spec quando o usuário escolheu outra pasta — por isso a detecção é pelo registro.
    /// Em modo dev (caminho do exe configurado), o instalado é o build local.</summary>
    public static ProgramInstall Detect(CatalogProduct p)
    {
        if (!p.IsInno || p.AppId == null || p.ExeName == null) return ProgramInstall.None;
        var dev = DevExe(p);
        if (dev != null)
            return new ProgramInstall(true, FileVersionInfo.GetVersionInfo(dev).ProductVersion?.Split('+')[0],
                Path.GetDirectoryName(dev), Path.GetFileName(dev), Dev: true);
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })   // por-máquina ou por-usuário
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var sub = baseKey.OpenSubKey(UninstallKey(p.AppId));
                if (sub == null) continue;
                string? folder = (sub.GetValue("InstallLocation") as string)?.TrimEnd('\\');
                string? disp = sub.GetValue("DisplayVersion") as string;
                if (!string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder, p.ExeName)))
                    return new ProgramInstall(true, disp, folder, p.ExeName);
            }
            catch (Exception exOpen) when (exOpen is SecurityException || exOpen is UnauthorizedAccessException || exOpen is IOException) { }   // hive indisponível/sem permissão
        }
        return ProgramInstall.None;
    }

    /// <summary>Comando para abrir um produto: exe (do registro) e argumentos fixos do spec.</summary>
    public static (string exe, string args) LaunchCommand(CatalogProduct p, ProgramInstall inst) =>
        (inst.ExePath ?? throw new InvalidOperationException($"{p.Name} não está instalado."), (p.LaunchArgs ?? "").Trim());

    /// <summary>True se o executável do produto está rodando (nome do processo = ExeName sem .exe); útil para o reinício pós-atualização.</summary>
    public static bool IsRunning(CatalogProduct p)
    {
        if (p.ExeName == null) return false;
        var list = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(p.ExeName));
        foreach (var x in list) x.Dispose();
        return list.Length > 0;
    }

    /// <summary>Baixa e instala/atualiza um Inno. O diálogo de permissão (UAC) é do próprio instalador
    /// (PrivilegesRequired=admin no spec) — o launcher roda sem ser admin.
    /// /CLOSEAPPLICATIONS pede para fechar os programas que usam os arquivos a substituir.</summary>
    public static async Task<InstallResult> InstallAsync(CatalogProduct p, ReleaseInfo release,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (!p.IsInno || release.Product != p.ReleaseProduct)
            return new InstallResult(false, false, $"Pacote errado para o {p.Name}.", false, false);

        string file = await Hub.Updates.DownloadPackageAsync(release with { FileName = AppCatalog.SetupFileName(p, release.Version) }, progress, ct);
        try
        {
            var psi = new ProcessStartInfo(file, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /SP-")
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) };
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("O instalador não abriu.");
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
            {
                bool cancelled = proc.ExitCode is 2 or 5;     // Inno: 2 e 5 = cancelado pelo usuário
                return new InstallResult(false, false, cancelled ? "Instalação cancelada." : $"O instalador terminou com erro ({proc.ExitCode}).", false, false);
            }
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)   // UAC respondido com "Não"
        { return new InstallResult(false, false, "Instalação cancelada (permissão de administrador negada).", false, false); }
        var inst = Detect(p);
        AppLog.Info($"{p.Name} instalado: {inst.Version} em {inst.Folder}");
        return inst.Installed
            ? new InstallResult(true, true, $"{p.Name} {inst.Version} instalado.", false, false)
            : new InstallResult(false, false, $"O instalador terminou, mas o {p.Name} não foi encontrado.", false, false);
    }

    /// <summary>Abre o programa pelo executável do registro.</summary>
    public static async Task<string?> OpenAsync(CatalogProduct p, CancellationToken ct = default)
    {
        var inst = Detect(p);
        if (!inst.Installed || inst.ExePath == null) return $"{p.Name} não está instalado neste computador.";
        if (!Hub.IsMock)
        {
            var session = Hub.Auth.Current;   // heartbeat de licença
            if (session != null)
            {
                var r = await CYRODOR.Licensing.LicenseClient.RefreshLicenseAsync(
                    session.AccessToken, Hub.Config.Api.BaseUrl, p.LicenseCode + "-" + (inst.Version ?? "?"),
                    asVersion: "", userAgent: "CYRODOR.Launcher/" + Hub.LauncherVersion, ct: ct,
                    product: p.LicenseCode);
                AppLog.Info($"licença {p.LicenseCode}: {r.Outcome} {r.Message} {r.Detail}");
                if (r.Outcome is CYRODOR.Licensing.RefreshOutcome.Denied)
                    return r.Message;
            }
        }
        try
        {
            var (exe, args) = LaunchCommand(p, inst);
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = inst.Folder })?.Dispose();
            return null;
        }
        catch (Exception ex)
        { AppLog.Error("abrir " + p.Name, ex); return $"Não foi possível abrir o {p.Name}: {ex.Message}"; }
    }
}
