/*
 * Shapes of the panel server's web-entry replies: one entry, the list of pending entries, and the
 * result of marking an entry. Year and mileage arrive as free text, not numbers.
 */
using System;
using System.Collections.Generic;

namespace Jallezo.Wpf.Models;

public class WebQuickEntryDto
{
    public int Id { get; set; }
    public string ClientName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Registration { get; set; } = "";
    public string VehicleMake { get; set; } = "";
    public string VehicleModel { get; set; } = "";
    public string VehicleYear { get; set; } = "";
    public string Mileage { get; set; } = "";
    public string Description { get; set; } = "";
    public string Note { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? CreatedAtUtc { get; set; }

    /// <summary>
    /// The kind is forced to UTC before ToLocalTime, so the stored value is always read as UTC. The
    /// format gives day.month.year and 24-hour time, and a missing time shows as "-".
    /// </summary>
    public string CreatedAtLocalText =>
        CreatedAtUtc.HasValue
            ? DateTime.SpecifyKind(CreatedAtUtc.Value, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : "-";

    public override string ToString()
    {
        // Joins the name, registration and local time with " | ", for example "X | Y | -" for an
        // entry without a creation time.
        return ClientName + " | " + Registration + " | " + CreatedAtLocalText;
    }
}

public class WebQuickEntriesResponse
{
    /// <summary>
    /// Success defaults to false, so a reply without that field reads as a failure.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<WebQuickEntryDto> Entries { get; set; } = new();
}

public class WebQuickEntryActionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
