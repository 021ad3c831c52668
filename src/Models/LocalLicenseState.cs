/*
 * Licence details kept on the machine: the key, when it was last checked, and plan and
 * service-company fields. These fields mirror those of LicenseResponse but are non-null strings
 * that default to empty.
 */
using System;

namespace Jallezo.Wpf.Models;

public class LocalLicenseState
{
    public string LicenseKey { get; set; } = "";
    /// <summary>
    /// Holds DateTime.MinValue until a validation time is stored.
    /// </summary>
    public DateTime LastValidatedUtc { get; set; }
    public string CompanyName { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string LicenseTier { get; set; } = "";
    public string BillingCycle { get; set; } = "";
    /// <summary>
    /// Null when no expiry date is known.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }
    public string ServiceName { get; set; } = "";
    public string ServiceAddress { get; set; } = "";
    public string ServiceCity { get; set; } = "";
    public string ServicePhone { get; set; } = "";
    public string ServiceEmail { get; set; } = "";
    public string Jib { get; set; } = "";
    public string Mbs { get; set; } = "";
    public string PdvNumber { get; set; } = "";
}
