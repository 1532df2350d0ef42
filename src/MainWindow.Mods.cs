/*
 * Downloads and installs game mod archives and reports progress to the window.
 * InstallPackagesAsync downloads every selected package into the workspace through
 * DownloadFileAtomicAsync, with up to four transfers at once, and only then extracts them one at a
 * time, in list order, into the game folder, recording the installed files per package in the
 * launcher state. Each download writes to a ".download" temp file, using parallel byte-range
 * segments when the metadata probed by GetRemoteFileInfoAsync allows it and a single stream
 * otherwise, and retries transient failures with growing delays. Disk writes and single-stream
 * transfers are throttled through the shared DownloadProgressContext, and UI updates are posted to
 * the dispatcher at background priority.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SelsaTor.Models;
using SelsaTor.Services;

namespace SelsaTor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs in two phases: first all archives are downloaded concurrently, then each one is
    /// installed sequentially in its original order. If any download fails, Task.WhenAll rethrows
    /// after every transfer has finished, and nothing is installed. The state passed in is changed
    /// in place: each installed package's entry is replaced by its new version key and file list.
    /// Persisting that state is left to the caller.
    /// </summary>
    private async Task InstallPackagesAsync(
        ModsManifest manifest,
        List<ModPackage> packagesToInstall,
        LauncherStateFile state,
        string gamePath,
        InstallationStorage.Workspace workspace,
        DownloadProgressContext progress)
    {
        // An empty manifest is reported to the user, while an empty selection from a non-empty
        // manifest returns silently with no status change.
        if (manifest.Packages.Count == 0)
        {
            SetClientStatus(
                "MODS",
                "Aucun mod à installer.",
                true
            );

            return;
        }

        if (packagesToInstall.Count == 0)
            return;

        // Archives are staged in a "Mods" folder inside the workspace, not in the game folder, so
        // partial downloads never touch installed files.
        string downloadsPath =
            Path.Combine(
                workspace.Path,
                "Mods"
            );

        Directory.CreateDirectory(
            downloadsPath
        );

        // The list index is put in front of each file name so that two packages whose sanitized
        // source, name and version collide still get distinct zip paths. For example, index 0
        // gives "0-<safe name>.zip". The index is reused later for the "n/total" install status.
        List<(
            ModPackage Package,
            string ZipPath,
            int Index
        )> downloads =
            packagesToInstall.Select(
                (
                    package,
                    index
                )
                => (
                    Package: package,
                    ZipPath: Path.Combine(
                        downloadsPath,
                        $"{index}-" +
                        $"{MakeSafeFileName($"{package.Source}_{package.Name}_{package.Version}")}.zip"
                    ),
                    Index: index
                )
            ).ToList();

        // Shared by all download tasks, so it is only changed through Interlocked.Increment.
        int completedDownloads = 0;
        using SemaphoreSlim downloadGate =
            new(4);

        // ToArray starts every lambda at once, and the semaphore lets at most four of them past
        // WaitAsync at a time. The "parallel download" status below is therefore set after the
        // transfers have already begun.
        Task[] downloadTasks =
            downloads.Select(
                async download =>
                {
                    // The gate is acquired before the try so that Release in the finally block
                    // only runs for a slot that was actually taken.
                    await downloadGate.WaitAsync();

                    try
                    {
                        await DownloadFileAtomicAsync(
                            download.Package.Url,
                            download.ZipPath,
                            progress
                        );

                        // The incremented value is read atomically so that each task reports a
                        // distinct count, for example "3/7", even when two downloads finish
                        // together.
                        int succeeded =
                            Interlocked.Increment(
                                ref completedDownloads
                            );

                        SetClientStatus(
                            "TÉLÉCHARGEMENT",
                            $"Mods téléchargés : {succeeded}/{downloads.Count}",
                            true
                        );
                    }
                    catch (Exception ex)
                    {
                        // Wraps the failure with the package name, source, version and URL so the
                        // message shown to the user identifies which mod failed. The original
                        // exception is kept as the inner exception.
                        throw new InvalidOperationException(
                            "Impossible de télécharger le mod.\n\n" +
                            $"Nom : {download.Package.Name}\n" +
                            $"Source : {download.Package.Source}\n" +
                            $"Version : {download.Package.Version}\n" +
                            $"URL : {download.Package.Url}\n\n" +
                            $"Erreur : {ex.Message}",
                            ex
                        );
                    }
                    finally
                    {
                        downloadGate.Release();
                    }
                }
            ).ToArray();

        SetClientStatus(
            "TÉLÉCHARGEMENT",
            $"Téléchargement parallèle de {downloads.Count} mod(s)...",
            true
        );
        await Task.WhenAll(
            downloadTasks
        );

        // The loop is sequential so that extraction and state updates for one package finish
        // before the next one starts, and overlapping files are written in list order.
        foreach (
            var (
                package,
                packageZipPath,
                index
            ) in downloads
        )
        {
            SetClientStatus(
                "INSTALLATION",
                $"Installation mod {index + 1}/{packagesToInstall.Count} : {package.Name}",
                true
            );

            // The same key is used to look up old files and to store the new entry, so a reinstall
            // or upgrade replaces the previous record instead of adding a second one.
            string packageKey =
                GetPackageKey(package);

            List<string> installedRelativeFiles =
                await RunLowPriorityIoAsync(
                    () =>
                    {
                        // The zip is validated, and the old files removed, on the low-priority I/O
                        // path before extraction. An invalid archive therefore throws before any
                        // files of the previous version are deleted.
                        ValidateZip(
                            packageZipPath
                        );

                        if (
                            state.Packages.TryGetValue(
                                packageKey,
                                out PackageInstallState? existingState
                            )
                        )
                        {
                            RemoveTrackedPackageFiles(
                                state,
                                packageKey,
                                existingState,
                                gamePath
                            );
                        }

                        // The source is matched case-insensitively: "Thunderstore" archives only
                        // contribute their plugin DLLs, and every other source is treated as a
                        // Zaltevo layout that mirrors the game folder.
                        return string.Equals(
                            package.Source,
                            "Thunderstore",
                            StringComparison.OrdinalIgnoreCase
                        )
                            ? InstallThunderstorePackage(
                                packageZipPath,
                                gamePath
                            )
                            : InstallZaltevoPackage(
                                packageZipPath,
                                gamePath
                            );
                    }
                );

            // The state entry is only written after extraction returns. If extraction throws, the
            // old entry stays in the state even though its tracked files may already have been
            // removed.
            state.Packages[
                packageKey
            ] =
                new PackageInstallState
                {
                    Version =
                        GetPackageVersionKey(
                            package
                        ),

                    InstalledFiles =
                        installedRelativeFiles
                };

            // The staged zip is deleted only after its state entry is recorded. A failure earlier
            // in the loop leaves that zip and later ones in the workspace.
            await RunLowPriorityIoAsync(
                () =>
                    workspace.DeleteFile(
                        packageZipPath
                    )
            );
        }

        SetClientStatus(
            "MODS",
            "Mods installés.",
            true
        );
    }

    /// <summary>
    /// Extracts an archive whose layout mirrors the game folder, dropping a shared top-level folder
    /// if there is one. For example, "MyMod/BepInEx/plugins/a.dll" is installed at
    /// "BepInEx/plugins/a.dll" under gamePath. Returns the relative paths reported by
    /// ExtractEntryPreserve for each extracted file.
    /// </summary>
    private List<string>
        InstallZaltevoPackage(
            string zipPath,
            string gamePath
        )
    {
        var installedRelativeFiles =
            new List<string>();

        using var archive =
            OpenZipArchiveRead(zipPath);

        string? rootFolder =
            DetectSingleRootFolder(
                archive
            );

        foreach (
            var entry in
            archive.Entries
        )
        {
            // Directory entries have an empty Name, and are skipped because folders are created as
            // needed for files.
            if (
                string.IsNullOrWhiteSpace(
                    entry.Name
                )
            )
                continue;

            string packagePath =
                entry.FullName.Replace(
                    "\\",
                    "/"
                );

            // Paths are normalized to forward slashes first, because DetectSingleRootFolder
            // returns a prefix ending in "/". Without this, a backslash entry would not match the
            // prefix and would keep its wrapper folder.
            if (
                !string.IsNullOrWhiteSpace(
                    rootFolder
                ) &&
                packagePath.StartsWith(
                    rootFolder,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                packagePath =
                    packagePath.Substring(
                        rootFolder.Length
                    );
            }

            // An entry equal to the root folder itself becomes empty after stripping and is
            // skipped.
            if (
                string.IsNullOrWhiteSpace(
                    packagePath
                )
            )
                continue;

            string destinationPath =
                Path.Combine(
                    gamePath,
                    packagePath
                );

            string? relativePath =
                ExtractEntryPreserve(
                    entry,
                    destinationPath,
                    gamePath
                );

            // A null result is not recorded, so that entry is never tracked for later removal.
            if (
                relativePath is not null
            )
            {
                installedRelativeFiles.Add(
                    relativePath
                );
            }
        }

        return installedRelativeFiles;
    }

    /// <summary>
    /// Returns the first path segment, including its trailing slash, when every entry of the
    /// archive shares it, for example "MyMod/" for "MyMod/a.dll" and "MyMod/b/c.txt". Returns null
    /// for an empty archive, for two different top-level names, or for any file sitting at the
    /// archive root.
    /// </summary>
    private static string? DetectSingleRootFolder(
        ZipArchive archive
    )
    {
        var roots =
            new HashSet<string>(
                StringComparer.OrdinalIgnoreCase
            );

        foreach (
            var entry in
            archive.Entries
        )
        {
            string fullName =
                entry.FullName.Replace(
                    "\\",
                    "/"
                );

            if (
                string.IsNullOrWhiteSpace(
                    fullName
                )
            )
                continue;

            // A file at the root (no slash) or a name starting with "/" (index 0) means there is
            // no wrapper folder, so the search stops immediately.
            int slashIndex =
                fullName.IndexOf('/');

            if (slashIndex <= 0)
                return null;

            // The comparer ignores case, so "Mod/" and "mod/" count as one root.
            roots.Add(
                fullName.Substring(
                    0,
                    slashIndex + 1
                )
            );

            // Exits as soon as a second distinct root appears, without scanning the remaining
            // entries.
            if (roots.Count > 1)
                return null;
        }

        return roots.Count == 1
            ? roots.First()
            : null;
    }

    /// <summary>
    /// Fetches and parses the mod manifest from ModsManifestUrl. HTTP and JSON errors propagate to
    /// the caller, and a literal JSON null is turned into an explicit error.
    /// </summary>
    private async Task<ModsManifest> GetModsManifestAsync(
        HttpClient client
    )
    {
        string json =
            await client.GetStringAsync(
                ModsManifestUrl
            );

        ModsManifest? manifest =
            JsonSerializer.Deserialize<
                ModsManifest
            >(
                json,
                JsonOptions
            );

        if (manifest is null)
            throw new InvalidOperationException(
                "Manifest mods invalide."
            );

        return manifest;
    }

    /// <summary>
    /// Probes metadata for every distinct URL before any download starts, so
    /// DownloadFileAtomicAsync can reuse the length and range support without a second probe.
    /// </summary>
    private async Task<
        DownloadProgressContext
    > CreateDownloadProgressContextAsync(
        IEnumerable<string> urls
    )
    {
        // Blank URLs are dropped, and duplicates that differ only in case are probed once. The
        // first spelling is kept as the key.
        string[] distinctUrls =
            urls.Where(
                url =>
                    !string.IsNullOrWhiteSpace(
                        url
                    )
            ).Distinct(
                StringComparer.OrdinalIgnoreCase
            ).ToArray();

        using SemaphoreSlim metadataGate =
            new(12);

        // GetRemoteFileInfoAsync catches its own network errors and falls back to a plain result,
        // so one unreachable URL does not fail the whole batch.
        RemoteFileInfo[] remoteFiles =
            await Task.WhenAll(
                distinctUrls.Select(
                    async url =>
                    {
                        await metadataGate
                            .WaitAsync()
                            .ConfigureAwait(
                                false
                            );

                        try
                        {
                            return await GetRemoteFileInfoAsync(
                                url
                            ).ConfigureAwait(
                                false
                            );
                        }
                        finally
                        {
                            metadataGate.Release();
                        }
                    }
                ).ToArray()
            ).ConfigureAwait(false);

        var progress =
            new DownloadProgressContext();

        // Task.WhenAll returns results in input order, so remoteFiles[index] belongs to
        // distinctUrls[index].
        for (
            int index = 0;
            index < distinctUrls.Length;
            index++
        )
        {
            progress.RegisterRemoteFile(
                distinctUrls[index],
                remoteFiles[index]
            );
        }

        return progress;
    }

    /// <summary>
    /// Finds the file length, range support, ETag and Last-Modified date in two steps. It first
    /// tries HEAD and accepts that answer only if it shows range support, or a known length below
    /// the segmentation threshold. Otherwise it sends a one-byte ranged GET. Errors in either step
    /// are swallowed and the values gathered so far are returned with SupportsRanges false.
    /// </summary>
    private async Task<RemoteFileInfo>
        GetRemoteFileInfoAsync(
            string url
        )
    {
        HttpClient client =
            SharedHttpClient;

        long length = 0;
        bool supportsRanges = false;
        string? entityTag = null;
        DateTimeOffset? lastModified = null;

        try
        {
            using var request =
                CreateDownloadRequest(
                    HttpMethod.Head,
                    url
                );

            using var response =
                await client.SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead
                    )
                    .ConfigureAwait(false);

            if (
                response.IsSuccessStatusCode
            )
            {
                // A missing Content-Length is stored as 0, which later code treats as an unknown
                // size.
                length =
                    response
                        .Content
                        .Headers
                        .ContentLength
                    ?? 0;

                // Only an "Accept-Ranges: bytes" header counts, compared case-insensitively. Any
                // other value leaves range support off.
                supportsRanges =
                    response.Headers
                        .AcceptRanges
                        .Any(
                            value =>
                                string.Equals(
                                    value,
                                    "bytes",
                                    StringComparison.OrdinalIgnoreCase
                                )
                        );

                entityTag =
                    response.Headers.ETag
                        ?.ToString();

                lastModified =
                    response.Content.Headers
                        .LastModified;

                // A large or unknown-length file without advertised ranges falls through to the
                // GET probe, because that probe may still reveal range support. A small known file
                // does not need segments, so HEAD is enough.
                if (
                    supportsRanges ||
                    (
                        length > 0
                        &&
                        length <
                        SegmentedDownloadThresholdBytes
                    )
                )
                {
                    return new RemoteFileInfo
                    {
                        Length = length,
                        SupportsRanges =
                            supportsRanges,
                        EntityTag =
                            entityTag,
                        LastModified =
                            lastModified
                    };
                }
            }
        }
        catch
        {
            // HEAD peut être bloqué par certains miroirs.
        }

        // Requête GET identique au téléchargement réel :
        // certains miroirs ignorent HEAD mais gèrent les mêmes en-têtes que GET.
        try
        {
            using var request =
                CreateDownloadRequest(
                    HttpMethod.Get,
                    url
                );

            // Asks for only byte 0. A 206 reply proves range support and carries the total size in
            // Content-Range, for example "bytes 0-0/5242880".
            request.Headers.Range =
                new RangeHeaderValue(0, 0);

            using var response =
                await client.SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead
                    )
                    .ConfigureAwait(false);

            if (
                response.StatusCode ==
                HttpStatusCode.PartialContent
            )
            {
                ContentRangeHeaderValue? contentRange =
                    response.Content.Headers
                        .ContentRange;

                // Values from the ranged reply take priority, and the HEAD values fill in whatever
                // that reply omits.
                return new RemoteFileInfo
                {
                    Length =
                        contentRange?.Length
                        ?? length,

                    SupportsRanges = true,

                    EntityTag =
                        response.Headers.ETag
                               ?.ToString()
                        ?? entityTag,

                    LastModified =
                        response.Content.Headers
                               .LastModified
                        ?? lastModified
                };
            }

            // A 200 reply means the server ignored the range and is sending the whole file, so its
            // Content-Length is the full size. The body is not read, and the response is disposed
            // on return.
            if (
                response.IsSuccessStatusCode
            )
            {
                length =
                    response
                        .Content
                        .Headers
                        .ContentLength
                    ?? length;
            }
        }
        catch
        {
            // La connexion individuelle reste valide pour le téléchargement séquentiel.
        }

        // Reached when both probes failed or gave no range support. The download will then use a
        // single stream with whatever length is known.
        return new RemoteFileInfo
        {
            Length = length,
            SupportsRanges = false,
            EntityTag = entityTag,
            LastModified = lastModified
        };
    }

    /// <summary>
    /// Downloads url to destinationPath through a temp file, so destinationPath only ever receives
    /// a file whose size matched the known remote length. Each attempt either breaks on success or,
    /// on failure, retries or rethrows. On the last attempt the retry filter is false, so the final
    /// error always reaches the caller.
    /// </summary>
    private async Task
        DownloadFileAtomicAsync(
            string url,
            string destinationPath,
            DownloadProgressContext progress
        )
    {
        HttpClient client =
            SharedHttpClient;

        // Any URL containing "thunderstore", case-insensitively, gets its own retry count. Every
        // other host gets five attempts.
        bool isThunderstore =
            url.Contains(
                "thunderstore",
                StringComparison.OrdinalIgnoreCase
            );

        int maxAttempts =
            isThunderstore
                ? ThunderstoreDownloadRetryCount
                : 5;

        string? directory =
            Path.GetDirectoryName(
                destinationPath
            );

        if (
            !string.IsNullOrWhiteSpace(
                directory
            )
        )
        {
            Directory.CreateDirectory(
                directory
            );
        }

        // The temp file sits next to the destination, so ReplaceFileWithRetry moves it within the
        // same folder.
        string tempPath =
            destinationPath
            + ".download";

        RemoteFileInfo remoteFile;

        // Reuses metadata from CreateDownloadProgressContextAsync when the URL was probed there.
        // Otherwise it probes now and registers the result, so progress totals also include files
        // added later.
        if (
            !progress.TryGetRemoteFile(
                url,
                out RemoteFileInfo? knownRemoteFile
            )
            ||
            knownRemoteFile is null
        )
        {
            remoteFile =
                await GetRemoteFileInfoAsync(
                    url
                ).ConfigureAwait(
                    false
                );

            progress.RegisterRemoteFile(
                url,
                remoteFile
            );
        }
        else
        {
            remoteFile = knownRemoteFile;
        }

        var fileProgress =
            new FileDownloadProgress(
                progress
            );

        for (
            int attempt = 1;
            attempt <= maxAttempts;
            attempt++
        )
        {
            try
            {
                // Clears leftovers from a previous attempt, so every attempt starts from an empty
                // temp file.
                SafeDeleteFile(
                    tempPath
                );

                int segmentCount =
                    GetSegmentCount(
                        remoteFile
                    );

                // GetSegmentCount returns 1 unless ranges are supported and the file reaches the
                // threshold, so small or non-range files always take the single-stream path.
                if (segmentCount > 1)
                {
                    try
                    {
                        await DownloadSegmentedAsync(
                            client,
                            url,
                            tempPath,
                            remoteFile,
                            segmentCount,
                            fileProgress,
                            progress
                        ).ConfigureAwait(
                            false
                        );
                    }
                    catch (
                        RangeNotSupportedException
                    )
                    {
                        // When a server rejects ranges during segmented transfer, the partial temp
                        // file is discarded and the same attempt continues as a single stream.
                        // SupportsRanges is set to false so later attempts in this loop do not try
                        // segments again.
                        fileProgress.Reset();
                        SafeDeleteFile(
                            tempPath
                        );

                        remoteFile.SupportsRanges =
                            false;

                        await DownloadSingleStreamAsync(
                            client,
                            url,
                            tempPath,
                            remoteFile,
                            fileProgress,
                            progress
                        ).ConfigureAwait(
                            false
                        );
                    }
                }
                else
                {
                    await DownloadSingleStreamAsync(
                        client,
                        url,
                        tempPath,
                        remoteFile,
                        fileProgress,
                        progress
                    ).ConfigureAwait(
                        false
                    );
                }

                // Checked only when the remote length is known (above 0). A mismatch throws
                // IOException, which the filter below treats as retryable, so a truncated file is
                // fetched again instead of being installed.
                if (
                    remoteFile.Length > 0
                    &&
                    new FileInfo(
                        tempPath
                    ).Length !=
                    remoteFile.Length
                )
                {
                    throw new IOException(
                        "Taille téléchargée incorrecte pour "
                        + Path.GetFileName(
                            destinationPath
                        )
                        + "."
                    );
                }

                ReplaceFileWithRetry(
                    tempPath,
                    destinationPath
                );

                UpdateProgress(
                    progress,
                    force: true
                );

                break;
            }
            catch (
                Exception ex
            )
                when (
                    IsRetryableDownloadException(
                        ex
                    )
                    &&
                    attempt <
                    maxAttempts
                )
            {
                // Transient failure with attempts left: the partial file is removed and the UI is
                // refreshed at once, then the loop waits. For example, a 503 on attempt 2 of 5
                // shows "attempt 3/5" and waits GetHttpRetryDelay(2).
                fileProgress.Reset();
                SafeDeleteFile(
                    tempPath
                );
                UpdateProgress(
                    progress,
                    force: true
                );

                int delay =
                    GetHttpRetryDelay(
                        attempt
                    );

                SetDownloadRetryStatus(
                    isThunderstore,
                    attempt,
                    maxAttempts,
                    delay
                );

                await Task.Delay(
                        delay
                    )
                    .ConfigureAwait(
                        false
                    );
            }
            catch
            {
                // Reached for non-retryable errors and for any failure on the last attempt. Cleans
                // up the temp file and rethrows the original exception unchanged.
                fileProgress.Reset();
                SafeDeleteFile(
                    tempPath
                );
                UpdateProgress(
                    progress,
                    force: true
                );

                throw;
            }
        }
    }

    /// <summary>
    /// Streams the whole response into tempPath in full buffer-sized blocks. The server's
    /// Content-Length, when present, overrides the probed length, both in RemoteFileInfo and in the
    /// progress total. Throws EndOfStreamException, an IOException and so retryable, if fewer bytes
    /// arrive than expected.
    /// </summary>
    private async Task DownloadSingleStreamAsync(
        HttpClient client,
        string url,
        string tempPath,
        RemoteFileInfo remoteFile,
        FileDownloadProgress fileProgress,
        DownloadProgressContext progress
    )
    {
        // Holds a stream slot from the shared context for the whole transfer. The outer finally
        // block releases it on every path, including a failed request.
        await progress.WaitForDownloadStreamAsync()
            .ConfigureAwait(false);
        try
        {
            using var request =
                CreateDownloadRequest(
                    HttpMethod.Get,
                    url
                );

            using var response =
                await client.SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead
                    )
                    .ConfigureAwait(false);

            // Throws HttpRequestException for any non-success status, so the caller's retry filter
            // decides whether to try again.
            EnsureDownloadResponseSuccess(
                response
            );

            long responseLength =
                response.Content
                    .Headers
                    .ContentLength
                ?? 0;

            // Falls back to the probed length when the response has no Content-Length. If both are
            // 0, the size check at the end is skipped.
            long expectedLength =
                responseLength > 0
                    ? responseLength
                    : remoteFile.Length;

            if (responseLength > 0)
            {
                remoteFile.Length =
                    responseLength;
            }

            progress.RegisterFileTotal(
                url,
                expectedLength
            );

            // ArrayPool may return a larger array, so every slice below is limited to
            // DownloadBufferSize to keep chunk sizes fixed.
            byte[] buffer =
                ArrayPool<byte>.Shared.Rent(
                    DownloadBufferSize
                );

            try
            {
                await using Stream source =
                    await response.Content
                        .ReadAsStreamAsync()
                        .ConfigureAwait(
                            false
                        );

                await using var destination =
                    new FileStream(
                        tempPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.Read,
                        DownloadBufferSize,
                        FileOptions
                            .SequentialScan
                        |
                        FileOptions
                            .Asynchronous
                    );

                SetLowPriorityFileIo(
                    destination.SafeFileHandle
                );

                long written = 0;

                while (true)
                {
                    // ReadBlockAsync fills the whole buffer unless the stream ends, so every write
                    // except the last is exactly DownloadBufferSize bytes, and 0 means end of
                    // stream.
                    int read =
                        await ReadBlockAsync(
                            source,
                            buffer.AsMemory(
                                0,
                                DownloadBufferSize
                            )
                        )
                        .ConfigureAwait(
                            false
                        );

                    if (read == 0)
                        break;

                    // Each chunk goes through the context's disk-write gate, so concurrent
                    // downloads share the configured number of writers.
                    await WriteDownloadChunkAsync(
                        destination,
                        buffer.AsMemory(0, read),
                        progress
                    ).ConfigureAwait(false);

                    // written counts only bytes actually written. It is compared with
                    // expectedLength after the loop to detect a stream that ended early.
                    written += read;
                    fileProgress.Report(read);

                    UpdateProgress(
                        progress
                    );
                }

                // Flushed through the same gate before the length check, so the file on disk is
                // complete when the caller checks its size.
                await FlushDownloadFileAsync(destination, progress)
                    .ConfigureAwait(false);

                if (
                    expectedLength > 0
                    &&
                    written !=
                    expectedLength
                )
                {
                    throw new EndOfStreamException($"Flux HTTP incomplet : {written}/{expectedLength} octets.");
                }
            }
            finally
            {
                ArrayPool<byte>.Shared
                    .Return(
                        buffer
                    );
            }
        }
        finally
        {
            progress.ReleaseDownloadStream();
        }
    }

    /// <summary>
    /// Preallocates tempPath at the full remote length and downloads segmentCount contiguous byte
    /// ranges concurrently into it. On the first failure the remaining segments are cancelled. A
    /// RangeNotSupportedException from any segment is rethrown in preference to the original error,
    /// so DownloadFileAtomicAsync can fall back to a single stream.
    /// </summary>
    private async Task DownloadSegmentedAsync(
        HttpClient client,
        string url,
        string tempPath,
        RemoteFileInfo remoteFile,
        int segmentCount,
        FileDownloadProgress fileProgress,
        DownloadProgressContext progress
    )
    {
        // A buffer size of 1 turns off FileStream's own buffering, and RandomAccess opens the file
        // for writes at scattered offsets, so segments can write their ranges independently.
        await using var destination =
            new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 1,
                FileOptions
                    .RandomAccess
                | FileOptions
                    .Asynchronous
            );

        SetLowPriorityFileIo(
            destination.SafeFileHandle
        );

        // Sizing the file up front lets each segment write at its final offset, and the final
        // length matches remoteFile.Length even before every range is filled.
        destination.SetLength(
            remoteFile.Length
        );

        // Ceiling division, so the segments together cover every byte. For example, a length of
        // 100 in 3 segments gives a size of (100 + 2) / 3 = 34.
        long segmentSize =
            (
                remoteFile.Length
                + segmentCount
                - 1
            )
            / segmentCount;

        using var cancellation =
            new CancellationTokenSource();

        Task[] tasks =
            Enumerable.Range(
                0,
                segmentCount
            ).Select(
                index =>
                {
                    long start =
                        index
                        * segmentSize;

                    // The last segment is cut off at the final byte. With length 100 and size 34,
                    // index 2 starts at 68 and ends at min(99, 101) = 99, giving ranges 0-33,
                    // 34-67 and 68-99.
                    long end =
                        Math.Min(
                            (
                                remoteFile.Length
                                - 1
                            ),
                            (
                                start
                                + segmentSize
                                - 1
                            )
                        );

                    return DownloadRangeSegmentAsync(
                        client,
                        url,
                        remoteFile,
                        start,
                        end,
                        destination,
                        fileProgress,
                        progress,
                        cancellation.Token
                    );
                }
            ).ToArray();

        try
        {
            await Task.WhenAll(
                tasks
            ).ConfigureAwait(
                false
            );
        }
        catch
        {
            // Stops the other segments, then waits for all of them before the file is disposed, so
            // no write is still running on a closed handle.
            cancellation.Cancel();

            try
            {
                await Task.WhenAll(
                    tasks
                ).ConfigureAwait(
                    false
                );
            }
            catch
            {
                // Exception principale déjà capturée.
            }

            // Searches every faulted segment, not only the first exception, because another
            // segment may have failed first while a later one reported that ranges are
            // unsupported.
            RangeNotSupportedException? rangeException =
                tasks.Where(
                        task =>
                            task.IsFaulted &&
                            task.Exception is not null
                    )
                    .SelectMany(
                        task =>
                            task.Exception!
                                .Flatten()
                                .InnerExceptions
                    )
                    .OfType<
                        RangeNotSupportedException
                    >()
                    .FirstOrDefault();

            if (
                rangeException is not null
            )
            {
                throw rangeException;
            }

            // Rethrows the exception caught by the outer catch, since the inner catch has already
            // ended.
            throw;
        }

        await FlushDownloadFileAsync(destination, progress)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps reading until the buffer is full or the stream ends. A return value below
    /// buffer.Length therefore only happens at end of stream, and 0 means nothing was left.
    /// </summary>
    private static async ValueTask<int>
        ReadBlockAsync(
            Stream source,
            Memory<byte> buffer,
            CancellationToken cancellationToken = default
        )
    {
        int totalRead = 0;

        while (
            totalRead < buffer.Length
        )
        {
            int read =
                await source.ReadAsync(
                        buffer[
                            totalRead..
                        ],
                        cancellationToken
                    )
                    .ConfigureAwait(
                        false
                    );

            if (read == 0)
                break;

            totalRead += read;
        }

        return totalRead;
    }

    /// <summary>
    /// Every sequential write waits for a slot from the shared disk-write gate. The wait comes
    /// before the try, so the slot is released only after it was actually acquired, even if the
    /// write throws.
    /// </summary>
    private static async ValueTask WriteDownloadChunkAsync(
        FileStream destination,
        ReadOnlyMemory<byte> buffer,
        DownloadProgressContext progress,
        CancellationToken cancellationToken = default
    )
    {
        await progress.WaitForDiskWriteAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await destination.WriteAsync(
                buffer,
                cancellationToken
            ).ConfigureAwait(false);
        }
        finally
        {
            progress.ReleaseDiskWrite();
        }
    }

    /// <summary>
    /// Positional write used for segmented downloads. It writes straight to the file handle at
    /// offset without moving the FileStream position, so concurrent segments do not interfere. It
    /// takes the same disk-write gate as the sequential path.
    /// </summary>
    private static async ValueTask WriteDownloadChunkAtAsync(
        FileStream destination,
        ReadOnlyMemory<byte> buffer,
        long offset,
        DownloadProgressContext progress,
        CancellationToken cancellationToken
    )
    {
        await progress.WaitForDiskWriteAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await RandomAccess.WriteAsync(
                destination.SafeFileHandle,
                buffer,
                offset,
                cancellationToken
            ).ConfigureAwait(false);
        }
        finally
        {
            progress.ReleaseDiskWrite();
        }
    }

    /// <summary>
    /// The flush also takes a disk-write slot, so it counts against the same limit as chunk writes.
    /// </summary>
    private static async ValueTask FlushDownloadFileAsync(
        FileStream destination,
        DownloadProgressContext progress,
        CancellationToken cancellationToken = default
    )
    {
        await progress.WaitForDiskWriteAsync(cancellationToken)
            .ConfigureAwait(false);
        try
        {
            await destination.FlushAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            progress.ReleaseDiskWrite();
        }
    }

    /// <summary>
    /// Returns 1 unless the server supports ranges and the file reaches
    /// SegmentedDownloadThresholdBytes. Otherwise it returns one segment per started
    /// MinimumSegmentSizeBytes, clamped to between 2 and 8. For example, 2.5 times the minimum
    /// gives 3 segments, and 20 times the minimum gives 8.
    /// </summary>
    private static int GetSegmentCount(
        RemoteFileInfo remoteFile
    )
    {
        if (
            !remoteFile.SupportsRanges
            ||
            remoteFile.Length <
            SegmentedDownloadThresholdBytes
        )
        {
            return 1;
        }

        return (int)Math.Clamp(
            (
                remoteFile.Length
                + MinimumSegmentSizeBytes
                - 1
            )
            / MinimumSegmentSizeBytes,
            2L,
            8L
        );
    }

    private static HttpRequestMessage CreateDownloadRequest(
        HttpMethod method,
        string url
    )
    {
        // Asks for HTTP/2 but accepts HTTP/1.1 when the server or proxy cannot negotiate it.
        var request =
            new HttpRequestMessage(
                method,
                url
            )
            {
                Version =
                    HttpVersion.Version20,

                VersionPolicy =
                    HttpVersionPolicy
                        .RequestVersionOrLower
            };

        // Les archives sont déjà compressées.
        request.Headers.TryAddWithoutValidation(
            "Accept-Encoding",
            "identity"
        );

        return request;
    }

    /// <summary>
    /// Turns a failed response into an exception. The statuses listed in IsRetryableHttpStatus get
    /// an explicit HttpRequestException carrying the status code and reason. Any other failure
    /// comes from EnsureSuccessStatusCode.
    /// </summary>
    private static void
        EnsureDownloadResponseSuccess(
            HttpResponseMessage response
        )
    {
        if (response.IsSuccessStatusCode)
            return;

        if (
            IsRetryableHttpStatus(
                response.StatusCode
            )
        )
        {
            throw new HttpRequestException(
                "Erreur HTTP temporaire "
                + $"{(int)response.StatusCode} "
                + response.ReasonPhrase,
                inner: null,
                statusCode: response.StatusCode
            );
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Exponential backoff: the delay doubles each attempt from HttpRetryDelayMs, with the
    /// multiplier capped at 32, and the result capped at HttpRetryMaxDelayMs. Attempt 1 waits the
    /// base delay, attempt 3 waits four times it, and attempt 6 and later wait 32 times it.
    /// </summary>
    private static int GetHttpRetryDelay(
        int attempt
    )
    {
        // The exponent is kept within 0 to 5, so the shift below cannot overflow and attempt
        // values of 0 or less still give the base delay.
        int exponent =
            Math.Min(
                Math.Max(
                    0,
                    attempt - 1
                ),
                5
            );

        return Math.Min(
            HttpRetryDelayMs
            * (1 << exponent),
            HttpRetryMaxDelayMs
        );
    }

    private void SetDownloadRetryStatus(
        bool isThunderstore,
        int attempt,
        int maxAttempts,
        int delay
    )
    {
        string source =
            isThunderstore
                ? "Thunderstore"
                : "Le serveur";

        Dispatcher.BeginInvoke(
            System.Windows
                .Threading
                .DispatcherPriority
                .Background,
            () =>
            {
                // The next attempt number is attempt + 1 because this runs before that attempt
                // starts. The seconds use integer division, so 1500 ms shows as "1s".
                DownloadStatusText.Text =
                    $"{source} ne répond pas correctement. "
                    + $"Nouvelle tentative {attempt + 1}/{maxAttempts} "
                    + $"dans {delay / 1000}s...";
            }
        );
    }

    /// <summary>
    /// Returns once the file can be opened for read and write with no sharing, meaning no other
    /// handle holds it. A missing file returns immediately. Repeating the open is left to
    /// RetryFileAction.
    /// </summary>
    private static void WaitUntilFileUnlocked(
        string path
    )
    {
        if (!File.Exists(path))
            return;

        RetryFileAction(
            () =>
            {
                using var stream =
                    new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.None
                    );
            }
        );
    }

    /// <summary>
    /// Server-side and throttling statuses that may succeed on a later try: 500, 502, 503, 504, 408
    /// and 429.
    /// </summary>
    private static bool IsRetryableHttpStatus(
        HttpStatusCode statusCode
    )
    {
        return statusCode is
            HttpStatusCode.InternalServerError or
            HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout or
            HttpStatusCode.RequestTimeout or
            HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Every HttpRequestException, TaskCanceledException or IOException is retried, except HTTP 401
    /// and 403. This includes other statuses such as 404 raised through EnsureSuccessStatusCode,
    /// and the size-mismatch and truncated-stream errors thrown in this file.
    /// </summary>
    private static bool IsRetryableDownloadException(
        Exception ex
    )
    {
        if (
            ex is HttpRequestException
                {
                    StatusCode:
                        HttpStatusCode.Unauthorized
                        or HttpStatusCode.Forbidden
                }
        )
        {
            // Authentification ou autorisation incorrecte.
            return false;
        }

        return ex is HttpRequestException
            or TaskCanceledException
            or IOException;
    }

    /// <summary>
    /// Throttled by ShouldUpdateUi unless force is true. Forced calls are used after a finished
    /// file, a retry or a failure, so the display is never left on an old value.
    /// </summary>
    private void UpdateProgress(
        DownloadProgressContext progress,
        bool force = false)
    {
        if (!progress.ShouldUpdateUi(force))
            return;

        long downloadedBytes =
            progress.DownloadedBytes;

        long totalBytes =
            progress.TotalBytes;

        // With no known total the percentage stays at 0 and the total is shown as "?". For
        // example, 25 MB of 200 MB gives 12.5.
        double percent =
            totalBytes > 0
                ? downloadedBytes
                * 100.0
                / totalBytes
                : 0;

        double bytesPerSecond =
            progress.GetBytesPerSecond();

        // Values are read on the calling thread before the post, and the dispatcher only applies
        // them to the controls.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.
                DispatcherPriority
                    .Background,
            () =>
            {
                // The value is clamped because downloaded bytes can exceed the registered total,
                // for example when a file's real size differs from its probed length.
                DownloadProgressBar.Value =
                    Math.Clamp(
                        percent,
                        0,
                        100
                    );

                ProgressText.Text =
                    $"{percent:0.0}%";

                string totalText =
                    totalBytes > 0
                        ? FormatBytes(
                            totalBytes
                          )
                        : "?";

                DownloadStatusText.Text =
                    $"{FormatBytes(downloadedBytes)} / {totalText}"
                    +
                    $" - {FormatBytes((long)bytesPerSecond)}/s";
            });
    }

    /// <summary>
    /// Installs only the DLLs of a Thunderstore archive, placing each one directly in
    /// BepInEx/plugins under gamePath by file name alone. Entries with the same file name in
    /// different folders therefore map to the same destination.
    /// </summary>
    private List<string>
        InstallThunderstorePackage(
            string zipPath,
            string gamePath
        )
    {
        var installedRelativeFiles =
            new List<string>();

        using var archive =
            OpenZipArchiveRead(zipPath);

        foreach (
            var entry in
            archive.Entries
        )
        {
            if (
                string.IsNullOrWhiteSpace(
                    entry.Name
                )
            )
                continue;

            // Non-DLL files such as manifests, icons and readmes are never extracted for this
            // source.
            if (
                !entry.Name.EndsWith(
                    ".dll",
                    StringComparison.OrdinalIgnoreCase
                )
            )
                continue;

            string fullName =
                entry.FullName.Replace(
                    "\\",
                    "/"
                );

            // DLLs under a "config", "patchers" or "core" folder are skipped, whether that folder
            // is at the archive root or nested. For example, "core/x.dll" and "pkg/patchers/y.dll"
            // are both ignored.
            if (
                fullName.Contains(
                    "/config/",
                    StringComparison.OrdinalIgnoreCase
                )
                ||
                fullName.StartsWith(
                    "config/",
                    StringComparison.OrdinalIgnoreCase
                )
                ||
                fullName.Contains(
                    "/patchers/",
                    StringComparison.OrdinalIgnoreCase
                )
                ||
                fullName.StartsWith(
                    "patchers/",
                    StringComparison.OrdinalIgnoreCase
                )
                ||
                fullName.Contains(
                    "/core/",
                    StringComparison.OrdinalIgnoreCase
                )
                ||
                fullName.StartsWith(
                    "core/",
                    StringComparison.OrdinalIgnoreCase
                )
            )
                continue;

            // The folder structure is flattened: "pkg/plugins/sub/a.dll" becomes
            // BepInEx/plugins/a.dll.
            string destinationPath =
                Path.Combine(
                    gamePath,
                    "BepInEx",
                    "plugins",
                    entry.Name
                );

            string? relativePath =
                ExtractEntryPreserve(
                    entry,
                    destinationPath,
                    gamePath
                );

            if (
                relativePath is not null
            )
            {
                installedRelativeFiles.Add(
                    relativePath
                );
            }
        }

        return installedRelativeFiles;
    }
}
