using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Jallezo.Wpf.Services;

public static class MachineService
{
    /// Папка для кэширования стабильного ID в Roaming AppData
    private static readonly string AppFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Jallezo"
    );

    /// Старый путь к файлу с ID (оставлен для чтения старых лицензий)
    private static readonly string LegacyMachineIdFilePath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "machine.id"
    );

    /// Кэшированный стабильный ID (на случай, если железо внезапно перестало отдавать данные)
    private static readonly string CachedFingerprintFilePath = Path.Combine(
        AppFolder,
        "machine.id"
    );

    /// <summary>
    /// Возвращает "Отпечаток оборудования" (Hardware Fingerprint) ПК.
    /// 1) Проверяет старый файл (обратная совместимость).
    /// 2) Проверяет кэшированный ID в AppData.
    /// 3) Вытаскивает SN железа из WMI.
    /// </summary>
    public static string GetMachineId()
    {
        Directory.CreateDirectory(AppFolder);

        // 1. Проверяем старый файл (если он есть - оставляем как есть!)
        var legacyId = ReadIdFromFile(LegacyMachineIdFilePath);
        if (!string.IsNullOrWhiteSpace(legacyId))
        {
            CacheIfMissing(legacyId);
            return legacyId;
        }

        // 2. Проверяем кэшированный ID (защита от сбоев WMI в будущем)
        var cachedId = ReadIdFromFile(CachedFingerprintFilePath);
        if (!string.IsNullOrWhiteSpace(cachedId))
        {
            return cachedId;
        }

        // 3. Собираем аппаратный отпечаток через WMI
        var fingerPrint = BuildHardwareFingerprint();
        if (!string.IsNullOrWhiteSpace(fingerPrint))
        {
            File.WriteAllText(CachedFingerprintFilePath, fingerPrint);
            return fingerPrint;
        }

        // 4. Защита от полного краха: если WMI даже на отпечаток не ответил, генерим GUID
        var fallbackGuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
        File.WriteAllText(CachedFingerprintFilePath, fallbackGuid);
        return fallbackGuid;
    }

    public static string GetDeviceName()
    {
        return Environment.MachineName ?? "";
    }

    public static string GetOsName()
    {
        return Environment.OSVersion.VersionString ?? "";
    }

    public static string GetMacAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(nic => nic.GetPhysicalAddress()?.ToString())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Собирает детерминированный отпечаток на основе серийников железа ПК.
    /// </summary>
    private static string BuildHardwareFingerprint()
    {
        try
        {
            // 1. Идентификатор процессора
            var cpuId = GetWmiValue("Win32_Processor", "ProcessorId");

            // 2. Серийный номер материнской платы
            var boardSerial = GetWmiValue("Win32_BaseBoard", "SerialNumber");

            // 3. Серийный номер BIOS
            var biosSerial = GetWmiValue("Win32_BIOS", "SerialNumber");

            // 4. UUID железа (продуктовый UUID от материнки)
            var uuid = GetWmiValue("Win32_ComputerSystemProduct", "UUID");

            // 5. Имя компьютера
            var deviceName = Environment.MachineName ?? "";

            // 6. MAC-адрес (может измениться при смене сетевой карты или VPN)
            var mac = GetMacAddress();

            var raw = string.Join("|", new[]
            {
                Normalize(cpuId),
                Normalize(boardSerial),
                Normalize(biosSerial),
                Normalize(uuid),
                Normalize(deviceName),
                Normalize(mac)
            });

            if (string.IsNullOrWhiteSpace(raw.Replace("|", "")))
            {
                return "";
            }

            using var sha = SHA256.Create();
            var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToHexString(hashBytes);
        }
        catch
        {
            return "";
        }
    }

    private static string GetWmiValue(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT {propertyName} FROM {className}");

            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var value = obj[propertyName]?.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch
        {
        }

        return "";
    }

    private static string ReadIdFromFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return "";
            }

            return (File.ReadAllText(path) ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }

    private static void CacheIfMissing(string value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (!File.Exists(CachedFingerprintFilePath))
            {
                File.WriteAllText(CachedFingerprintFilePath, value.Trim());
            }
        }
        catch
        {
        }
    }

    private static string Normalize(string value)
    {
        return (value ?? "").Trim().ToUpperInvariant();
    }
}
