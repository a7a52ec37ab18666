/*
 * Works through approved jobs in the background. StartAsync launches a loop that drains the shared
 * queue of job ids and looks up each job's StateObject. For each job it gets an app-only token,
 * then either imports the device into Windows Autopilot through Microsoft Graph and polls until
 * the import settles, or deletes every Autopilot device with the job's serial number. The outcome
 * goes into the job's ProgressMessage, and the job id is then removed from the memory cache. All
 * Graph calls go through SendAsync, which turns error replies into exceptions.
 */
using System.Net.Http.Headers;
using System.Text;
using AutopilotManager.Core.Config;
using AutopilotManager.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace AutopilotManager.Core.Services
{
    public class WindowsAutopilotManagerService
    {
        /// <summary>
        /// Both paths are relative to GraphUrl. ImportsPath tracks uploads, and DevicesPath lists
        /// registered Autopilot devices.
        /// </summary>
        private const string ImportsPath = "deviceManagement/importedWindowsAutopilotDeviceIdentities";
        private const string DevicesPath = "deviceManagement/windowsAutopilotDeviceIdentities";

        #region Constructor

        private readonly ILogger<WindowsAutopilotManagerService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IMemoryCache _memoryCache;
        private readonly WindowsAutopilotManagerStateService _windowsAutopilotManagerStateService;
        private readonly IOptions<AutopilotManagerConfig> _appSettings;

        public WindowsAutopilotManagerService(ILogger<WindowsAutopilotManagerService> logger, IHttpClientFactory httpClientFactory, IMemoryCache memoryCache, WindowsAutopilotManagerStateService windowsAutopilotManagerStateService, IOptions<AutopilotManagerConfig> appSettings)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _memoryCache = memoryCache;
            _windowsAutopilotManagerStateService = windowsAutopilotManagerStateService;
            _appSettings = appSettings;
        }

        #endregion

        /// <summary>
        /// Returns at once without awaiting the loop. The loop exits as soon as the queue is empty,
        /// so ids enqueued after that are processed only when StartAsync is called again.
        /// </summary>
        public Task StartAsync(CancellationTokenSource tokenSource)
        {
            _ = Task.Run(() => ProcessQueueAsync(tokenSource.Token));
            return Task.CompletedTask;
        }

        private async Task ProcessQueueAsync(CancellationToken cancellationToken)
        {
            // Cancellation is checked only between jobs. A job already running, including its
            // polling loop, runs on.
            while (!cancellationToken.IsCancellationRequested && _windowsAutopilotManagerStateService.ProcessingQueue.TryDequeue(out var id))
            {
                // An id with no state entry is dropped without any message.
                if (!_windowsAutopilotManagerStateService.State.TryGetValue(id, out var stateObject))
                {
                    continue;
                }

                try
                {
                    // A new client is created per job, because AuthorizeAsync puts the bearer
                    // token on its DefaultRequestHeaders.
                    using var httpClient = _httpClientFactory.CreateClient();
                    await AuthorizeAsync(httpClient);
                    // Any Action other than DELETE, including null, is treated as an import.
                    stateObject.ProgressMessage = stateObject.Action == "DELETE" ? await DeleteAsync(httpClient, stateObject) : await ImportAsync(httpClient, stateObject);
                }
                catch (Exception ex)
                {
                    // Failures from the token request, Graph or a missing reply field become the
                    // job's message, so the loop moves on to the next id.
                    _logger.LogError($"{stateObject.Action} job {id} failed: {ex.Message}");
                    stateObject.ProgressMessage = ex.Message;
                }

                // The cache entry keyed by the job id is removed whether the job succeeded or
                // failed.
                _memoryCache.Remove(id);
            }
        }

        private async Task AuthorizeAsync(HttpClient httpClient)
        {
            var settings = _appSettings.Value;
            // Client-credentials grant with the .default scope, so the token carries the
            // application permissions granted to ClientId for Microsoft Graph.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = settings.ClientId,
                ["client_secret"] = settings.ClientSecret,
                ["scope"] = "https://graph.microsoft.com/.default",
                ["grant_type"] = "client_credentials"
            });

            using var response = await httpClient.PostAsync($"{settings.LoginUrl}{settings.TenantId}/oauth2/v2.0/token", form);
            response.EnsureSuccessStatusCode();
            // A reply without access_token yields a null token value for the header.
            var token = JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token);
        }

        private async Task<string> ImportAsync(HttpClient httpClient, StateObject stateObject)
        {
            // The POST answers with the new import record, whose state may not be final yet.
            var imported = await SendAsync(httpClient, HttpMethod.Post, ImportsPath, new JObject
            {
                ["serialNumber"] = stateObject.SerialNumber,
                ["hardwareIdentifier"] = stateObject.HardwareHash,
                ["groupTag"] = stateObject.GroupTag,
                ["assignedUserPrincipalName"] = stateObject.AssignedUserPrincipalName
            });

            // There is no attempt limit. The loop ends only on complete or error, so an import
            // that stays pending holds this job, and every job queued behind it.
            while (true)
            {
                var state = imported["state"];
                // A missing state or status gives null, which matches neither case and leads to
                // another poll.
                switch ((string)state?["deviceImportStatus"])
                {
                    case "complete":
                        return "Success";
                    case "error":
                        // For example, error code 806 with name ZtdDeviceAlreadyAssigned becomes
                        // "806: ZtdDeviceAlreadyAssigned".
                        return $"{state["deviceErrorCode"]}: {state["deviceErrorName"]}";
                }

                await Task.Delay(TimeSpan.FromSeconds(_appSettings.Value.ImportStatusPollSeconds));
                // Each poll reads the id from the latest reply, which is the same import record.
                imported = await SendAsync(httpClient, HttpMethod.Get, $"{ImportsPath}/{imported["id"]}");
            }
        }

        private async Task<string> DeleteAsync(HttpClient httpClient, StateObject stateObject)
        {
            // A contains filter can also match longer serial numbers, so ABC also returns ABC1.
            // The results are therefore narrowed to case-insensitive equality on the next line.
            var found = await SendAsync(httpClient, HttpMethod.Get, $"{DevicesPath}?$filter=contains(serialNumber,'{Uri.EscapeDataString(stateObject.SerialNumber)}')");
            var devices = found["value"].Where(d => string.Equals((string)d["serialNumber"], stateObject.SerialNumber, StringComparison.OrdinalIgnoreCase)).ToList();

            if (devices.Count == 0)
            {
                return $"No device found with SerialNumber '{stateObject.SerialNumber}'";
            }

            // Every exact match is deleted in turn. A failure throws from SendAsync and leaves the
            // earlier deletions in place.
            foreach (var device in devices)
            {
                await SendAsync(httpClient, HttpMethod.Delete, $"{DevicesPath}/{device["id"]}");
            }

            return "Success";
        }

        private async Task<JObject> SendAsync(HttpClient httpClient, HttpMethod method, string path, JObject body = null)
        {
            using var request = new HttpRequestMessage(method, _appSettings.Value.GraphUrl + path);
            if (body is not null)
            {
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            }

            using var response = await httpClient.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();
            // The body is read before the status check so the Graph error text goes into the
            // exception message, and from there into the job's ProgressMessage.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Microsoft Graph {method} {path} answered {(int)response.StatusCode}: {content}");
            }

            // An empty body, as in a 204 reply to DELETE, returns null. The GET and POST callers
            // index the result, so an empty reply there throws and is caught by the queue loop.
            return string.IsNullOrEmpty(content) ? null : JObject.Parse(content);
        }
    }
}
