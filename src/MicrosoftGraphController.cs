/*
 * Turns a cached device request into a queued job. PostToMicrosoftGraph requires the cache entry
 * created earlier by save-information and merges the posted form data with it. Configuration
 * decides the group tag and action, and a StateObject is built and added to the state service's
 * State dictionary and ProcessingQueue. The worker service is then started, and an audit record is
 * optionally sent. The method is reached both from the approval form and directly from
 * AutopilotDataApiController on auto approval. TryAdd lets a given id enter the queue only once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using AutopilotManager.Core.Config;
using AutopilotManager.Core.Models;
using AutopilotManager.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace AutopilotManager.Server.Controllers
{
    [Route("microsoft-graph")]
    public class MicrosoftGraphController : Controller
    {
        #region Constructor

        private readonly ILogger<AutopilotDataApiController> _logger;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// One token source per controller instance, passed to StartAsync; nothing in this class
        /// cancels it.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new();
        private readonly WindowsAutopilotManagerService _windowsAutopilotManagerService;
        private readonly WindowsAutopilotManagerStateService _windowsAutopilotManagerStateService;
        private readonly IOptions<AutopilotManagerConfig> _appSettings;
        private readonly LogAnalyticsDataCollectorService _logAnalyticsDataCollectorClient;

        public MicrosoftGraphController(ILogger<AutopilotDataApiController> logger, IMemoryCache memoryCache, WindowsAutopilotManagerService windowsAutopilotManagerService, WindowsAutopilotManagerStateService windowsAutopilotManagerStateService, IOptions<AutopilotManagerConfig> appSettings, LogAnalyticsDataCollectorService logAnalyticsDataCollectorClient)
        {
            _logger = logger;
            _memoryCache = memoryCache;
            _windowsAutopilotManagerService = windowsAutopilotManagerService;
            _windowsAutopilotManagerStateService = windowsAutopilotManagerStateService;
            _appSettings = appSettings;
            _logAnalyticsDataCollectorClient = logAnalyticsDataCollectorClient;
        }

        #endregion

        [Authorize(Policy = "AuthorizationSecurityGroupPolicy")]
        [HttpPost]
        [Route("{id}/add-device")]
        public async Task<IActionResult> PostToMicrosoftGraph([FromRoute] Guid id, [FromForm] SystemInformation systemInformation)
        {
            // Validate that the POST was done to the server before PowerShell Add-device is started or Web UI is accessed
            var isSystemInformationFound = _memoryCache.TryGetValue(id, out SystemInformation deviceInfo);

            // 404 when the id was never posted or its cache entry has expired.
            if (isSystemInformationFound is false)
            {
                return NotFound();
            }

            // Copy the RequestTime information from Server POST original CacheEntry
            systemInformation.RequestTime = deviceInfo.RequestTime;

            // With approval-mode tags, the submitted tag wins, and empty or any value starting
            // with "none" becomes "". Otherwise a configured GroupTag is forced onto both copies.
            // If none is configured, only the submitted copy is cleared, so a cached tag such as
            // "Sales" still reaches the StateObject.
            if (_appSettings.Value.UseApprovalModeGroupTags)
            {
                // Let User override GroupTag in Web UI
                if (string.IsNullOrEmpty(systemInformation.GroupTag))
                {
                    // GroupTag override from client Powershell script
                    systemInformation.GroupTag = "";
                }
                else if (systemInformation.GroupTag.StartsWith("none", StringComparison.OrdinalIgnoreCase))
                {
                    // GroupTag override from client Web UI has been selected
                    systemInformation.GroupTag = "";
                }

                deviceInfo.GroupTag = systemInformation.GroupTag;
            }
            else
            {
                if (string.IsNullOrEmpty(_appSettings.Value.GroupTag))
                {
                    systemInformation.GroupTag = "";
                }
                else
                {
                    systemInformation.GroupTag = deviceInfo.GroupTag = _appSettings.Value.GroupTag;
                }
            }

            string action = "IMPORT";
            // The cached action is honoured only when both flags are set; in every other case a
            // cached DELETE is processed as IMPORT.
            if (_appSettings.Value.AllowDeletionInApprovalMode && _appSettings.Value.ApprovalMode)
            {
                // Fetching Action from cached request
                action = deviceInfo.Action ?? "IMPORT";
            }

            if (_appSettings.Value.ApprovalMode && _appSettings.Value.UseApprovalModeGroupTags)
            {
                var cacheEntryOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(_appSettings.Value?.Timeout ?? 60));
                // Set returns the value stored, so deviceInfo now is the submitted object, and the
                // StateObject fields below come from the form rather than the original post.
                deviceInfo = _memoryCache.Set(id, systemInformation, cacheEntryOptions);
            }

            var assignedUserPrincipalName = "";

            // Check if approval user should be used
            if (_appSettings.Value.UseApprovalUserAsAssignedUser && _appSettings.Value.UseAutoApprovalFunction == false)
            {
                // Assigns the approver's own name only for manual approval; with auto approval the
                // assigned user stays empty.
                assignedUserPrincipalName = User.Identity!.Name;
            }

            // Create and add device object in state with given id and deviceInfo
            var relevantDeviceInfo = new StateObject
            {
                Id = id,
                CreationTime = DateTime.UtcNow,
                AssignedUserPrincipalName = assignedUserPrincipalName,
                SerialNumber = deviceInfo.SerialNumber,
                HardwareHash = deviceInfo.HardwareHash,
                Manufacturer = deviceInfo.Manufacturer,
                Model = deviceInfo.Model,
                GroupTag = deviceInfo.GroupTag,
                Comment = systemInformation.Comment,
                Action = action,
                ProgressMessage = action + " job creation"
            };

            // ProgressMessage, e.g. "IMPORT job creation", is non-empty from the start, which
            // makes Result return 202 and Index redirect. A second submission for the same id
            // fails TryAdd and gets 400.
            if (_windowsAutopilotManagerStateService.State.TryAdd(id, relevantDeviceInfo))
            {
                _windowsAutopilotManagerStateService.ProcessingQueue.Enqueue(id);
                // The id is enqueued before the worker is started, so the started service can find
                // it in ProcessingQueue.
                await _windowsAutopilotManagerService.StartAsync(_tokenSource);

                // Get device information and push event and information to Log Analytics
                if (_appSettings.Value.UseLogAnalytics)
                {
                    _logger.LogInformation($"Sending Audit Data ({action} Job Start) to Log Analytics");
                    try
                    {
                        var logAnalyticsLogJobHardwareHash = string.Empty;
                        if (_appSettings.Value.LogAnalyticsReportHardwareHash)
                        {
                            // The hash is added as an extra, JSON-escaped property only when
                            // configured; otherwise the placeholder below is replaced with
                            // nothing.
                            logAnalyticsLogJobHardwareHash = @",""Job_HardwareHash"":" + JsonConvert.ToString(deviceInfo.HardwareHash);
                        }

                        var auditApprover = string.Empty;
                        if (_appSettings.Value.UseAutoApprovalFunction)
                        {
                            // A caller without a name, such as an auto-approved request passed on
                            // from the anonymous API, is recorded as "SYSTEM (AutoApproval)".
                            if (User.Identity!.Name is null)
                            {
                                auditApprover = "SYSTEM (AutoApproval)";
                            }
                            else
                            {
                                auditApprover = User.Identity!.Name;
                            }
                        }
                        else
                        {
                            auditApprover = User.Identity!.Name;
                        }

                        // Hand-built one-element JSON array: string values go through
                        // JsonConvert.ToString for quoting and escaping, the Guid is inserted
                        // inside quotes, and the timestamp uses the server's local time in default
                        // format.
                        var logAnalyticsUploadStatus = @"[{" + $@"""Job_Approver"":{JsonConvert.ToString(auditApprover)},""Job_ID"":""{id}"",""Job_Action"":{JsonConvert.ToString(action)},""Job_State"":""started"",""Job_SerialNumber"":{JsonConvert.ToString(deviceInfo.SerialNumber)},""Job_Timestamp"":""{DateTime.Now}"",""Job_Model"":{JsonConvert.ToString(deviceInfo.Model)},""Job_Manufacturer"":{JsonConvert.ToString(deviceInfo.Manufacturer)},""Job_Comment"":{JsonConvert.ToString(systemInformation.Comment)},""Job_GroupTag"":{JsonConvert.ToString(deviceInfo.GroupTag)}" + "[HARDWAREHASH]}]".Replace("[HARDWAREHASH]", logAnalyticsLogJobHardwareHash);

                        _logger.LogDebug($"Log Analytics audit data: {logAnalyticsUploadStatus}");

                        await _logAnalyticsDataCollectorClient.WriteData(logAnalyticsUploadStatus);
                    }
                    catch (Exception ex)
                    {
                        // Audit failures are only logged; the job stays queued and the request
                        // still returns Ok.
                        _logger.LogError($"Sending Audit Data to Log Analytics went wrong: {ex.Message}");
                    }

                    _logger.LogInformation($"Finished sending Audit Data to Log Analytics");
                }
            }
            else
            {
                // Something bad happened
                return BadRequest("Please check log for more details");
            }

            // Ok means the job was queued, not finished; the outcome is read through the Result
            // endpoint.
            return Ok();
        }

        [HttpGet]
        [Route("add-device-success")]
        public IActionResult Success()
        {
            return View();
        }

        [Route("add-device-error")]
        public IActionResult Error()
        {
            return View();
        }
    }
}
