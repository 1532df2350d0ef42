/*
 * Installs a remote list of admin mods into the local Valheim folder, and refreshes the server
 * status and version shown in the window. InstallAdminModsAsync reads the manifest, checks that
 * the game is installed and opens a workspace if none was passed in. It then downloads every
 * package in parallel and installs each one in turn, recording its files in the launcher state.
 * The install is framed by PrepareAdminModsInstall and CompleteAdminModsInstall. The two refresh
 * methods turn failures into fallback values and drop results from requests that are no longer
 * current.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelsaTor.Models;
using SelsaTor.Services;

namespace SelsaTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true on success, and false on an empty manifest, a missing game, or a caught
        /// error. A workspace passed in is borrowed: errors are rethrown to the caller, and closing
        /// it is left to the caller.
        /// </summary>
        private async Task<bool> InstallAdminModsAsync(
            InstallationStorage.Workspace? workspace = null,
            LauncherStateFile? state = null)
        {
            // This is captured before the workspace may be assigned below, so the finally block
            // only closes a workspace that this call opened itself.
            var ownsWorkspace = workspace == null;
            try
            {
                try
                {
                    ResetProgress();
                    SetClientStatus("MODS ADMIN", "Préparation des mods admin...", true);
                    var manifest = JsonSerializer.Deserialize<AdminModsManifest>(
                        await SharedHttpClient.GetStringAsync(AdminModsManifestUrl),
                        JsonOptions);
                    if (manifest == null || manifest.Dependencies.Count == 0)
                    {
                        HideProgress();
                        SetClientStatus("MODS ADMIN", "Manifest mods admin vide.", false);
                        return false;
                    }

                    var root = workspace?.Root ?? GetRootPath();
                    var gamePath = InstallationStorage.GamePath(root, "Valheim", false);
                    // Without the game executable the method returns false with a status message.
                    if (!File.Exists(Path.Combine(gamePath, "valheim.exe")))
                    {
                        HideProgress();
                        SetClientStatus("MODS ADMIN", "Valheim n'est pas installé.", false);
                        return false;
                    }

                    if (workspace == null)
                        workspace = await OpenWorkspaceAsync(root);
                    // The interrupted-install check runs only when this call opened the workspace
                    // itself.
                    if (ownsWorkspace && InstallationStorage.RequiresRepair(root, "Valheim"))
                        throw new IOException("Réinstalle Zaltevo pour terminer l'installation interrompue.");

                    var downloadsPath = Path.Combine(workspace.Path, "AdminMods");
                    Directory.CreateDirectory(downloadsPath);
                    if (state == null)
                        state = LoadLauncherState(root);

                    // Each download carries its manifest index, which is later shown 1-based in
                    // the install status.
                    var downloads = manifest.Dependencies
                        .Select((dependency, index) => CreateAdminModDownload(dependency, index, downloadsPath))
                        .ToList();
                    var progress = await CreateDownloadProgressContextAsync(
                        downloads.Select(download => download.Url));
                    var completedDownloads = 0;
                    // Limits the work to at most four concurrent downloads.
                    using var downloadGate = new SemaphoreSlim(4);

                    var downloadTasks = downloads.Select(async download =>
                    {
                        await downloadGate.WaitAsync();
                        try
                        {
                            await DownloadFileAtomicAsync(download.Url, download.ZipPath, progress);
                            // Tasks finish concurrently, so the counter is incremented atomically.
                            // With 6 downloads the status reads 1/6 through 6/6 in completion
                            // order, not in manifest order.
                            var completed = Interlocked.Increment(ref completedDownloads);
                            SetClientStatus("TÉLÉCHARGEMENT", $"Mods admin téléchargés : {completed}/{downloads.Count}", true);
                        }
                        finally
                        {
                            downloadGate.Release();
                        }
                    }).ToArray();
                    // ToArray has already started the tasks, so this message can appear after some
                    // per-download counts.
                    SetClientStatus("TÉLÉCHARGEMENT", $"Téléchargement parallèle de {downloads.Count} mod(s) admin...", true);
                    await Task.WhenAll(downloadTasks);

                    // Runs once, after all archives are on disk and before any extraction.
                    await RunLowPriorityIoAsync(() => PrepareAdminModsInstall(root, gamePath, state));

                    // Installation is sequential and in manifest order, unlike the parallel
                    // downloads.
                    foreach (var (package, url, zipPath, index) in downloads)
                    {
                        SetClientStatus("INSTALLATION", $"Installation mod admin {index + 1}/{downloads.Count} : {package.Package}", true);
                        var installedFiles = await RunLowPriorityIoAsync(() =>
                        {
                            // Each archive is validated before its contents are written into the
                            // game folder.
                            ValidateZip(zipPath);
                            return InstallThunderstorePackage(zipPath, gamePath);
                        });
                        var modPackage = new ModPackage
                        {
                            Name = "Admin_" + package.Owner + "_" + package.Package,
                            Source = "AdminThunderstore",
                            Version = package.Version,
                            Url = url
                        };
                        // An existing entry under the same package key is overwritten with the new
                        // version and file list.
                        state.Packages[GetPackageKey(modPackage)] = new PackageInstallState
                        {
                            Version = GetPackageVersionKey(modPackage),
                            InstalledFiles = installedFiles
                        };
                        // The archive is deleted only after its install state has been recorded.
                        await RunLowPriorityIoAsync(() => workspace.DeleteFile(zipPath));
                    }

                    // Receives the state object with every package entry added in the loop above.
                    await RunLowPriorityIoAsync(() => CompleteAdminModsInstall(root, gamePath, state));
                    HideProgress();
                    SetClientStatus("MODS ADMIN", "Mods admin activés.", false);
                    return true;
                }
                catch (Exception error)
                {
                    // With a borrowed workspace the caller handles the error, so no message box is
                    // shown here.
                    if (!ownsWorkspace) throw;
                    HideProgress();
                    SetClientStatus("ERREUR", "Erreur pendant l'installation des mods admin.", false);
                    MessageBox.Show(error.Message, "Erreur mods admin");
                    return false;
                }
            }
            finally
            {
                if (ownsWorkspace)
                    await CloseWorkspaceAsync(workspace);
            }
        }

        private void SetClientStatus(string title, string message, bool showProgress)
        {
            // Invoke blocks the calling thread until the UI is updated. This is needed because
            // download tasks call this method off the UI thread.
            Dispatcher.Invoke(() =>
            {
                StatusTitleText.Text = title;
                UpdateStatusText.Text = message;
                ProgressPanel.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        private async Task RefreshServerStatusAsync(
            GameDistribution distribution,
            ServerStatusRefreshCoordinator.Request request)
        {
            ServerStatusSnapshot status;
            try
            {
                status = await StatusClient.GetStatusAsync(distribution.Id, distribution.StatusUrl, request.Token);
            }
            catch (OperationCanceledException) when (request.Token.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                status = new ServerStatusSnapshot(ServerAvailability.Unknown, null, null);
            }
            // A result from a superseded request is discarded so it cannot overwrite a newer one.
            if (request.IsCurrent)
                ApplyServerStatus(status, null);
        }

        private async Task RefreshVersionAsync(
            GameDistribution distribution,
            ServerStatusRefreshCoordinator.Request request)
        {
            string version;
            try
            {
                // Live-installer distributions read the modpack version URL. The boolean argument
                // is true exactly when the distribution's own version URL is used.
                version = await StatusClient.GetVersionAsync(
                    distribution.UsesLiveInstaller ? ModpackVersionUrl : distribution.VersionUrl,
                    distribution.Id,
                    !distribution.UsesLiveInstaller,
                    request.Token);
            }
            catch (OperationCanceledException) when (request.Token.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                // Any failure other than this request's cancellation is shown as "--".
                version = "--";
            }
            if (!request.IsCurrent) return;

            // Replace is case-insensitive and affects every occurrence, not just a prefix. For
            // example, "beta-0.217.46" becomes "B-0.217.46".
            var shortVersion = version
                .Replace("release-", "", StringComparison.OrdinalIgnoreCase)
                .Replace("beta-", "B-", StringComparison.OrdinalIgnoreCase)
                .Replace("alpha-", "A-", StringComparison.OrdinalIgnoreCase);
            // Longer values are cut to 8 characters, so "B-0.217.46" displays as "B-0.217." and
            // the full string stays in the tooltip.
            VersionText.Text = shortVersion.Length > 8 ? shortVersion.Substring(0, 8) : shortVersion;
            VersionToolTip.Content = version;
        }
    }
}
