/*
 * Exercises BundleInstaller against a throwaway plugins folder: installing bundle zips, refusing
 * zips without PackageContents.xml, keeping one previous version for rollback, deferring updates
 * while a process named acad runs, and backing up a bundle it did not install itself. Version
 * reads AppVersion back from the installed bundle, so the assertions check what ended up on disk
 * and not only the returned result. The last two tests cover the URL filter of AppCatalog and the
 * TrustedPaths string helpers.
 */
using System.Diagnostics;
using System.IO.Compression;
using CYRODOR.Launcher.Services;

namespace CYRODOR.Tests.Services;

public sealed class BundleInstallerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder and installer,
    /// and Dispose deletes it with everything installed.
    /// </summary>
    private readonly string _temp = Directory.CreateTempSubdirectory("cyrodor-bundle-").FullName;
    private readonly BundleInstaller _installer;

    public BundleInstallerTests() => _installer = new BundleInstaller(Path.Combine(_temp, "plugins"));

    public void Dispose() => Directory.Delete(_temp, true);

    /// <summary>A bundle folder with PackageContents.xml of that version and a file in Contents.</summary>
    private string Bundle(string dir, string version)
    {
        Directory.CreateDirectory(Path.Combine(dir, "Contents"));
        // AppVersion in this manifest is what GetInstalled reports back as the version.
        File.WriteAllText(Path.Combine(dir, "PackageContents.xml"),
            $"""<?xml version="1.0"?><ApplicationPackage SchemaVersion="1.0" AppVersion="{version}" Name="CYRODOR Tools"/>""");
        // The dll holds the version text, so files of different versions differ in content.
        File.WriteAllText(Path.Combine(dir, "Contents", "CYRODOR.Tools.dll"), version);
        return dir;
    }

    /// <summary>A package zip; nested puts the bundle in a CYRODOR.bundle folder inside the zip.</summary>
    private string Zip(string version, bool nested = false)
    {
        var zip = Path.Combine(_temp, $"cyrodor-tools-{version}.zip");
        // ZipFile.CreateFromDirectory throws if the zip already exists, so asking again for the
        // same version, as the rollback test does, reuses the first zip.
        if (File.Exists(zip)) return zip;
        var src = Path.Combine(_temp, "src-" + version);
        // nested puts PackageContents.xml one folder below the zip root; both layouts are
        // installed successfully in these tests.
        Bundle(nested ? Path.Combine(src, "CYRODOR.bundle") : src, version);
        ZipFile.CreateFromDirectory(src, zip);
        return zip;
    }

    private string? Version => _installer.GetInstalled().AppVersion;

    [Fact]
    public void InstallsBundleZip()
    {
        var r = _installer.Install(Zip("1.2.0", nested: true));

        // With nothing running, the install is applied at once: changed, not pending, no reload
        // needed.
        Assert.True(r.Ok && r.Changed && !r.Pending && !r.NeedsReload, r.Message);
        Assert.True(_installer.GetInstalled().Installed);
        Assert.Equal("1.2.0", Version);
        Assert.True(_installer.InstalledByLauncher);
        Assert.True(File.Exists(Path.Combine(_installer.ImplPath, "CYRODOR.Tools.dll")));
    }

    [Fact]
    public void RefusesZipWithoutPackageContents()
    {
        // Only a text file, no manifest; the refused install must leave no folder in the plugins
        // folder.
        var src = Directory.CreateDirectory(Path.Combine(_temp, "junk")).FullName;
        File.WriteAllText(Path.Combine(src, "readme.txt"), "x");
        var zip = Path.Combine(_temp, "junk.zip");
        ZipFile.CreateFromDirectory(src, zip);

        var r = _installer.Install(zip);

        Assert.False(r.Ok);
        Assert.False(_installer.GetInstalled().Installed);
        Assert.Empty(Directory.GetDirectories(_installer.PluginsFolder));
    }

    [Fact]
    public void UpdateKeepsPreviousForRollback_UninstallRemovesAll()
    {
        _installer.Install(Zip("1.0.0"));
        _installer.Install(Zip("1.1.0"));
        Assert.Equal("1.1.0", Version);

        var back = _installer.Rollback();
        Assert.True(back.Ok && back.Changed, back.Message);
        Assert.Equal("1.0.0", Version);
        Assert.True(_installer.InstalledByLauncher);
        Assert.False(_installer.Rollback().Ok);   // only one previous version is kept

        // Reinstalling 1.1.0 recreates a previous version, yet Uninstall removes it too, so
        // afterwards neither Rollback nor a second Uninstall has anything to act on.
        _installer.Install(Zip("1.1.0"));
        Assert.True(_installer.Uninstall().Ok);
        Assert.False(_installer.GetInstalled().Installed);
        Assert.False(_installer.Rollback().Ok);
        Assert.False(_installer.Uninstall().Ok);
    }

    [Fact]
    public void UpdateWhileAcadRuns_IsPendingUntilApplyPending()
    {
        _installer.Install(Zip("1.0.0"));
        var zip = Zip("2.0.0");
        // Checked before anything is queued, to show the call is harmless when there is no pending
        // update.
        Assert.False(_installer.ApplyPending().Changed);   // nothing pending

        // A copy of /bin/sleep named acad gives a running process by that name for
        // IsAutoCadRunning to find; the test therefore needs a Unix host with /bin/sleep.
        var acad = Path.Combine(_temp, "acad");
        File.Copy("/bin/sleep", acad);
        File.SetUnixFileMode(acad, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Sleeping 60 seconds keeps it alive through every assertion; the finally block kills it
        // and waits so the later steps see it gone.
        using var p = Process.Start(acad, "60");
        try
        {
            Assert.True(BundleInstaller.IsAutoCadRunning());
            var r = _installer.Install(zip);
            // The update is accepted but only queued, so the installed version stays 1.0.0.
            Assert.True(r.Ok && r.Pending && !r.Changed, r.Message);
            Assert.Equal("1.0.0", Version);

            var still = _installer.ApplyPending();
            Assert.True(still.Pending && !still.Changed);
            Assert.False(_installer.Uninstall().Ok);   // files in use
            Assert.Equal("1.0.0", Version);
        }
        finally
        {
            p.Kill();
            p.WaitForExit();
        }

        // Once the process has exited, the queued 2.0.0 is installed and the replaced 1.0.0
        // becomes the rollback target.
        var applied = _installer.ApplyPending();
        Assert.True(applied.Changed && !applied.Pending, applied.Message);
        Assert.Equal("2.0.0", Version);
        Assert.True(_installer.Rollback().Ok);
        Assert.Equal("1.0.0", Version);
        // Applying empties the queue, so a further call changes nothing.
        Assert.False(_installer.ApplyPending().Changed);
    }

    [Fact]
    public void DevBundleIsBackedUp_AndRestored()
    {
        // A bundle placed in BundleDir by hand, not through Install, is treated as a development
        // bundle and not as installed by the launcher.
        Bundle(_installer.BundleDir, "9.9.9-dev");
        Assert.False(_installer.InstalledByLauncher);
        Assert.Null(_installer.LatestDevBackup());

        _installer.Install(Zip("1.0.0"));
        Assert.Equal("1.0.0", Version);
        // Installing over the development bundle moves it into a backup whose path LatestDevBackup
        // returns.
        var backup = _installer.LatestDevBackup();
        Assert.NotNull(backup);

        var r = _installer.RestoreDevBundle();
        Assert.True(r.Ok && r.Changed, r.Message);
        Assert.Equal("9.9.9-dev", Version);
        Assert.False(_installer.InstalledByLauncher);
        // Restoring consumes the backup folder.
        Assert.False(Directory.Exists(backup));

        // uninstalling a development bundle keeps it as a backup
        Assert.True(_installer.Uninstall().Ok);
        Assert.False(_installer.GetInstalled().Installed);
        Assert.NotNull(_installer.LatestDevBackup());
    }

    [Fact]
    public void SafeUrl_AcceptsOnlyHttpsAndMailto()
    {
        // Only the https and mailto schemes pass; plain http, script, file and scheme-less text
        // are refused.
        Assert.True(AppCatalog.IsSafeUrl("https://produtos.example/#planos"));
        Assert.True(AppCatalog.IsSafeUrl("mailto:suporte@produtos.example"));
        Assert.False(AppCatalog.IsSafeUrl("http://produtos.example/"));
        Assert.False(AppCatalog.IsSafeUrl("javascript:alert(1)"));
        Assert.False(AppCatalog.IsSafeUrl("file:///C:/Windows/System32/calc.exe"));
        Assert.False(AppCatalog.IsSafeUrl("produtos.example"));
    }

    [Fact]
    public void TrustedPaths_AddsFolderWithSubfoldersOnce_AndRemovesIt()
    {
        var folder = @"D:\Plugins\CYRODOR.bundle";
        // With appends the folder plus a trailing \... entry, reusing an existing trailing
        // semicolon instead of doubling it.
        Assert.Equal(@"C:\A;D:\Plugins\CYRODOR.bundle\...", TrustedPaths.With(@"C:\A;", folder));
        // A lone "." value is replaced by the folder entry rather than kept.
        Assert.Equal(@"D:\Plugins\CYRODOR.bundle\...", TrustedPaths.With(".", folder));
        // Null means nothing to change: the entry is already there, matched regardless of case and
        // surrounding quotes.
        Assert.Null(TrustedPaths.With(@"C:\A;""d:\plugins\cyrodor.bundle\...""", folder));
        // Without also matches the folder when it ends in a plain backslash; null again means it
        // was not listed.
        Assert.Equal(@"C:\A", TrustedPaths.Without(@"C:\A;D:\Plugins\CYRODOR.bundle\", folder));
        Assert.Null(TrustedPaths.Without(@"C:\A", folder));
    }
}
