/*
 * Keeps the license key and its last validation time as JSON in a Jallezo folder under roaming
 * application data, and migrates an older plain-text license.key on first read. LoadState prefers
 * license.json and otherwise reads the older file, rewrites its key as JSON with a minimum
 * validation time, and deletes it. Loading swallows every error and returns null, while SaveState
 * lets write errors escape to its caller.
 */
using System;
using System.IO;
using System.Text.Json;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Services;

public static class LocalLicenseStore
{
    private static readonly string AppFolder =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Jallezo"
        );

    private static readonly string JsonFilePath = Path.Combine(AppFolder, "license.json");
    private static readonly string LegacyKeyFilePath = Path.Combine(AppFolder, "license.key");

    /// <summary>
    /// Returns null when neither file yields a non-blank key; a license.json whose key is blank
    /// falls through to the legacy file.
    /// </summary>
    public static LocalLicenseState? LoadState()
    {
        try
        {
            Directory.CreateDirectory(AppFolder);

            if (File.Exists(JsonFilePath))
            {
                var json = File.ReadAllText(JsonFilePath);
                var state = JsonSerializer.Deserialize<LocalLicenseState>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (state != null && !string.IsNullOrWhiteSpace(state.LicenseKey))
                {
                    return state;
                }
            }

            // 🔥 МИГРАЦИЯ: Если есть старый файл license.key, читаем его
            if (File.Exists(LegacyKeyFilePath))
            {
                var key = File.ReadAllText(LegacyKeyFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    var migratedState = new LocalLicenseState
                    {
                        LicenseKey = key,
                        LastValidatedUtc = DateTime.MinValue // Force recheck once
                    };

                    // If this write throws, the outer catch returns null and the legacy file
                    // stays, so migration is tried again on the next load.
                    SaveState(migratedState);

                    try { File.Delete(LegacyKeyFilePath); } catch { }

                    return migratedState;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    public static string Load()
    {
        return LoadState()?.LicenseKey ?? "";
    }

    /// <summary>
    /// Save and SaveValidated write identical content: the trimmed key, with null becoming empty,
    /// and the current UTC time as the validation time.
    /// </summary>
    public static void Save(string licenseKey)
    {
        SaveState(new LocalLicenseState
        {
            LicenseKey = licenseKey?.Trim() ?? "",
            LastValidatedUtc = DateTime.UtcNow
        });
    }

    public static void SaveValidated(string licenseKey)
    {
        SaveState(new LocalLicenseState
        {
            LicenseKey = licenseKey?.Trim() ?? "",
            LastValidatedUtc = DateTime.UtcNow
        });
    }

    public static void SaveState(LocalLicenseState state)
    {
        Directory.CreateDirectory(AppFolder);

        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(JsonFilePath, json);
    }

    /// <summary>
    /// Both formats are removed so the legacy file cannot be migrated back on the next load; errors
    /// are ignored.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(JsonFilePath)) File.Delete(JsonFilePath); } catch { }
        try { if (File.Exists(LegacyKeyFilePath)) File.Delete(LegacyKeyFilePath); } catch { }
    }
}
