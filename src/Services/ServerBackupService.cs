/*
 * Uploads the newest local backup archive to the configured server, signed with a per-device token
 * or, as a fallback, a legacy key. IsServerBackupDue decides from the cloud settings whether an
 * upload is owed, FindLatestLocalBackup picks the archive, and UploadBackupAsync sends it after
 * calling EnsureBackupTokenAsync, which asks for a token only when the settings hold none. Both
 * network methods read and change the same AppSettings instance. A fetched token, its issue time
 * and any upload URL the server returns are stored on it and saved through AppSettingsService.
 * Failures are logged and returned as result objects rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Services
{
    public sealed class ServerBackupService
    {
        /// <summary>
        /// One client is shared by token and upload requests; a request that runs past five minutes
        /// ends in an exception, which both calling methods catch and return as a failed result.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        /// <summary>
        /// Sent as the X-App-Key header on every token request; upload requests do not carry it.
        /// </summary>
        private const string DesktopAppKey = "YOUR_DESKTOP_APP_KEY";

        /// <summary>
        /// JSON body of the token request; with no naming policy given, System.Text.Json writes the
        /// property names as declared.
        /// </summary>
        private sealed class BackupTokenRequest
        {
            public string LicenseKey { get; set; } = "";
            public string MachineId { get; set; } = "";
            public string DeviceName { get; set; } = "";
            public string AppVersion { get; set; } = "";
        }

        /// <summary>
        /// Parsed case-insensitively; EnsureBackupTokenAsync reads BackupToken and UploadUrl from
        /// it.
        /// </summary>
        private sealed class BackupTokenResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; } = "";
            public string BackupToken { get; set; } = "";
            public string UploadUrl { get; set; } = "";
            public string LicenseKey { get; set; } = "";
            public string MachineId { get; set; } = "";
            public string Expires { get; set; } = "";
        }

        /// <summary>
        /// Parsed from a successful upload response; FileName and AuthMode go into the result, and
        /// a body of another shape is ignored rather than failing the upload.
        /// </summary>
        private sealed class ServerBackupUploadResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; } = "";
            public string FileName { get; set; } = "";
            public string Company { get; set; } = "";
            public string MachineId { get; set; } = "";
            public string DeviceName { get; set; } = "";
            public long SizeBytes { get; set; }
            public DateTime? StoredAtUtc { get; set; }
            public string BackupReason { get; set; } = "";
            public string AuthMode { get; set; } = "";
        }

        /// <summary>
        /// True only when server backup is enabled, the provider is JallezoServer in any letter
        /// case and an upload URL is set; null settings count as not due, and a missing last-upload
        /// time makes it due at once.
        /// </summary>
        public bool IsServerBackupDue(AppSettings settings)
        {
            if (settings == null)
                return false;

            if (!settings.Cloud.CloudBackupEnabled)
                return false;

            if (!string.Equals(settings.Cloud.Provider, "JallezoServer", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.IsNullOrWhiteSpace(settings.Cloud.ServerUploadUrl))
                return false;

            if (!settings.Cloud.LastCloudBackupUtc.HasValue)
                return true;

            // Example: with BackupEveryDays = 7 and the last upload at noon on some day, the next
            // is due from noon seven days later; 0 or less makes it due on every check once one
            // upload has happened.
            var nextBackupUtc = settings.Cloud.LastCloudBackupUtc.Value.AddDays(settings.Cloud.BackupEveryDays);
            return DateTime.UtcNow >= nextBackupUtc;
        }

        /// <summary>
        /// Returns the full path of the newest archive matching Jallezo_Backup_*.zip by last write
        /// time, or null when the folder is missing, holds no match or an error is logged.
        /// </summary>
        public string? FindLatestLocalBackup()
        {
            try
            {
                AppPaths.EnsureFolders();

                var folder = new DirectoryInfo(AppPaths.BackupsFolder);

                if (!folder.Exists)
                    return null;

                // Only the top level of the folder is searched; files with equal write times keep
                // the order in which the file system enumerates them.
                var latest = folder
                    .EnumerateFiles("Jallezo_Backup_*.zip")
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();

                return latest?.FullName;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to find latest local backup.", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns a token for uploads, fetching one from ServerTokenUrl only when the settings
        /// hold none. A fetched token is trimmed, stored with its issue time and saved, so later
        /// calls return it without a request and with WasCreatedNow false. Disabled backup gives a
        /// skipped result, which also has Success false. A missing URL, license or machine ID, a
        /// non-success HTTP status, an empty token or any exception give a failed result.
        /// </summary>
        public async Task<ServerBackupTokenResult> EnsureBackupTokenAsync(
            AppSettings settings,
            CancellationToken cancellationToken = default)
        {
            try
            {
                if (settings == null)
                    return ServerBackupTokenResult.CreateFailed("App settings nisu učitani.");

                if (!settings.Cloud.CloudBackupEnabled)
                    return ServerBackupTokenResult.CreateSkipped("Server backup je isključen.");

                if (string.IsNullOrWhiteSpace(settings.Cloud.ServerTokenUrl))
                    return ServerBackupTokenResult.CreateFailed("Server token URL nije podešen.");

                // A stored token is returned as is, with no check of its age and no request;
                // UploadBackupAsync clears it after a 401 so that this branch is bypassed on the
                // rerun.
                if (!string.IsNullOrWhiteSpace(settings.Cloud.ServerBackupToken))
                {
                    return ServerBackupTokenResult.CreateSuccess(
                        settings.Cloud.ServerBackupToken,
                        false,
                        "Postojeći backup token je već podešen.");
                }

                var localLicense = LocalLicenseStore.LoadState();

                if (localLicense == null || string.IsNullOrWhiteSpace(localLicense.LicenseKey))
                    return ServerBackupTokenResult.CreateFailed("Lokalna licenca nije pronađena.");

                var machineId = MachineService.GetMachineId();

                if (string.IsNullOrWhiteSpace(machineId))
                    return ServerBackupTokenResult.CreateFailed("Machine ID nije pronađen.");

                // Falls back to "1.0.0" only when the assembly carries no version.
                var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

                var tokenPayload = new BackupTokenRequest
                {
                    LicenseKey = localLicense.LicenseKey.Trim(),
                    MachineId = machineId.Trim(),
                    DeviceName = Environment.MachineName,
                    AppVersion = appVersion
                };

                var requestJson = JsonSerializer.Serialize(tokenPayload);

                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    settings.Cloud.ServerTokenUrl);

                request.Headers.Add("X-App-Key", DesktopAppKey);
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                AppLogger.Info("Requesting server backup token. Url=" + settings.Cloud.ServerTokenUrl + ", MachineId=" + machineId);

                using var response = await HttpClient.SendAsync(request, cancellationToken);
                var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    return ServerBackupTokenResult.CreateFailed(
                        "Backup token request failed. HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ". Response: " + responseText);
                }

                var parsed = JsonSerializer.Deserialize<BackupTokenResponse>(
                    responseText,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                // A null body, a missing field or a whitespace value all end as an empty token and
                // so as a failure.
                var token = parsed?.BackupToken?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(token))
                    return ServerBackupTokenResult.CreateFailed("Server nije vratio backup token.");

                // The settings object is changed in place, so the caller's instance holds the new
                // token even if the save below throws and the method reports failure.
                settings.Cloud.ServerBackupToken = token;
                settings.Cloud.ServerBackupTokenIssuedUtc = DateTime.UtcNow;

                // A non-blank UploadUrl in the response replaces the configured one, for the
                // upload that called this method and for later ones.
                if (!string.IsNullOrWhiteSpace(parsed?.UploadUrl))
                    settings.Cloud.ServerUploadUrl = parsed!.UploadUrl.Trim();

                AppSettingsService.Save(settings);

                AppLogger.Info("Server backup token saved successfully.");

                return ServerBackupTokenResult.CreateSuccess(
                    token,
                    true,
                    "Backup token je uspješno preuzet sa servera.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to ensure server backup token.", ex);
                return ServerBackupTokenResult.CreateFailed(ex.Message);
            }
        }

        /// <summary>
        /// Sends the archive as multipart form data with license, machine and device fields,
        /// authenticated by the device token or, when no token can be had, by the legacy
        /// ServerBackupApiKey. The checks run in order: the file exists, settings are present,
        /// backup is enabled, an upload URL is set. A disabled backup returns a skipped result. Any
        /// exception, including cancellation and timeouts, becomes a failed result.
        /// </summary>
        public async Task<ServerBackupResult> UploadBackupAsync(
            string backupPath,
            AppSettings settings,
            string backupReason = "scheduled",
            CancellationToken cancellationToken = default,
            bool tokenRetried = false)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
                    return ServerBackupResult.CreateFailed("Backup fajl ne postoji.");

                if (settings == null)
                    return ServerBackupResult.CreateFailed("App settings nisu učitani.");

                if (!settings.Cloud.CloudBackupEnabled)
                    return ServerBackupResult.CreateSkipped("Server backup je isključen u settings.");

                if (string.IsNullOrWhiteSpace(settings.Cloud.ServerUploadUrl))
                    return ServerBackupResult.CreateFailed("Server upload URL nije podešen.");

                // Runs before ServerBackupToken is read below because it may fill that field and
                // may also replace ServerUploadUrl.
                var tokenResult = await EnsureBackupTokenAsync(settings, cancellationToken);

                // A failed fetch means ServerBackupToken is empty, since a stored token would have
                // come back as success; the upload goes on only if the legacy key exists, and
                // otherwise returns the token failure message.
                if (!tokenResult.Success)
                {
                    if (!string.IsNullOrWhiteSpace(settings.Cloud.ServerBackupApiKey))
                    {
                        AppLogger.Warning("Backup token unavailable, falling back to legacy global key. Reason: " + tokenResult.Message);
                    }
                    else
                    {
                        return ServerBackupResult.CreateFailed(tokenResult.Message);
                    }
                }

                // A stored token always wins; the legacy key is used only when no token is
                // present, so at most one flag is true.
                var useBackupToken = !string.IsNullOrWhiteSpace(settings.Cloud.ServerBackupToken);
                var useLegacyKey = !useBackupToken && !string.IsNullOrWhiteSpace(settings.Cloud.ServerBackupApiKey);

                if (!useBackupToken && !useLegacyKey)
                    return ServerBackupResult.CreateFailed("Nije podešen ni device token ni legacy server backup key.");

                var localLicense = LocalLicenseStore.LoadState();

                if (localLicense == null || string.IsNullOrWhiteSpace(localLicense.LicenseKey))
                    return ServerBackupResult.CreateFailed("Lokalna licenca nije pronađena.");

                var machineId = MachineService.GetMachineId();

                if (string.IsNullOrWhiteSpace(machineId))
                    return ServerBackupResult.CreateFailed("Machine ID nije pronađen.");

                // Takes the first non-blank of CompanyName, ClientName and "UnknownClient": e.g.
                // CompanyName "  " and ClientName " North " give "North".
                var companyName = FirstNotEmpty(
                    localLicense.CompanyName,
                    localLicense.ClientName,
                    "UnknownClient");

                var deviceName = Environment.MachineName;

                var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";

                var fileInfo = new FileInfo(backupPath);

                // The stream stays open until the method returns, which covers the send below,
                // where StreamContent reads it as the request body is written.
                await using var fileStream = File.OpenRead(backupPath);

                using var form = new MultipartFormDataContent();

                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

                // The server receives only the local file name, without its folder.
                form.Add(fileContent, "file", fileInfo.Name);
                form.Add(new StringContent(localLicense.LicenseKey.Trim()), "licenseKey");
                form.Add(new StringContent(machineId.Trim()), "machineId");
                form.Add(new StringContent(companyName.Trim()), "companyName");
                form.Add(new StringContent(deviceName.Trim()), "deviceName");
                form.Add(new StringContent(appVersion.Trim()), "appVersion");
                form.Add(new StringContent(backupReason.Trim()), "backupReason");

                using var request = new HttpRequestMessage(
                    HttpMethod.Post,
                    settings.Cloud.ServerUploadUrl);

                // Each request carries one auth header: X-Backup-Token for the device token,
                // X-Backup-Key for the legacy key.
                if (useBackupToken)
                {
                    request.Headers.Add("X-Backup-Token", settings.Cloud.ServerBackupToken.Trim());
                }
                else
                {
                    request.Headers.Add("X-Backup-Key", settings.Cloud.ServerBackupApiKey.Trim());
                }

                request.Content = form;

                AppLogger.Info($"Server backup upload started. File={fileInfo.Name}, Size={fileInfo.Length} bytes, Url={settings.Cloud.ServerUploadUrl}, AuthMode={(useBackupToken ? "device-token" : "legacy-global-key")}");

                using var response = await HttpClient.SendAsync(request, cancellationToken);

                var responseText = await response.Content.ReadAsStringAsync(cancellationToken);

                // The body was read before this check so that failure messages can include it.
                if (!response.IsSuccessStatusCode)
                {
                    // A 401 on a token upload clears the token and saves the settings, so
                    // EnsureBackupTokenAsync asks for a new one; the whole upload then runs again
                    // with it, once. A 401 on that rerun or on the legacy key, any other status, or
                    // a failed token fetch falls through to the failure result.
                    if (useBackupToken && !tokenRetried &&
                        response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        AppLogger.Warning("Server backup token was rejected. Clearing token and retrying once.");

                        settings.Cloud.ServerBackupToken = "";
                        settings.Cloud.ServerBackupTokenIssuedUtc = null;
                        AppSettingsService.Save(settings);

                        var retryTokenResult = await EnsureBackupTokenAsync(settings, cancellationToken);

                        if (retryTokenResult.Success)
                        {
                            // The new call reopens the file and builds a fresh form and request,
                            // and its result is returned unchanged.
                            return await UploadBackupAsync(backupPath, settings, backupReason, cancellationToken, tokenRetried: true);
                        }
                    }

                    return ServerBackupResult.CreateFailed(
                        "Server upload failed. HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ". Response: " + responseText);
                }

                var fileName = "";
                var authMode = useBackupToken ? "device-token" : "legacy-global-key";

                // Parsing is best effort: a success status counts as uploaded even when the body
                // is not JSON of this shape, leaving the file name empty and keeping the locally
                // chosen auth mode.
                try
                {
                    var parsed = JsonSerializer.Deserialize<ServerBackupUploadResponse>(
                        responseText,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                    fileName = parsed?.FileName ?? "";
                    // A JSON null AuthMode keeps the local label; a body without the field leaves
                    // the property at its empty default, which replaces it.
                    authMode = parsed?.AuthMode ?? authMode;
                }
                catch
                {
                }

                return ServerBackupResult.CreateSuccess(
                    fileName,
                    authMode,
                    responseText);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Server backup upload failed.", ex);
                return ServerBackupResult.CreateFailed(ex.Message);
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed, or an empty
        /// string when all are blank.
        /// </summary>
        private static string FirstNotEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return "";
        }
    }

    /// <summary>
    /// Outcome of EnsureBackupTokenAsync. Success means Token holds the token, and WasCreatedNow
    /// tells a fresh fetch from a stored token. Failed and skipped results both have Success false
    /// and an empty token, told apart by IsSkipped.
    /// </summary>
    public sealed class ServerBackupTokenResult
    {
        public bool Success { get; private set; }
        public bool IsSkipped { get; private set; }
        public bool WasCreatedNow { get; private set; }
        public string Token { get; private set; } = "";
        public string Message { get; private set; } = "";

        public static ServerBackupTokenResult CreateSuccess(
            string token,
            bool wasCreatedNow,
            string message)
        {
            return new ServerBackupTokenResult
            {
                Success = true,
                IsSkipped = false,
                WasCreatedNow = wasCreatedNow,
                Token = token ?? "",
                Message = message ?? "Backup token ready."
            };
        }

        /// <summary>
        /// A null message is replaced by a default text, as in the other factory methods.
        /// </summary>
        public static ServerBackupTokenResult CreateFailed(string message)
        {
            return new ServerBackupTokenResult
            {
                Success = false,
                IsSkipped = false,
                WasCreatedNow = false,
                Token = "",
                Message = message ?? "Backup token failed."
            };
        }

        public static ServerBackupTokenResult CreateSkipped(string message)
        {
            return new ServerBackupTokenResult
            {
                Success = false,
                IsSkipped = true,
                WasCreatedNow = false,
                Token = "",
                Message = message ?? "Backup token skipped."
            };
        }
    }

    /// <summary>
    /// Outcome of UploadBackupAsync. Only a success fills ServerFileName, AuthMode and RawResponse;
    /// failed and skipped results differ only in IsSkipped and Message.
    /// </summary>
    public sealed class ServerBackupResult
    {
        public bool Success { get; private set; }
        public bool IsSkipped { get; private set; }
        public string Message { get; private set; } = "";
        public string ServerFileName { get; private set; } = "";
        public string AuthMode { get; private set; } = "";
        public string RawResponse { get; private set; } = "";

        /// <summary>
        /// The message is fixed here; any message from the server stays inside RawResponse.
        /// </summary>
        public static ServerBackupResult CreateSuccess(
            string serverFileName,
            string authMode,
            string rawResponse)
        {
            return new ServerBackupResult
            {
                Success = true,
                IsSkipped = false,
                Message = "Server backup uploaded successfully.",
                ServerFileName = serverFileName ?? "",
                AuthMode = authMode ?? "",
                RawResponse = rawResponse ?? ""
            };
        }

        public static ServerBackupResult CreateFailed(string message)
        {
            return new ServerBackupResult
            {
                Success = false,
                IsSkipped = false,
                Message = message ?? "Server backup failed."
            };
        }

        public static ServerBackupResult CreateSkipped(string message)
        {
            return new ServerBackupResult
            {
                Success = false,
                IsSkipped = true,
                Message = message ?? "Server backup skipped."
            };
        }
    }
}
