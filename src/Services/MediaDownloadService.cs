/*
 * Downloads media files over HTTP into two app-data folders, one for images and one for other
 * attachments, and manages them afterwards. DownloadMediaAsync streams a response body to disk and
 * reports progress per chunk through a callback and the DownloadProgress event. The download,
 * FileExists and GetLocalFilePath all build paths with the same sanitizing rule, so they agree on
 * where a file lives. RefreshMediaUrlAsync asks the server for a fresh URL through AuthService,
 * CleanupOldFilesAsync removes stale files, and DownloadProgressEventArgs turns raw counts into
 * display text.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Obrilia.Services
{
    /// <summary>
    /// Service for media downloading with URL expiration handling and progress tracking
    /// </summary>
    public class MediaDownloadService
    {
        /// <summary>
        /// Supplies the access token and the authenticated HttpClient used by RefreshMediaUrlAsync;
        /// downloads themselves use a plain HttpClient without it.
        /// </summary>
        private readonly AuthService _auth;
        private readonly string _imagesDirectory;
        private readonly string _attachmentsDirectory;

        /// <summary>
        /// Raised once per chunk written, and only when the response declares a Content-Length.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        public MediaDownloadService(AuthService auth = null)
        {
            _auth = auth ?? new AuthService();
            
            // Set up directories for media storage
            _imagesDirectory = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                "Obrilia",
                "images"
            );
            _attachmentsDirectory = Path.Combine(
                Microsoft.Maui.Storage.FileSystem.AppDataDirectory,
                "Obrilia",
                "attachments"
            );

            // CreateDirectory does nothing when the folder already exists, so constructing the
            // service again is harmless and later writes can assume both folders exist.
            Directory.CreateDirectory(_imagesDirectory);
            Directory.CreateDirectory(_attachmentsDirectory);
        }

        /// <summary>
        /// Check if a presigned URL has likely expired
        /// </summary>
        public bool IsUrlExpired(DateTime createdAt, int urlDurationSeconds)
        {
            // DateTime comparison ignores Kind, so createdAt must already be UTC; created at
            // 12:00:00 UTC with 3600 seconds counts as expired from just after 13:00:00 UTC.
            var urlExpiresAt = createdAt.AddSeconds(urlDurationSeconds);
            return DateTime.UtcNow > urlExpiresAt;
        }

        /// <summary>
        /// Get remaining seconds before URL expires
        /// </summary>
        public int GetRemainingDuration(DateTime createdAt, int urlDurationSeconds)
        {
            var urlExpiresAt = createdAt.AddSeconds(urlDurationSeconds);
            // The cast truncates toward zero, so 90.7 seconds left gives 90, and a passed expiry
            // gives a negative value that the next line clamps to 0.
            var remaining = (int)(urlExpiresAt - DateTime.UtcNow).TotalSeconds;
            return remaining > 0 ? remaining : 0;
        }

        /// <summary>
        /// Download media from URL with progress tracking
        /// </summary>
        public async Task<(bool success, string filePath, string error)> DownloadMediaAsync(
            string url,
            string fileName,
            bool isImage,
            Action<long, long> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            // Failures, including cancellation, come back in the tuple instead of being thrown; on
            // success error is null, on failure filePath is empty.
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    return (false, string.Empty, "Invalid URL");

                // Determine save directory
                var saveDir = isImage ? _imagesDirectory : _attachmentsDirectory;
                // A null fileName makes SanitizeFileName throw, which the general catch turns into
                // a "Download failed" result.
                var filePath = Path.Combine(saveDir, SanitizeFileName(fileName));

                using (var httpClient = new HttpClient())
                {
                    // ResponseHeadersRead returns once headers arrive, so the body is streamed to
                    // disk in chunks rather than buffered in memory first.
                    using (var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                            return (false, string.Empty, $"Server returned {response.StatusCode}");

                        // A missing Content-Length becomes -1, which turns progress reporting off
                        // for the whole download while the file is still written.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1;
                        var canReportProgress = totalBytes != -1;

                        // FileMode.Create overwrites an existing file with the same sanitized
                        // name, and FileShare.None keeps other openers out until writing ends.
                        using (var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                        using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            var startedAt = DateTime.Now;
                            int bytesRead;

                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                                totalRead += bytesRead;

                                if (canReportProgress)
                                {
                                    // For example, 16384 of 65536 bytes gives 25.
                                    var progressPercent = (double)totalRead / totalBytes * 100;
                                    onProgress?.Invoke(totalRead, totalBytes);
                                    DownloadProgress?.Invoke(this, new DownloadProgressEventArgs
                                    {
                                        FileName = fileName,
                                        BytesDownloaded = totalRead,
                                        TotalBytes = totalBytes,
                                        ProgressPercent = progressPercent,
                                        IsImage = isImage,
                                        StartedAt = startedAt
                                    });
                                }
                            }
                        }
                    }
                }

                return (true, filePath, null);
            }
            catch (OperationCanceledException)
            {
                return (false, string.Empty, "Download cancelled");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, $"Download failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Format bytes to human-readable size
        /// </summary>
        public static string FormatFileSize(long? bytes)
        {
            // Null and negative counts, such as the -1 used for an unknown length, print as
            // unknown instead of a size.
            if (!bytes.HasValue || bytes.Value < 0)
                return "Unknown size";

            string[] sizes = { "B", "KB", "MB", "GB" };
            double size = bytes.Value;
            int order = 0;

            // Divides by 1024 until the value drops below 1024 or the unit reaches GB: 1536 gives
            // "1.5 KB", 5,000,000 gives "4.77 MB", 1023 stays "1023 B", and anything larger keeps
            // counting in GB.
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }

            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Check if file exists locally
        /// </summary>
        public bool FileExists(string fileName, bool isImage)
        {
            // Same folder choice and sanitizing as DownloadMediaAsync, so it finds exactly the
            // file a download with this name and kind wrote.
            var dir = isImage ? _imagesDirectory : _attachmentsDirectory;
            var filePath = Path.Combine(dir, SanitizeFileName(fileName));
            return File.Exists(filePath);
        }

        /// <summary>
        /// Get local file path
        /// </summary>
        public string GetLocalFilePath(string fileName, bool isImage)
        {
            var dir = isImage ? _imagesDirectory : _attachmentsDirectory;
            return Path.Combine(dir, SanitizeFileName(fileName));
        }

        /// <summary>
        /// Open media file with default app
        /// </summary>
        public async Task<bool> OpenMediaAsync(string filePath)
        {
            try
            {
                // A missing file and a launcher error both give false, so callers cannot tell them
                // apart.
                if (!File.Exists(filePath))
                    return false;

                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest
                {
                    File = new Microsoft.Maui.Storage.ReadOnlyFile(filePath)
                });

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cleanup old files (older than specified hours)
        /// </summary>
        public async Task<int> CleanupOldFilesAsync(int maxAgeHours = 720) // 30 days
        {
            // The method contains no await, so all deletion happens before the returned task
            // completes.
            var filesRemoved = 0;
            var cutoffTime = DateTime.Now.AddHours(-maxAgeHours);

            var directories = new[] { _imagesDirectory, _attachmentsDirectory };

            foreach (var dir in directories)
            {
                // A failure listing one folder skips only that folder, and a failed delete skips
                // only that file; the count includes only files actually removed.
                try
                {
                    if (!Directory.Exists(dir))
                        continue;

                    foreach (var filePath in Directory.GetFiles(dir))
                    {
                        var fileInfo = new FileInfo(filePath);
                        if (fileInfo.LastAccessTime < cutoffTime)
                        {
                            try
                            {
                                File.Delete(filePath);
                                filesRemoved++;
                            }
                            catch
                            {
                                // Continue with the other files
                            }
                        }
                    }
                }
                catch
                {
                    // Continue with other directories
                }
            }

            return filesRemoved;
        }

        /// <summary>
        /// Refresh media URL from server
        /// </summary>
        public async Task<string> RefreshMediaUrlAsync(int mediaId, bool isImage)
        {
            try
            {
                // The token is only checked for presence here; the request itself goes through the
                // client from CreateHttpClientWithAutoRefresh.
                var token = await _auth.GetOrRefreshAccessTokenAsync();
                if (string.IsNullOrEmpty(token))
                    return null;

                var endpoint = isImage ? "https://api-routes.example/images/" : "https://api-routes.example/attachments/";
                // A string resource named ImagesEndpoint or AttachmentsEndpoint replaces the
                // built-in endpoint; a missing application, missing key or non-string value keeps
                // the default.
                if (Application.Current?.Resources?.TryGetValue(isImage ? "ImagesEndpoint" : "AttachmentsEndpoint", out var configured) == true && configured is string configuredEndpoint)
                    endpoint = configuredEndpoint;
                var requestUrl = $"{endpoint}?id={mediaId}";

                var http = _auth.CreateHttpClientWithAutoRefresh();
                using (var resp = await http.GetAsync(requestUrl))
                {
                    if (!resp.IsSuccessStatusCode)
                        return null;

                    var json = await resp.Content.ReadAsStringAsync();
                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        // Non-success status, malformed JSON, a missing property or a non-string
                        // value all end in null, and a JSON null also gives null from GetString.
                        var urlProperty = isImage ? "image_url" : "attachment_url";

                        if (root.TryGetProperty(urlProperty, out var urlValue))
                            return urlValue.GetString();
                    }

                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sanitize filename to be filesystem-safe
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each character the platform forbids in file names becomes '_' and length is kept, so
            // "a/b.png" becomes "a_b.png"; a null name makes Select throw ArgumentNullException.
            return new string(fileName.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }

    /// <summary>
    /// Progress event arguments for download tracking
    /// </summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public string FileName { get; set; } = string.Empty;
        public long BytesDownloaded { get; set; }
        public long TotalBytes { get; set; }
        public double ProgressPercent { get; set; }
        public bool IsImage { get; set; }
        public DateTime StartedAt { get; set; }

        /// <summary>
        /// Both counts go through FormatFileSize, so 1536 of 4096 bytes reads "1.5 KB / 4 KB".
        /// </summary>
        public string FormattedProgress => $"{MediaDownloadService.FormatFileSize(BytesDownloaded)} / {MediaDownloadService.FormatFileSize(TotalBytes)}";
        public string EstimatedTimeRemaining
        {
            get
            {
                // Zero counts give a placeholder, which also keeps the speed below from being
                // zero.
                if (BytesDownloaded == 0 || TotalBytes == 0)
                    return "Calculating...";

                // Average bytes per second since StartedAt, which must be a local time like the
                // DateTime.Now it is compared with; the added millisecond keeps the division
                // defined when no time has passed.
                var speed = BytesDownloaded / (DateTime.Now.Subtract(StartedAt).TotalSeconds + 0.001);
                var remaining = (TotalBytes - BytesDownloaded) / speed;

                // Example: 1 MB of 4 MB after 10 seconds gives about 104,850 bytes per second and
                // 30 seconds left, shown as "30s"; 150 seconds shows "2m 30s" and 3725 seconds
                // shows "1h 2m".
                if (remaining < 60)
                    return $"{(int)remaining}s";
                if (remaining < 3600)
                    return $"{(int)(remaining / 60)}m {(int)(remaining % 60)}s";

                var hours = (int)(remaining / 3600);
                var mins = (int)((remaining % 3600) / 60);
                return $"{hours}h {mins}m";
            }
        }
    }
}
