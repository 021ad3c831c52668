using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jallezo.Wpf.Services;

public static class AppUpdateCheckService
{
    /// <summary>
    /// Read once when the type is first used; trailing slashes are trimmed, so a base ending in "/"
    /// still gives a single slash before "api".
    /// </summary>
    private static readonly string LatestVersionUrl =
        (Environment.GetEnvironmentVariable("JALLEZO_PANEL_URL") ?? "https://panel.jallezo.example/").TrimEnd('/') + "/api/app-version/latest";

    /// <summary>
    /// Any exception, including a timeout, a non-success status from GetStringAsync or invalid
    /// JSON, is logged as a warning and becomes a failed result carrying the exception message.
    /// </summary>
    public static async Task<AppUpdateCheckResult> CheckForUpdateSafeAsync()
    {
        try
        {
            return await CheckForUpdateAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Update check failed: " + ex.Message);

            return new AppUpdateCheckResult
            {
                Success = false,
                Message = "Provjera update-a nije uspjela.",
                Error = ex.Message
            };
        }
    }

    private static async Task<AppUpdateCheckResult> CheckForUpdateAsync()
    {
        // A new client per check with a 10-second timeout, after which the request is cancelled
        // and the exception reaches the safe wrapper.
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        var json = await client.GetStringAsync(LatestVersionUrl);

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        var metadata = JsonSerializer.Deserialize<AppUpdateMetadata>(json, options);

        // When the server sends a payload with Success false, its ReleaseNotes text, if not blank,
        // is shown as the message.
        if (metadata == null || !metadata.Success)
        {
            return new AppUpdateCheckResult
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(metadata?.ReleaseNotes) ? "Server nije vratio validne update podatke." : metadata.ReleaseNotes
            };
        }

        var currentVersion = GetCurrentVersion();
        var latestVersion = ParseVersion(metadata.LatestVersion);
        var minimumRequiredVersion = ParseVersion(metadata.MinimumRequiredVersion);

        // Components left out parse as undefined and compare lower than 0, so a server value of
        // "1.2" is not newer than a current 1.2.0.0.
        var updateAvailable = latestVersion > currentVersion;
        var updateRequired = (metadata.Mandatory && updateAvailable) || minimumRequiredVersion > currentVersion;

        return new AppUpdateCheckResult
        {
            Success = true,
            CurrentVersion = currentVersion.ToString(),
            LatestVersion = latestVersion.ToString(),
            MinimumRequiredVersion = minimumRequiredVersion.ToString(),
            UpdateAvailable = updateAvailable,
            UpdateRequired = updateRequired,
            Mandatory = metadata.Mandatory,
            DownloadUrl = metadata.DownloadUrl ?? "",
            Sha256 = metadata.Sha256 ?? "",
            FileName = metadata.FileName ?? "",
            FileSizeBytes = metadata.FileSizeBytes,
            ReleaseNotes = metadata.ReleaseNotes ?? "",
            Message = updateAvailable
                ? "Dostupna je nova verzija aplikacije."
                : "Koristi se najnovija verzija aplikacije."
        };
    }

    private static Version GetCurrentVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0, 0);
        }
        catch
        {
            return new Version(1, 0, 0, 0);
        }
    }

    private static Version ParseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return new Version(0, 0, 0, 0);

        if (Version.TryParse(value.Trim(), out var version))
            return version;

        return new Version(0, 0, 0, 0);
    }
}

/// <summary>
/// Shape of the server's JSON response, bound case-insensitively; absent strings keep their empty
/// defaults, but an explicit JSON null sets them to null.
/// </summary>
public sealed class AppUpdateMetadata
{
    public bool Success { get; set; }
    public string AppName { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string MinimumRequiredVersion { get; set; } = "";
    public string ReleaseDateUtc { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string FileName { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public string ReleaseNotes { get; set; } = "";
    public bool Mandatory { get; set; }
}

/// <summary>
/// Returned to callers in every outcome; on failure only Success, Message and possibly Error are
/// filled.
/// </summary>
public sealed class AppUpdateCheckResult
{
    public bool Success { get; set; }
    public string CurrentVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string MinimumRequiredVersion { get; set; } = "";
    public bool UpdateAvailable { get; set; }
    public bool UpdateRequired { get; set; }
    public bool Mandatory { get; set; }
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string FileName { get; set; } = "";
    public long FileSizeBytes { get; set; }
    public string ReleaseNotes { get; set; } = "";
    public string Message { get; set; } = "";
    public string Error { get; set; } = "";
}
