/*
 * Reads the web entries that customers submitted online and tells the panel server which of them
 * were imported or rejected. All calls go through ApiClient; a failed request is logged and comes
 * back as an unsuccessful response with a message for the user, never as an exception.
 */
using System;
using System.Threading.Tasks;
using Jallezo.Wpf.Models;

namespace Jallezo.Wpf.Services
{
    public class WebQuickEntryService
    {
        private readonly ApiClient _apiClient = new();

        public async Task<WebQuickEntriesResponse> GetPendingEntriesAsync(int limit)
        {
            try
            {
                return await _apiClient.PostJsonAsync<object, WebQuickEntriesResponse>(
                           "api/web-entries/pending",
                           new { Limit = limit })
                       ?? new WebQuickEntriesResponse { Message = "Server nije vratio odgovor." };
            }
            catch (Exception ex)
            {
                AppLogger.Error("Failed to load pending web quick entries.", ex);

                return new WebQuickEntriesResponse
                {
                    Success = false,
                    Message = "Web unosi se nisu mogli učitati sa servera."
                };
            }
        }

        public Task<WebQuickEntryActionResponse> MarkImportedAsync(int id)
        {
            return MarkAsync("api/web-entries/mark-imported", id);
        }

        public Task<WebQuickEntryActionResponse> MarkRejectedAsync(int id)
        {
            return MarkAsync("api/web-entries/mark-rejected", id);
        }

        private async Task<WebQuickEntryActionResponse> MarkAsync(string url, int id)
        {
            try
            {
                return await _apiClient.PostJsonAsync<object, WebQuickEntryActionResponse>(
                           url,
                           new { Id = id })
                       ?? new WebQuickEntryActionResponse { Message = "Server nije vratio odgovor." };
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Failed to update web quick entry {id} on the server ({url}).", ex);

                return new WebQuickEntryActionResponse
                {
                    Success = false,
                    Message = "Server nije dostupan. Status web unosa nije promijenjen."
                };
            }
        }
    }
}
