/*
 * Sends JSON POST requests to the panel server's base address and reads the JSON replies. One static
 * HttpClient is built once and shared by every ApiClient instance, with a 15-second timeout and
 * JSON Accept and X-App-Key headers on each request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jallezo.Wpf.Services
{
    public class ApiClient
    {
        private const string AppKey = "YOUR-APP-KEY";

        /// <summary>
        /// Static, so all instances reuse one client and its connections; the default headers set
        /// in CreateHttpClient apply to every request it sends.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("JALLEZO_PANEL_URL") ?? "https://panel.example/"),
                Timeout = TimeSpan.FromSeconds(15)
            };

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
                    "application/json"));

            client.DefaultRequestHeaders.Remove("X-App-Key");
            client.DefaultRequestHeaders.Add("X-App-Key", AppKey);

            return client;
        }

        /// <summary>
        /// Relative urls resolve against the base address. A non-success status throws with the
        /// numeric code and raw body. An empty body returns default, which is null for reference
        /// types. Property names match case-insensitively, and the response is disposed even when
        /// the exception is thrown.
        /// </summary>
        public async Task<TResponse?> PostJsonAsync<TRequest, TResponse>(
            string url,
            TRequest payload)
        {
            HttpResponseMessage response =
                await _httpClient.PostAsJsonAsync(url, payload);

            try
            {
                string content =
                    await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(
                        "API greška (" +
                        ((int)response.StatusCode) +
                        "): " +
                        content);
                }

                if (string.IsNullOrWhiteSpace(content))
                {
                    return default(TResponse);
                }

                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                return JsonSerializer.Deserialize<TResponse>(
                    content,
                    options);
            }
            finally
            {
                response.Dispose();
            }
        }
    }
}
