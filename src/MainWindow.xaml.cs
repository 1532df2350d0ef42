/*
 * Brush helpers for the window's styling sit alongside nested types for download bookkeeping and
 * plain data shapes. DownloadProgressContext is shared across concurrent file transfers: it sums
 * expected and received bytes, hands out two gates (up to eight streams at once, one disk writer),
 * smooths a speed figure and rate-limits UI refreshes. Each FileDownloadProgress adds its bytes to
 * that shared context and can later take back exactly what it added. The remaining classes only
 * carry values for grants, distributions, news, events, packages and HD pack state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using SelsaTor.Models;
using SelsaTor.Services;

namespace SelsaTor;

public partial class MainWindow : Window
{
    internal static SolidColorBrush CreateBrush(string color)
    {
        // ConvertFromString throws on a string it cannot parse, so callers must pass a valid color
        // name or hex value.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    internal static ImageBrush CreateRedButtonTextureBrush(double opacity)
    {
        var brush = new ImageBrush
        {
            ImageSource = new BitmapImage(new Uri("pack://application:,,,/Assets/button_texture_red.png", UriKind.Absolute))
        };
        // Crops the texture to its centre: 0.18 + 0.64 = 0.82 and 0.2 + 0.6 = 0.8 leave equal
        // margins on each side, and Fill stretches that region over the target.
        brush.Viewbox = new Rect(0.18, 0.2, 0.64, 0.6);
        brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
        brush.Stretch = Stretch.Fill;
        brush.Opacity = opacity;
        return brush;
    }

    private sealed class AlphaAccessGrant
    {
        public DistributionManifest Manifest { get; set; } = new();

        public DateTimeOffset ExpiresAt { get; set; }

        public string SessionToken { get; set; } = "";

        public DateTimeOffset SessionExpiresAt { get; set; }
    }

    private sealed class DownloadProgressContext
    {
        /// <summary>
        /// Holds the last size registered per URL, compared case-insensitively, so registering the
        /// same URL twice changes TotalBytes by the difference instead of counting the file again.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _fileTotals = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, RemoteFileInfo> _remoteFiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _speedSync = new();
        /// <summary>
        /// At most eight holders at once; the disk gate below allows one.
        /// </summary>
        private readonly SemaphoreSlim _downloadStreamGate = new(8);
        private readonly SemaphoreSlim _diskWriteGate = new(1, 1);

        private long _totalBytes;
        private long _downloadedBytes;
        private long _lastUiUpdateTimestamp;
        private long _lastSpeedBytes;
        private long _lastSpeedTimestamp;
        private double _smoothedBytesPerSecond;

        public long TotalBytes
        {
            // Reads clamp to zero because AddTotalBytes accepts negative deltas.
            get => Math.Max(0, Interlocked.Read(ref _totalBytes));
            set => Interlocked.Exchange(ref _totalBytes, Math.Max(0, value));
        }

        public long DownloadedBytes => Math.Max(0, Interlocked.Read(ref _downloadedBytes));

        public void AddTotalBytes(long bytes)
        {
            if (bytes != 0)
                Interlocked.Add(ref _totalBytes, bytes);
        }

        /// <summary>
        /// Lock-free upsert: the first size for a URL adds it in full (100 adds 100), a later
        /// different size adds only the delta (then 150 adds 50), and an equal size or any value of
        /// zero or less changes nothing. Failed TryAdd or TryUpdate calls mean another thread
        /// changed the entry, so the loop re-reads and retries.
        /// </summary>
        public void RegisterFileTotal(string url, long bytes)
        {
            if (bytes <= 0)
                return;

            long previous;
            while (true)
            {
                if (!_fileTotals.TryGetValue(url, out previous))
                {
                    if (!_fileTotals.TryAdd(url, bytes))
                        continue;

                    AddTotalBytes(bytes);
                    return;
                }

                if (previous == bytes)
                    return;

                if (_fileTotals.TryUpdate(url, bytes, previous))
                    break;
            }

            // previous is the value TryUpdate just replaced, so only the change reaches the total.
            AddTotalBytes(bytes - previous);
        }

        public void RegisterRemoteFile(string url, RemoteFileInfo remoteFile)
        {
            // Replaces any earlier info for the URL; a non-positive Length leaves the totals
            // untouched.
            _remoteFiles[url] = remoteFile;
            RegisterFileTotal(url, remoteFile.Length);
        }

        public bool TryGetRemoteFile(string url, out RemoteFileInfo? remoteFile)
        {
            return _remoteFiles.TryGetValue(url, out remoteFile);
        }

        public void AddDownloadedBytes(long bytes)
        {
            if (bytes != 0)
                Interlocked.Add(ref _downloadedBytes, bytes);
        }

        /// <summary>
        /// Each completed wait must be matched by one ReleaseDownloadStream, or the eight slots run
        /// out.
        /// </summary>
        public Task WaitForDownloadStreamAsync(CancellationToken cancellationToken = default)
        {
            return _downloadStreamGate.WaitAsync(cancellationToken);
        }

        public void ReleaseDownloadStream()
        {
            _downloadStreamGate.Release();
        }

        public Task WaitForDiskWriteAsync(CancellationToken cancellationToken = default)
        {
            return _diskWriteGate.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// The disk gate has a maximum count of one, so releasing without a matching wait throws
        /// SemaphoreFullException.
        /// </summary>
        public void ReleaseDiskWrite()
        {
            _diskWriteGate.Release();
        }

        /// <summary>
        /// The first call only records a baseline and returns 0. Later calls take the rate since
        /// the previous call and blend it in with a 0.75 s time constant; for example smoothed 1000
        /// B/s, instant 2000 B/s and 0.75 s elapsed give alpha of about 0.632 and a result of about
        /// 1632 B/s.
        /// </summary>
        public double GetBytesPerSecond()
        {
            lock (_speedSync)
            {
                var now = Stopwatch.GetTimestamp();
                var downloaded = DownloadedBytes;

                if (_lastSpeedTimestamp == 0)
                {
                    _lastSpeedTimestamp = now;
                    _lastSpeedBytes = downloaded;
                    return 0;
                }

                // The downloaded count can fall when a file rolls back or resets, so the baseline
                // and smoothing restart rather than yield a negative rate.
                if (downloaded < _lastSpeedBytes)
                {
                    _lastSpeedTimestamp = now;
                    _lastSpeedBytes = downloaded;
                    _smoothedBytesPerSecond = 0;
                    return 0;
                }

                var elapsedSeconds = (double)(now - _lastSpeedTimestamp) / Stopwatch.Frequency;
                if (elapsedSeconds <= 0)
                    return _smoothedBytesPerSecond;

                var instantBytesPerSecond = Math.Max(0, downloaded - _lastSpeedBytes) / elapsedSeconds;
                const double timeConstantSeconds = 0.75;
                var alpha = 1 - Math.Exp(-elapsedSeconds / timeConstantSeconds);
                // A smoothed value of zero, as after a restart, is replaced outright by the
                // instant rate instead of being blended up from nothing.
                _smoothedBytesPerSecond = _smoothedBytesPerSecond <= 0
                    ? instantBytesPerSecond
                    : _smoothedBytesPerSecond + alpha * (instantBytesPerSecond - _smoothedBytesPerSecond);
                _lastSpeedTimestamp = now;
                _lastSpeedBytes = downloaded;
                return Math.Max(0, _smoothedBytesPerSecond);
            }
        }

        /// <summary>
        /// Allows at most one non-forced true per 150 ms across all threads: the compare-exchange
        /// lets only one caller claim a window. A forced call always returns true and starts a new
        /// window.
        /// </summary>
        public bool ShouldUpdateUi(bool force)
        {
            const int minimumUpdateMilliseconds = 150;
            var now = Stopwatch.GetTimestamp();

            if (force)
            {
                Interlocked.Exchange(ref _lastUiUpdateTimestamp, now);
                return true;
            }

            // With a Frequency of 10,000,000 ticks per second this is 1,500,000 ticks.
            var minimumTicks = Stopwatch.Frequency * minimumUpdateMilliseconds / 1000;

            while (true)
            {
                var lastUpdate = Volatile.Read(ref _lastUiUpdateTimestamp);
                if (now - lastUpdate < minimumTicks)
                    return false;

                if (Interlocked.CompareExchange(ref _lastUiUpdateTimestamp, now, lastUpdate) == lastUpdate)
                    return true;
            }
        }
    }

    /// <summary>
    /// Keeps a per-file byte count in step with the shared context, so every change here is applied
    /// to both.
    /// </summary>
    private sealed class FileDownloadProgress
    {
        private readonly DownloadProgressContext _globalProgress;
        private long _downloadedBytes;

        public FileDownloadProgress(DownloadProgressContext globalProgress)
        {
            _globalProgress = globalProgress;
        }

        public void Report(int bytes)
        {
            Interlocked.Add(ref _downloadedBytes, bytes);
            _globalProgress.AddDownloadedBytes(bytes);
        }

        /// <summary>
        /// Subtracts the caller's count from both totals and zeroes it through ref, so a second
        /// call with the same variable does nothing.
        /// </summary>
        public void Rollback(ref long bytes)
        {
            if (bytes <= 0)
                return;

            Interlocked.Add(ref _downloadedBytes, -bytes);
            _globalProgress.AddDownloadedBytes(-bytes);
            bytes = 0;
        }

        public void Reset()
        {
            // The atomic swap removes exactly what this file had added, even while Report runs on
            // another thread.
            var downloaded = Interlocked.Exchange(ref _downloadedBytes, 0);
            if (downloaded != 0)
                _globalProgress.AddDownloadedBytes(-downloaded);
        }
    }

    private sealed class RemoteFileInfo
    {
        public long Length { get; set; }
        public bool SupportsRanges { get; set; }
        public string? EntityTag { get; set; }
        public DateTimeOffset? LastModified { get; set; }
    }

    /// <summary>
    /// A separate IOException subtype lets a catch block tell a refused range request apart from
    /// other I/O failures.
    /// </summary>
    private sealed class RangeNotSupportedException : IOException
    {
        public RangeNotSupportedException(string message) : base(message)
        {
        }
    }

    private sealed class GameDistribution
    {
        /// <summary>
        /// Required members must be set in the object initializer, so a distribution cannot be
        /// built without its id, names and version URL.
        /// </summary>
        public required string Id { get; init; }
        public required string DisplayName { get; init; }
        public required string FolderName { get; init; }
        public required string VersionUrl { get; init; }
        public bool UsesLiveInstaller { get; init; }
        public bool RequiresPassword { get; init; }
        public string? StatusUrl { get; init; }
    }

    private sealed class LauncherNews
    {
        public string Version { get; set; } = "";
        public List<string> Items { get; set; } = new();
    }

    private sealed class LauncherEvents
    {
        public List<LauncherEvent> Events { get; set; } = new();
    }

    private sealed class LauncherEvent
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Date { get; set; } = "";
        public string Image { get; set; } = "";
    }

    private sealed class ThunderstorePackageInfo
    {
        public string Owner { get; init; } = "";
        public string Package { get; init; } = "";
        public string Version { get; init; } = "";
    }

    private sealed class AdminModsManifest
    {
        public List<string> Dependencies { get; set; } = new();
    }

    private sealed class HdPackInstallState
    {
        public string SourceUrl { get; set; } = "";
        public List<string> InstalledFiles { get; set; } = new();
    }

    private sealed class HdPackArchiveFile
    {
        public string EntryName { get; init; } = "";
        public string RelativePath { get; init; } = "";
    }
}
