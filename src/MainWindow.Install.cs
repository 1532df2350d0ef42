/*
 * Handles the launcher window's startup, status checks and install or update of the live game
 * client, plus an alpha password dialog built in code. The constructor loads settings and starts
 * fire-and-forget loads for news, events, server status and launcher self-update. It also starts
 * two timers, one for a 30-second refresh and one for a 2-second button check.
 * RefreshLauncherStateAsync compares the local install with remote version data to pick the main
 * button's state. InstallOrUpdateAsync downloads into a temporary workspace, activates the new
 * client and then installs packages, the HD pack and admin mods. The busy flags _isRefreshing,
 * _isInstalling, _isManagingAdminMods and _isManagingHdPack keep these operations from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using Velopack;
using SelsaTor.Services;
using SelsaTor.Models;

namespace SelsaTor;

public partial class MainWindow
{
    /// <summary>
    /// Legacy cleanup runs at most once per root for this window. The root is normalized first so
    /// that different spellings of the same folder share one entry. It is added to the set before
    /// cleanup runs, so an IOException is swallowed and that root is not retried until the next
    /// launch.
    /// </summary>
    private async Task PrepareStorageAsync(string root)
    {
        root=InstallationStorage.NormalizeRoot(root);
        if(!_storagePreparedRoots.Add(root)) return;
        try
        {
            ReportStorageCleanup(await RunLowPriorityIoAsync(()=>InstallationStorage.CleanupLegacy(root)));
        }
        catch(IOException)
        {
        }
    }

    /// <summary>
    /// The workspace is created through RunLowPriorityIoAsync, and any cleanup failures its
    /// constructor collected are shown right away. Callers pair this with CloseWorkspaceAsync.
    /// </summary>
    private async Task<InstallationStorage.Workspace> OpenWorkspaceAsync(string root)
    {
        var workspace=await RunLowPriorityIoAsync(()=>new InstallationStorage.Workspace(root));
        ReportStorageCleanup(workspace.CleanupFailures);
        return workspace;
    }

    /// <summary>
    /// Null is accepted because InstallOrUpdateAsync's finally block can run before a workspace was
    /// opened. Only IO and access errors are turned into a warning listing the workspace path; any
    /// other exception propagates.
    /// </summary>
    private async Task CloseWorkspaceAsync(InstallationStorage.Workspace? workspace)
    {
        if(workspace==null) return;
        try
        {
            await RunLowPriorityIoAsync(workspace.Close);
        }
        catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException)
        {
            ReportStorageCleanup(new[]{workspace.Path});
        }
    }

    /// <summary>
    /// An empty collection shows nothing. Otherwise a single warning lists each failed path on its
    /// own line.
    /// </summary>
    private void ReportStorageCleanup(IReadOnlyCollection<string> failures)
    {
        if(failures.Count==0) return;
        MessageBox.Show("Certains anciens fichiers ou fichiers temporaires n'ont pas pu être supprimés.\nFerme les programmes qui les utilisent. Le nettoyage sera retenté au prochain lancement.\n\n"+string.Join(Environment.NewLine,failures),"Nettoyage Zaltevo",MessageBoxButton.OK,MessageBoxImage.Warning);
    }

    /// <summary>
    /// Deletes the three cached state files under the root's Cache folder. This runs right after a
    /// freshly extracted client is activated, so no record from the replaced install can mark
    /// packages as already up to date.
    /// </summary>
    private static void ClearLiveInstallStates(string root)
    {
        foreach(var fileName in new[]{"mods-state.json","client-state.json","hd-pack-state.json"})
            InstallationStorage.DeleteFile(InstallationStorage.ChildPath(root,Path.Combine("Cache",fileName),false));
    }

    private readonly ServerStatusRefreshCoordinator _serverStatusRefresh=new ServerStatusRefreshCoordinator();
    /// <summary>
    /// Roots whose legacy cleanup has already been attempted in this session, compared without
    /// regard to case.
    /// </summary>
    private readonly HashSet<string> _storagePreparedRoots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _refreshTimer=new DispatcherTimer();
    private readonly DispatcherTimer _steamCheckTimer=new DispatcherTimer();
    /// <summary>
    /// Stays true only while the constructor runs LoadSettings, then is cleared before
    /// UpdateDistributionOptions.
    /// </summary>
    private bool _isLoadingOptions=true;
    /// <summary>
    /// Replaced wholesale by LoadEventsAsync with a non-null list, which is empty when the feed has
    /// no events.
    /// </summary>
    private List<LauncherEvent> _loadedEvents=new List<LauncherEvent>();

    /// <summary>
    /// Order matters here: settings file paths must be set before LoadSettings, and the first
    /// distribution is selected before settings load. The discarded tasks run concurrently. The
    /// news, events, launcher-update and launcher-state loaders shown here catch their own
    /// exceptions.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        MainActionButton.IsEnabled=false;
        VersionSelector.ItemsSource=Distributions;
        VersionSelector.DisplayMemberPath=nameof(GameDistribution.DisplayName);
        _selectedDistribution=Distributions[0];VersionSelector.SelectedIndex=0;
        var settingsFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"SelsaTor");
        Directory.CreateDirectory(settingsFolder);
        _settingsFile=Path.Combine(settingsFolder,"settings.txt");
        _adminModsSettingsFile=Path.Combine(settingsFolder,"admin-mods-enabled.txt");
        _hdPackSettingsFile=Path.Combine(settingsFolder,"hd-pack-enabled.txt");
        LoadSettings();
        _isLoadingOptions=false;
        UpdateDistributionOptions();
        EnsureZaltevoFolders();
        _ = CheckLauncherUpdateAsync();
        _ = RefreshLauncherStateAsync();
        _ = RefreshServerStatusAsync(true);
        // Releases the server status coordinator when the window closes.
        Closed+=(_,_)=>_serverStatusRefresh.Dispose();
        _ = LoadNewsAsync();
        _ = LoadEventsAsync();
        _refreshTimer.Interval=TimeSpan.FromSeconds(30);
        // The server status refresh is started before awaiting the launcher state, so both run at
        // the same time; awaiting it afterwards observes its result or exception.
        _refreshTimer.Tick+=async(_,_)=>
        {
            var statusRefresh=RefreshServerStatusAsync(false);
            await RefreshLauncherStateAsync();
            await statusRefresh;
        };
        _refreshTimer.Start();
        _steamCheckTimer.Interval=TimeSpan.FromSeconds(2);
        // Re-evaluates the main button every 2 seconds, separately from the 30-second refresh,
        // always passing true.
        _steamCheckTimer.Tick+=(_,_)=>UpdateMainActionButtonState(true);
        _steamCheckTimer.Start();
    }

    /// <summary>
    /// Any failure, whether network, malformed JSON or a null Items list (Select throws), ends in
    /// the catch and shows placeholder text. A null deserialization result returns early and leaves
    /// the current text untouched.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var news=JsonSerializer.Deserialize<LauncherNews>(await SharedHttpClient.GetStringAsync(NewsUrl),JsonOptions);
            if(news==null) return;
            PatchVersionText.Text=news.Version;
            PatchItemsText.Text=string.Join(Environment.NewLine,news.Items.Select(item=>"◇ "+item));
        }
        catch
        {
            PatchVersionText.Text="--";
            PatchItemsText.Text="◇ Impossible de charger le dernier patch.";
        }
    }

    /// <summary>
    /// Only the first event is displayed, and the full list is kept in _loadedEvents. An image is
    /// loaded only for a non-blank value. A URI that is not absolute throws, which lands in the
    /// catch and replaces the already-set title and description with the error texts.
    /// </summary>
    private async Task LoadEventsAsync()
    {
        try
        {
            var events=JsonSerializer.Deserialize<LauncherEvents>(await SharedHttpClient.GetStringAsync(EventsUrl),JsonOptions);
            _loadedEvents=events?.Events??new List<LauncherEvent>();
            var firstEvent=_loadedEvents.FirstOrDefault();
            if(firstEvent==null)
            {
                EventTitleText.Text="AUCUN ÉVÉNEMENT";
                EventDescriptionText.Text="Aucun événement prévu pour le moment.";
                EventDateText.Text="--";
                return;
            }
            EventTitleText.Text=firstEvent.Title;
            EventDescriptionText.Text=firstEvent.Description;
            EventDateText.Text=firstEvent.Date;
            if(!string.IsNullOrWhiteSpace(firstEvent.Image))
                EventImage.Source=new BitmapImage(new Uri(firstEvent.Image,UriKind.Absolute));
        }
        catch
        {
            EventTitleText.Text="AUCUN ÉVÉNEMENT";
            EventDescriptionText.Text="Impossible de charger les événements.";
            EventDateText.Text="--";
        }
    }

    /// <summary>
    /// Returns immediately while any install, admin-mod, HD-pack or refresh operation is busy.
    /// Archive distributions are delegated. For the live client, the checks run in priority order:
    /// a missing valheim.exe gives Installer, a pending repair marker gives Réinstaller, then any
    /// version, mod or HD pack mismatch gives Mise à jour, and otherwise the state is Ready. Any
    /// uncaught failure, such as the remote version fetch, falls back to NotInstalled.
    /// </summary>
    private async Task RefreshLauncherStateAsync()
    {
        if(_isRefreshing||_isInstalling||_isManagingAdminMods||_isManagingHdPack) return;
        _isRefreshing=true;UpdateDistributionOptions();
        try
        {
            EnsureZaltevoFolders();
            await PrepareStorageAsync(GetRootPath());
            if(!_selectedDistribution.UsesLiveInstaller)
            {
                await RefreshArchiveDistributionStateAsync();
                return;
            }
            var root=GetRootPath();
            var gamePath=GetGamePath(root);
            var executablePath=Path.Combine(gamePath,"valheim.exe");
            var localVersionPath=Path.Combine(gamePath,"zaltevo.version");
            if(!File.Exists(executablePath))
            {
                _currentState=LauncherState.NotInstalled;MainButtonText.Text="Installer";
                SetClientStatus("INSTALLATION","Zaltevo n'est pas installé.",false);
                return;
            }
            if(InstallationStorage.RequiresRepair(root,"Valheim"))
            {
                _currentState=LauncherState.UpdateRequired;MainButtonText.Text="Réinstaller";
                SetClientStatus("RÉPARATION","Installation interrompue : une réinstallation complète est nécessaire.",false);
                return;
            }
            var client=SharedHttpClient;
            _remoteVersion=(await client.GetStringAsync(RemoteVersionUrl)).Trim();
            var modpackVersion=await GetModpackVersionAsync(client);
            // A missing local version file yields an empty string, which never equals a non-empty
            // remote version, so the game is reported as needing an update.
            var localGameVersion=File.Exists(localVersionPath)?File.ReadAllText(localVersionPath).Trim():"";
            var gameNeedsUpdate=!string.Equals(localGameVersion,_remoteVersion,StringComparison.OrdinalIgnoreCase);
            var modsNeedUpdate=false;
            var hdPackNeedsInstall=_hdPackEnabled&&!await RunLowPriorityIoAsync(()=>IsHdPackInstalled(root));
            // A manifest or state load failure counts as mods needing an update, rather than
            // aborting the whole refresh.
            try
            {
                var manifest=await GetModsManifestAsync(client);
                var state=LoadLauncherState(root);
                modsNeedUpdate=manifest.Packages.Any(package=>!IsPackageUpToDate(state,package));
            }
            catch
            {
                modsNeedUpdate=true;
            }
            if(gameNeedsUpdate||modsNeedUpdate||hdPackNeedsInstall)
            {
                _currentState=LauncherState.UpdateRequired;MainButtonText.Text="Mise à jour";
                // Only one reason is shown, with the game first, then mods, then the HD pack. For
                // example, outdated mods plus a missing HD pack display only the mods message.
                SetClientStatus("MISE À JOUR",gameNeedsUpdate?"Mise à jour jeu disponible : "+_remoteVersion:modsNeedUpdate?"Mise à jour mods disponible.":"Pack de textures HD à installer.",false);
                return;
            }
            _currentState=LauncherState.Ready;MainButtonText.Text="Jouer";
            SetClientStatus("CLIENT ZALTEVO","Zaltevo est à jour : "+modpackVersion,false);
        }
        catch
        {
            _currentState=LauncherState.NotInstalled;MainButtonText.Text="Installer";
            SetClientStatus("ERREUR","Impossible de vérifier la version distante.",false);
        }
        finally
        {
            _isRefreshing=false;UpdateDistributionOptions();
            _launcherStateInitialized=true;
            UpdateMainActionButtonState(_currentState==LauncherState.Ready);
        }
    }

    /// <summary>
    /// The modpack version is used only for display, so a failed fetch gives "--" instead of
    /// failing the refresh.
    /// </summary>
    private async Task<string> GetModpackVersionAsync(HttpClient client)
    {
        try
        {
            return (await client.GetStringAsync(ModpackVersionUrl)).Trim();
        }
        catch
        {
            return "--";
        }
    }

    /// <summary>
    /// Uses Velopack's UpdateManager: a null result means no update is available. If the user
    /// declines, nothing is downloaded. ApplyUpdatesAndRestart exits and relaunches the process, so
    /// the status set before it is the last one shown. Any exception, including running outside a
    /// Velopack install, only changes the status text.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        try
        {
            SetClientStatus("LAUNCHER","Vérification du launcher...",false);
            var manager=new UpdateManager(LauncherUpdateUrl);
            var update=await manager.CheckForUpdatesAsync();
            if(update==null)
            {
                SetClientStatus("LAUNCHER","Launcher à jour.",false);
                return;
            }
            if(MessageBox.Show("Une nouvelle version du launcher Zaltevo est disponible.\n\nLe launcher va se mettre à jour puis redémarrer.","Mise à jour du launcher",MessageBoxButton.OKCancel,MessageBoxImage.Information)!=MessageBoxResult.OK) return;
            SetClientStatus("LAUNCHER","Téléchargement de la mise à jour launcher...",true);
            await manager.DownloadUpdatesAsync(update);
            SetClientStatus("LAUNCHER","Redémarrage du launcher...",false);
            manager.ApplyUpdatesAndRestart(update);
        }
        catch(Exception)
        {
            SetClientStatus("LAUNCHER","Impossible de vérifier la mise à jour launcher.",false);
        }
    }

    /// <summary>
    /// In the Ready state the game is launched only while Steam is running; otherwise the button
    /// state is re-evaluated and nothing starts. Any other state installs or updates the selected
    /// distribution.
    /// </summary>
    private async void MainActionButton_Click(object sender,RoutedEventArgs e)
    {
        if(_isInstalling||_isManagingAdminMods||_isManagingHdPack||_isRefreshing) return;
        if(_currentState==LauncherState.Ready)
        {
            if(!IsSteamRunning())
            {
                UpdateMainActionButtonState(true);
                return;
            }
            LaunchGame();
            return;
        }
        if(_selectedDistribution.UsesLiveInstaller) await InstallOrUpdateAsync(false);
        else await InstallArchiveDistributionAsync(false,null);
    }

    /// <summary>
    /// Repair asks for confirmation and then forces a clean install of the selected distribution.
    /// </summary>
    private async void RepairButton_Click(object sender,RoutedEventArgs e)
    {
        if(_isInstalling||_isManagingAdminMods||_isManagingHdPack||_isRefreshing) return;
        if(MessageBox.Show("La réparation va retélécharger le jeu et tous les packs activés, puis remplacer cette installation.\n\nLes réglages protégés seront conservés. Aucune ancienne installation ne sera gardée.","Réparer Zaltevo",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        if(_selectedDistribution.UsesLiveInstaller) await InstallOrUpdateAsync(true);
        else await InstallArchiveDistributionAsync(true,null);
    }

    /// <summary>
    /// Returns false if an install is already running, or when any step throws after the error has
    /// been shown. Returns true only after the version file, package state and completion marker
    /// are all written.
    /// </summary>
    private async Task<bool> InstallOrUpdateAsync(bool cleanInstall)
    {
 if(_isInstalling) return false;
 _isInstalling=true;UpdateDistributionOptions();
 InstallationStorage.Workspace? workspace=null;
 try
 {
 MainActionButton.IsEnabled=false;
 EnsureZaltevoFolders();ResetProgress();
 var root=GetRootPath();
 var gamePath=InstallationStorage.GamePath(root,"Valheim",false);
workspace=await OpenWorkspaceAsync(root);
 // A pending repair marker turns a normal update into a clean install. A clean install writes the
 // marker at once, so an interruption is detected by RequiresRepair on the next refresh.
 cleanInstall|=InstallationStorage.RequiresRepair(root,"Valheim");
 if(cleanInstall)await RunLowPriorityIoAsync(()=>InstallationStorage.MarkIncomplete(root,"Valheim"));
 SetClientStatus(cleanInstall?"RÉPARATION":"INSTALLATION","Préparation de l'installation...",true);
 var client=SharedHttpClient;
 _remoteVersion=(await client.GetStringAsync(RemoteVersionUrl)).Trim();
 var manifest=await GetModsManifestAsync(client);
 var packageState=LoadLauncherState(root);
 var localVersionPath=Path.Combine(gamePath,"zaltevo.version");
 var localGameVersion=File.Exists(localVersionPath)?File.ReadAllText(localVersionPath).Trim():"";
 // The game is re-downloaded when repairing, when valheim.exe is missing, or when the local
 // version differs from the remote one, ignoring case. In that case every manifest package is also
 // reinstalled.
 var gameNeedsUpdate=cleanInstall||!File.Exists(Path.Combine(gamePath,"valheim.exe"))||!string.Equals(localGameVersion,_remoteVersion,StringComparison.OrdinalIgnoreCase);
 var packagesToInstall=manifest.Packages.Where(package=>gameNeedsUpdate||!IsPackageUpToDate(packageState,package)).ToList();
 // The progress context covers every URL that will be downloaded, with the client zip first when
 // the game is updated.
 var progress=await CreateDownloadProgressContextAsync(gameNeedsUpdate?packagesToInstall.Select(package=>package.Url).Prepend(ClientZipUrl):packagesToInstall.Select(package=>package.Url));

 if(gameNeedsUpdate)
 {
 var clientZipPath=Path.Combine(workspace.Path,"zaltevo-client.zip");
 SetClientStatus("TÉLÉCHARGEMENT","Téléchargement du client Zaltevo...",true);
 await DownloadFileAtomicAsync(ClientZipUrl,clientZipPath,progress);
 SetClientStatus("PRÉPARATION","Vérification et préparation du client...",true);
 var stagingInstallRoot=Path.Combine(workspace.Path,"Game");
 var stagingGamePath=Path.Combine(stagingInstallRoot,"Valheim");
 // The zip is validated and extracted into the workspace staging folder and must contain
 // Valheim/valheim.exe. Protected files from the current install are carried into staging before
 // activation, so user settings survive the swap.
 await RunLowPriorityIoAsync(()=>
 {
 ValidateZip(clientZipPath);
 SafeExtractZipToDirectory(clientZipPath,stagingInstallRoot);
 if(!File.Exists(Path.Combine(stagingGamePath,"valheim.exe"))) throw new InvalidDataException("Archive invalide : valheim.exe est introuvable après extraction.");
workspace.DeleteFile(clientZipPath);
DistributionPackages.PreserveProtectedFiles(gamePath,stagingGamePath,IsProtectedFile);
 });
 SetClientStatus("INSTALLATION","Remplacement de l'installation précédente...",true);
 // After activation the cached state files are deleted and packageState is reset, so every package
 // installed next is recorded from scratch.
 await RunLowPriorityIoAsync(()=>{InstallationStorage.Activate(stagingGamePath,root,"Valheim");ClearLiveInstallStates(root);});
 packageState=new LauncherStateFile();
 }

 // Checked after any activation, so a package install never runs against a folder without the
 // game.
 if(!File.Exists(Path.Combine(gamePath,"valheim.exe"))) throw new InvalidDataException("valheim.exe est absent de l'installation.");
 await RunLowPriorityIoAsync(()=>
 {
 // The install is marked incomplete before packages change. An interruption from here on therefore
 // shows up as a required repair.
 InstallationStorage.MarkIncomplete(root,"Valheim");
 CleanupRemovedPackages(manifest,packageState,gamePath);
 });
await InstallPackagesAsync(manifest,packagesToInstall,packageState,gamePath,workspace,progress);

 // Package state is saved before the HD pack and admin mods, so package progress is kept even if
 // those steps throw.
 await RunLowPriorityIoAsync(()=>SaveLauncherState(root,packageState));
 var shouldInstallHdPack=_hdPackEnabled&&!await RunLowPriorityIoAsync(()=>IsHdPackInstalled(root));
 // A failed HD pack or admin-mod install throws, which skips the completion marker below and
 // leaves the install flagged for repair.
 if(shouldInstallHdPack && !await InstallHdPackAsync(workspace))
 throw new IOException("Le pack HD n'a pas pu être installé. Relance la réinstallation.");
 if(_adminModsEnabled && !await InstallAdminModsAsync(workspace,packageState))
 throw new IOException("Les mods admin n'ont pas pu être installés. Relance la réinstallation.");

 // The state is saved again because the admin-mod install receives packageState. The completion
 // marker is written last, after the version file.
 await RunLowPriorityIoAsync(()=>
 {
 SafeWriteAllText(Path.Combine(gamePath,"zaltevo.version"),_remoteVersion);
SaveLauncherState(root,packageState);
InstallationStorage.MarkComplete(root,"Valheim");
 });

 DownloadProgressBar.Value=100;
 ProgressText.Text="100%";
 DownloadStatusText.Text="Installation terminée.";
 HideProgress();
 SetClientStatus("CLIENT ZALTEVO","Zaltevo est installé et à jour.",false);
 return true;
 }
 catch(Exception ex){HideProgress();SetClientStatus("ERREUR","Erreur pendant l'installation. Relance l'installation pour réessayer.",false);MessageBox.Show(ex.Message,"Erreur SelsaTor",MessageBoxButton.OK,MessageBoxImage.Error);return false;}
 finally
 {
 // The workspace is closed and _isInstalling is cleared before the refresh; otherwise
 // RefreshLauncherStateAsync would return at its busy guard.
 await CloseWorkspaceAsync(workspace);
_isInstalling=false;UpdateDistributionOptions();
await RefreshLauncherStateAsync();
 }
    }

    /// <summary>
    /// Returns the typed password unchanged, or null when the dialog is closed by the ✕ button,
    /// Annuler or Escape. Confirmer and Enter close it only when the password is not blank or
    /// whitespace.
    /// </summary>
    private string? ShowPasswordPrompt()
    {
        var dialog=new Window
        {
            Width=520,Height=285,WindowStartupLocation=WindowStartupLocation.CenterOwner,
            ResizeMode=ResizeMode.NoResize,Owner=this,WindowStyle=WindowStyle.None,
            AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false
        };

        var root=new Border
        {
            CornerRadius=new CornerRadius(5),BorderBrush=CreateBrush("#9B7040"),BorderThickness=new Thickness(1),
            Background=CreateBrush("#F20A0706"),Padding=new Thickness(1)
        };
        // The five rows hold, in order, the header, the label, the password box, a spacer and the
        // button row.
        var grid=new Grid{Margin=new Thickness(22,16,22,22)};grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(40)});grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(52)});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(24)});grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});
        var headerGrid=new Grid();headerGrid.ColumnDefinitions.Add(new ColumnDefinition());headerGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(34)});
        var title=new TextBlock{Text="ACCÈS ZALTEVO V2 — ALPHA",FontFamily=(FontFamily)FindResource("WarFont"),FontSize=19,FontWeight=FontWeights.Black,Foreground=CreateBrush("#E8B866"),VerticalAlignment=VerticalAlignment.Center};
        var closeIcon=new TextBlock{Text="✕",FontFamily=(FontFamily)FindResource("WarFont"),FontSize=17,FontWeight=FontWeights.Bold,Foreground=CreateBrush("#AFA08B"),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        var close=new Button{Content=closeIcon,Background=Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(0),Cursor=System.Windows.Input.Cursors.Hand,Focusable=false};
        close.MouseEnter+=(_,_)=>closeIcon.Foreground=CreateBrush("#E8B866");
        close.MouseLeave+=(_,_)=>closeIcon.Foreground=CreateBrush("#AFA08B");
        close.Click+=(_,_)=>dialog.DialogResult=false;Grid.SetColumn(close,1);
        headerGrid.Children.Add(title);headerGrid.Children.Add(close);
        var prompt=new TextBlock{Text="MOT DE PASSE ALPHA",FontFamily=(FontFamily)FindResource("WarFont"),FontSize=14,FontWeight=FontWeights.Bold,Foreground=CreateBrush("#D6B06A"),Margin=new Thickness(0,12,0,8)};Grid.SetRow(prompt,1);
        var box=new PasswordBox{Height=44,Padding=new Thickness(12,7,12,7),FontFamily=new FontFamily("Segoe UI"),FontSize=17,Foreground=CreateBrush("#FFF1C7"),Background=CreateBrush("#140E0A"),BorderBrush=CreateBrush("#765536"),BorderThickness=new Thickness(1),CaretBrush=CreateBrush("#E8B866"),VerticalContentAlignment=VerticalAlignment.Center};Grid.SetRow(box,2);
        var buttons=new Grid();buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(14)});buttons.ColumnDefinitions.Add(new ColumnDefinition());
        // Confirmer reacts to MouseLeftButtonUp and does nothing while the box holds only
        // whitespace.
        var cancel=CreateSimpleButton("Annuler",true);var ok=CreateSimpleButton("Confirmer",false);Grid.SetColumn(ok,2);ok.MouseLeftButtonUp+=(_,_)=>{if(!string.IsNullOrWhiteSpace(box.Password))dialog.DialogResult=true;};
        cancel.MouseLeftButtonUp+=(_,_)=>dialog.DialogResult=false;
        buttons.Children.Add(cancel);buttons.Children.Add(ok);Grid.SetRow(buttons,4);
        // The keyboard mirrors the buttons: Escape cancels, and Enter confirms only with a
        // non-blank password.
        dialog.KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Escape)dialog.DialogResult=false;if(e.Key==System.Windows.Input.Key.Enter&&!string.IsNullOrWhiteSpace(box.Password))dialog.DialogResult=true;};
        dialog.Loaded+=(_,_)=>box.Focus();
        grid.Children.Add(headerGrid);grid.Children.Add(prompt);grid.Children.Add(box);grid.Children.Add(buttons);
        // Setting DialogResult closes the modal dialog, so only true returns the password.
        root.Child=grid;dialog.Content=root;return dialog.ShowDialog()==true?box.Password:null;
    }
}
