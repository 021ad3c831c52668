/*
 * STAND-IN for the maker's panel server, which can't be had. It answers the calls the Jallezo app
 * makes (licence, web entries, backup token and upload, latest app version), keeps its state in
 * memory and listens on 127.0.0.1 only. As a licence-server stand-in it ALWAYS refuses a licence.
 *
 * Settings (command line or environment): --Port (default 5080), --VersionFile (default
 * app-version.json beside this file), --StorageFolder for uploaded backups, --BackupKey for the
 * legacy X-Backup-Key (none by default).
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

// Builds a web host bound to the configured loopback port and a single PanelState object that the
// entry, backup and version routes share for the life of the process. Web entries get increasing
// IDs under a lock, start as Pending and leave that state once, through either mark route; a
// second mark or an unknown ID returns success false. The pending route lists the oldest Pending
// entries first, capped at the limit, or at 100 when the limit is zero or negative. Backup tokens
// are random hex strings stored with their machine ID. An upload is accepted only with a known
// token or, when no token header is sent, with a non-empty configured key that matches
// X-Backup-Key.
Jallezo.PanelServer.PanelServerApp.Build(args).Run();

namespace Jallezo.PanelServer
{
    public static class PanelServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var config = builder.Configuration;
            builder.WebHost.UseUrls($"http://127.0.0.1:{config["Port"] ?? "5080"}");

            var app = builder.Build();
            var state = new PanelState(
                config["VersionFile"] ?? Path.Combine(builder.Environment.ContentRootPath, "app-version.json"),
                config["StorageFolder"] ?? Path.Combine(Path.GetTempPath(), "jallezo-panel-backups"),
                config["BackupKey"] ?? "");

            app.MapPost("/api/license/activate", (LicenseRequest request) => RefuseLicence(request));
            app.MapPost("/api/license/validate", (LicenseRequest request) => RefuseLicence(request));

            app.MapPost("/api/web-entries", state.AddEntry);
            app.MapPost("/api/web-entries/pending", (PendingRequest request) => state.Pending(request.Limit));
            app.MapPost("/api/web-entries/mark-imported", (EntryAction action) => state.Mark(action.Id, "Imported"));
            app.MapPost("/api/web-entries/mark-rejected", (EntryAction action) => state.Mark(action.Id, "Rejected"));

            app.MapPost("/api/backups/token", state.IssueToken);
            app.MapPost("/api/backups/upload", state.UploadAsync).DisableAntiforgery();

            app.MapGet("/api/app-version/latest", () =>
                File.Exists(state.VersionFile)
                    ? Results.Text(File.ReadAllText(state.VersionFile), "application/json")
                    : Results.NotFound(new { success = false, message = "Version file not found." }));

            return app;
        }

        private static object RefuseLicence(LicenseRequest request) => new
        {
            valid = false,
            message = string.IsNullOrWhiteSpace(request.LicenseKey)
                ? "Licencni ključ nije poslan."
                : "Licenca nije važeća: ovaj server ne izdaje licence."
        };
    }

    public sealed class PanelState(string versionFile, string storageFolder, string legacyBackupKey)
    {
        private readonly List<WebEntry> _entries = new();
        private readonly ConcurrentDictionary<string, string> _backupTokens = new();
        private int _nextEntryId;

        public string VersionFile { get; } = versionFile;

        public IResult AddEntry(WebEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.ClientName) && string.IsNullOrWhiteSpace(entry.Phone))
                return Results.BadRequest(new { success = false, message = "Ime ili telefon je obavezan." });

            lock (_entries)
            {
                entry.Id = ++_nextEntryId;
                entry.Status = "Pending";
                entry.CreatedAtUtc = DateTime.UtcNow;
                _entries.Add(entry);
            }

            return Results.Ok(new { success = true, id = entry.Id });
        }

        public object Pending(int limit)
        {
            lock (_entries)
            {
                var pending = _entries
                    .Where(x => x.Status == "Pending")
                    .OrderBy(x => x.CreatedAtUtc)
                    .Take(limit > 0 ? limit : 100)
                    .ToList();

                return new { success = true, message = "", entries = pending };
            }
        }

        public object Mark(int id, string status)
        {
            lock (_entries)
            {
                var entry = _entries.FirstOrDefault(x => x.Id == id && x.Status == "Pending");

                if (entry == null)
                    return new { success = false, message = $"Web unos #{id} nije pronađen ili je već obrađen." };

                entry.Status = status;
                return new { success = true, message = $"Web unos #{id}: {status}." };
            }
        }

        public IResult IssueToken(BackupTokenRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.LicenseKey) || string.IsNullOrWhiteSpace(request.MachineId))
                return Results.BadRequest(new { success = false, message = "License key and machine ID are required." });

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _backupTokens[token] = request.MachineId.Trim();

            return Results.Ok(new
            {
                success = true,
                message = "Backup token issued.",
                backupToken = token,
                licenseKey = request.LicenseKey.Trim(),
                machineId = request.MachineId.Trim()
            });
        }

        public async Task<IResult> UploadAsync(HttpRequest request)
        {
            var token = request.Headers["X-Backup-Token"].ToString();
            var key = request.Headers["X-Backup-Key"].ToString();

            string authMode;
            if (token.Length > 0 && _backupTokens.ContainsKey(token))
                authMode = "device-token";
            else if (token.Length == 0 && legacyBackupKey.Length > 0 && key == legacyBackupKey)
                authMode = "legacy-global-key";
            else
                return Results.Json(new { success = false, message = "Unauthorized." }, statusCode: 401);

            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file");

            if (file == null || file.Length == 0)
                return Results.BadRequest(new { success = false, message = "No backup file." });

            Directory.CreateDirectory(storageFolder);
            var fileName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}_{Path.GetFileName(file.FileName)}";

            await using (var target = File.Create(Path.Combine(storageFolder, fileName)))
                await file.CopyToAsync(target);

            return Results.Ok(new
            {
                success = true,
                message = "Backup stored.",
                fileName,
                company = form["companyName"].ToString(),
                machineId = form["machineId"].ToString(),
                deviceName = form["deviceName"].ToString(),
                sizeBytes = file.Length,
                storedAtUtc = DateTime.UtcNow,
                backupReason = form["backupReason"].ToString(),
                authMode
            });
        }
    }

    public sealed record LicenseRequest(string? LicenseKey, string? MachineId, string? DeviceName, string? AppVersion);

    public sealed record BackupTokenRequest(string? LicenseKey, string? MachineId, string? DeviceName, string? AppVersion);

    public sealed record PendingRequest(int Limit);

    public sealed record EntryAction(int Id);

    public sealed class WebEntry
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
        public DateTime CreatedAtUtc { get; set; }
    }
}
