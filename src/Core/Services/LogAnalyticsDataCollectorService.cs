/*
 * Sends a JSON batch to the Log Analytics HTTP Data Collector API. Each request is signed with
 * HMAC-SHA256, using the workspace shared key, over the method, body length, content type, date
 * and resource path.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using AutopilotManager.Core.Config;
using Microsoft.Extensions.Options;

namespace AutopilotManager.Core.Services
{
    public class LogAnalyticsDataCollectorService
    {
        #region Constructor

        private readonly HttpClient _httpClient;
        private readonly IOptions<AutopilotManagerConfig> _appSettings;

        public LogAnalyticsDataCollectorService(HttpClient httpClient, IOptions<AutopilotManagerConfig> appSettings)
        {
            _httpClient = httpClient;
            _appSettings = appSettings;
        }

        #endregion

        public async Task WriteData(string json)
        {
            var settings = _appSettings.Value;
            // The signed length must be the UTF-8 byte count of the body and not the string
            // length. For "é" these are 2 and 1, and a mismatch makes the signature fail to
            // verify.
            var body = Encoding.UTF8.GetBytes(json);
            // The "r" format gives the RFC 1123 form. The same string is both signed and sent as
            // x-ms-date, so the two always agree.
            var date = DateTime.UtcNow.ToString("r");
            var stringToSign = $"POST\n{body.Length}\napplication/json\nx-ms-date:{date}\n/api/logs";

            var signature = Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(settings.LogAnalyticsSharedKey), Encoding.UTF8.GetBytes(stringToSign)));

            using var request = new HttpRequestMessage(HttpMethod.Post, settings.LogAnalyticsUrl) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.TryAddWithoutValidation("Authorization", $"SharedKey {settings.LogAnalyticsWorkspaceId}:{signature}");
            request.Headers.Add("Log-Type", "AutopilotManager");
            request.Headers.Add("x-ms-date", date);

            using var response = await _httpClient.SendAsync(request);
            // A non-success reply throws HttpRequestException to the caller.
            response.EnsureSuccessStatusCode();
        }
    }
}
