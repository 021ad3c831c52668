/*
 * Asks the panel server, through ApiClient, whether a licence key is valid for this machine. Both
 * calls send the key with the machine ID, the device name and the app version; a failed request
 * throws, as ApiClient does, so callers can tell "refused" from "server not reachable".
 */
using System;
using System.Threading.Tasks;

namespace Jallezo.Wpf.Services
{
    public class LicenseService
    {
        private readonly ApiClient _apiClient = new();

        public Task<LicenseResponse?> ActivateAsync(string licenseKey)
        {
            return SendAsync("api/license/activate", licenseKey);
        }

        public Task<LicenseResponse?> ValidateAsync(string licenseKey)
        {
            return SendAsync("api/license/validate", licenseKey);
        }

        private Task<LicenseResponse?> SendAsync(string url, string licenseKey)
        {
            var request = new LicenseRequest
            {
                LicenseKey = (licenseKey ?? "").Trim(),
                MachineId = MachineService.GetMachineId(),
                DeviceName = MachineService.GetDeviceName(),
                AppVersion = AppInfoService.GetInstalledVersion()
            };

            return _apiClient.PostJsonAsync<LicenseRequest, LicenseResponse>(url, request);
        }
    }

    public sealed class LicenseRequest
    {
        public string LicenseKey { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }

    public sealed class LicenseResponse
    {
        public bool Valid { get; set; }
        public string Message { get; set; } = "";
        public string? CompanyName { get; set; }
        public string? ClientName { get; set; }
        public string? PlanName { get; set; }
        public string? LicenseTier { get; set; }
        public string? BillingCycle { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
        public string? ServiceName { get; set; }
        public string? ServiceAddress { get; set; }
        public string? ServiceCity { get; set; }
        public string? ServicePhone { get; set; }
        public string? ServiceEmail { get; set; }
        public string? Jib { get; set; }
        public string? Mbs { get; set; }
        public string? PdvNumber { get; set; }
    }
}
