/*
 * Gathers version, machine, OS and runtime details as display strings, and no lookup lets an
 * exception escape. Each getter tries its main source and falls back to a simpler value if that
 * fails. GetProductVersion falls back to GetInstalledVersion, which tries the executable's file
 * version, then the assembly version, then a fixed text. GetSupportInfoText joins these values
 * with the folder paths from AppPaths into one multi-line block, taking its machine ID from
 * MachineService.GetMachineId.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Jallezo.Wpf.Services;

public static class AppInfoService
{
    public static string AppName => "Jallezo";

    /// <summary>
    /// Tries the running executable's FileVersion first, so a missing process path or a blank
    /// version resource leads to the assembly version.
    /// </summary>
    public static string GetInstalledVersion()
    {
        try
        {
            var exePath = Environment.ProcessPath;

            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(fvi.FileVersion))
                    return fvi.FileVersion;
            }
        }
        catch
        {
        }

        try
        {
            // Reached when the process path is unavailable, the file is missing, the FileVersion
            // is blank, or reading it threw.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                return version.ToString();
        }
        catch
        {
        }

        // Last resort when neither source gives a value.
        return "Nepoznato";
    }

    public static string GetProductVersion()
    {
        try
        {
            var exePath = Environment.ProcessPath;

            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
            {
                var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(fvi.ProductVersion))
                    return fvi.ProductVersion;
            }
        }
        catch
        {
        }

        return GetInstalledVersion();
    }

    public static string GetMachineId()
    {
        try
        {
            // The ID changes whenever the machine name, the user name or the OS version string
            // changes, because all three go into the hash.
            var raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
            // A SHA-256 digest is 32 bytes, which gives a 64-character hex string on the next
            // line.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(bytes).ToUpperInvariant();
        }
        catch
        {
            // If hashing fails, the plain machine name is used, so callers can get either format.
            return Environment.MachineName;
        }
    }

    public static string GetRuntimeInfo()
    {
        try
        {
            return RuntimeInformation.FrameworkDescription;
        }
        catch
        {
            return ".NET";
        }
    }

    public static string GetOsInfo()
    {
        try
        {
            return RuntimeInformation.OSDescription;
        }
        catch
        {
            return Environment.OSVersion.VersionString;
        }
    }

    public static string GetSupportInfoText()
    {
        return
            "Aplikacija: " + AppName + Environment.NewLine +
            "Verzija: " + GetInstalledVersion() + Environment.NewLine +
            "Product verzija: " + GetProductVersion() + Environment.NewLine +
            "Machine ID: " + MachineService.GetMachineId() + Environment.NewLine +
            "OS: " + GetOsInfo() + Environment.NewLine +
            "Runtime: " + GetRuntimeInfo() + Environment.NewLine +
            "Baza: " + AppPaths.DatabasePath + Environment.NewLine +
            "Backupi: " + AppPaths.BackupsFolder + Environment.NewLine +
            "Logovi: " + AppPaths.LogsFolder;
    }
}
