/*
 * Accepts device hardware reports from unauthenticated clients and answers their polling for the
 * outcome. PostOnServer checks a report against the configured manufacturer and model lists and
 * the optional validation and group tag functions. It then stores the report in the shared memory
 * cache, keyed by the job Guid, with an absolute expiry. AutopilotDataController and
 * MicrosoftGraphController later look up that cache entry. When auto approval succeeds, the
 * request goes straight to MicrosoftGraphController.PostToMicrosoftGraph, which adds a StateObject
 * to the state service. Result combines the cache entry with the state service's State dictionary
 * and maps the job's progress onto HTTP status codes.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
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
    [Route("api-autopilot")]
    public class AutopilotDataApiController : Controller
    {
        #region Constructor

        private readonly ILogger<AutopilotDataApiController> _logger;
        /// <summary>
        /// Shared cache keyed by job Guid, holding the SystemInformation of each accepted request
        /// until its absolute expiry; the other controllers read the same entries.
        /// </summary>
        private readonly IMemoryCache _memoryCache;
        private readonly IOptions<AutopilotManagerConfig> _appSettings;
        private readonly WindowsAutopilotManagerStateService _windowsAutopilotManagerStateService;
        private readonly AzureFunctionsService _azureFunctionsService;
        /// <summary>
        /// Injected controller instance used only to hand auto-approved requests on; it receives
        /// this request's ControllerContext before each use.
        /// </summary>
        private readonly MicrosoftGraphController _microsoftGraphController;

        public AutopilotDataApiController(ILogger<AutopilotDataApiController> logger, IMemoryCache memoryCache, IOptions<AutopilotManagerConfig> appSettings, WindowsAutopilotManagerStateService windowsAutopilotManagerStateService, AzureFunctionsService azureFunctionsService, MicrosoftGraphController microsoftGraphController)
        {
            _logger = logger;
            _memoryCache = memoryCache;
            _appSettings = appSettings;
            _windowsAutopilotManagerStateService = windowsAutopilotManagerStateService;
            _azureFunctionsService = azureFunctionsService;
            _microsoftGraphController = microsoftGraphController;
        }

        #endregion

        /// <summary>
        /// Every rejection below returns 400 with a short reason before the cache is written, so a
        /// rejected id can be posted again.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("{id}/save-information")]
        public async Task<IActionResult> PostOnServer([FromRoute] Guid id, [FromBody] SystemInformation systemInformation)
        {
            _logger.LogDebug($"AutopilotManager.Server v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(2)}");

            _logger.LogInformation($"Received model {JsonConvert.SerializeObject(systemInformation)}");

            // Server local time overwrites any client-sent RequestTime; MicrosoftGraphController
            // copies this value back onto the approved form data.
            systemInformation.RequestTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");

            // An id whose entry is still cached is refused; once the entry expires the same Guid
            // is accepted again.
            if (_memoryCache.Get<SystemInformation>(id) is not null)
            {
                _logger.LogError($"Import job {id} already used. Try again with differnt Id.");

                return BadRequest("Import job id already used");
            }

            //#
            //# Validate if manufacturer and model of device exist in allowed lists
            //#
            if (_appSettings.Value.UseManufacturersFilter)
            {
                _logger.LogInformation($"UseManufacturersFilter = true");

                var correctManufacturer = false;
                // Comma-separated list with empty segments dropped; each entry is trimmed and
                // compared whole, ignoring case, so "VendorA, VendorB" accepts "vendorb" but not
                // "VendorB Inc".
                var allowedManufacturers = _appSettings.Value.Manufacturers.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var allowedManufacturer in allowedManufacturers)
                {
                    if (systemInformation.Manufacturer.Equals(allowedManufacturer.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        correctManufacturer = true;
                        _logger.LogInformation($"Manufacturer '{systemInformation.Manufacturer}' allowed");
                        break;
                    }
                }

                // No match is also the result when the configured list is empty, so an enabled
                // filter with no entries rejects every device.
                if (!correctManufacturer)
                {
                    _logger.LogInformation($"Manufacturer '{systemInformation.Manufacturer}' not allowed");
                    return BadRequest("Manufacturer not allowed");
                }
            }
            if (_appSettings.Value.UseModelsFilter)
            {
                _logger.LogInformation($"UseModelsFilter = true");

                var correctModel = false;
                // Same splitting and matching rules as the manufacturer list; when both filters
                // are on, the device must pass both.
                var allowedModels = _appSettings.Value.Models.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var allowedModel in allowedModels)
                {
                    if (systemInformation.Model.Equals(allowedModel.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        correctModel = true;
                        _logger.LogInformation($"Model '{systemInformation.Model}' allowed");
                        break;
                    }
                }

                if (!correctModel)
                {
                    _logger.LogInformation($"Model '{systemInformation.Model}' not allowed");
                    return BadRequest("Model not allowed");
                }
            }

            var bypassFlag = false;

            // Exact, case-sensitive comparison; "bypass" is treated as an ordinary action.
            if (systemInformation.Action == "BYPASS")
            {
                _logger.LogInformation($"[BYPASS] request identified");
                bypassFlag = true;
            }

            // The bypass flag skips only the validation function here and the auto-approval
            // function later; the filters above and the group tag function still apply.
            if (bypassFlag == false)
            {
                if (_appSettings.Value.UseValidationFunction)
                {
                    _logger.LogInformation($"UseValidationFunction = true");

                    // A false result ends the request with 400 before anything is cached.
                    var isValid = await _azureFunctionsService.ValidateFunction(systemInformation);
                    _logger.LogInformation($"Device with SerialNumber: '{systemInformation.SerialNumber}' is {(isValid ? "valid" : "not valid")}");

                    if (!isValid)
                    {
                        return BadRequest("Device not allowed");
                    }
                }
            }

            // Check if devices should be assigned a GroupTag based on Azure Function
            if (_appSettings.Value.UseGroupTagFunction)
            {
                _logger.LogInformation($"UseGroupTagFunction = true");

                // The GroupTag resulting from the Azure Function will overwrite any existing GroupTag for device
                var groupTag = await _azureFunctionsService.GroupTagFunction(systemInformation);

                // A null or empty result leaves the GroupTag sent by the client unchanged.
                if (!string.IsNullOrEmpty(groupTag))
                {
                    _logger.LogInformation($"Found GroupTag '{groupTag}' for device with SerialNumber: '{systemInformation.SerialNumber}'");
                    _logger.LogInformation($"GroupTag '{groupTag}' will be used for predefinition");

                    systemInformation.GroupTag = groupTag;
                }
                else
                {
                    _logger.LogInformation($"No GroupTag found for device with SerialNumber: '{systemInformation.SerialNumber}'");
                    _logger.LogInformation($"Proceeding without pre-defined GroupTag");
                }
            }

            // Check if DELETE actions are allowed when in approval mode
            try
            {
                // DELETE is refused only when deletion in approval mode is disabled; any exception
                // thrown by this check is ignored and processing continues.
                if (systemInformation.Action == "DELETE" && _appSettings.Value.AllowDeletionInApprovalMode == false)
                {
                    _logger.LogInformation($"DELETE requests are not allowed, must be enabled via configuration");
                    return BadRequest("DELETE requests not allowed");
                }
            }
            catch (Exception)
            {
            }

            // Timeout is in minutes and falls back to 60 when the options value is null; e.g.
            // Timeout 30 removes the entry 30 minutes after this call, however often it is read.
            var cacheEntryOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(_appSettings.Value?.Timeout ?? 60));

            // The stored entry and any later StateObject carry IMPORT; the earlier bypass decision
            // is kept in bypassFlag.
            if (systemInformation.Action == "BYPASS")
            {
                _logger.LogInformation($"[BYPASS] request remapped to regular [IMPORT] request");
                systemInformation.Action = "IMPORT";
            }

            // Writing the entry is the hand-off point: Result, the approval pages and
            // PostToMicrosoftGraph all require it to exist.
            _memoryCache.Set(id, systemInformation, cacheEntryOptions);

            // Check if AutoApproval feature via Function is enabled and should be performed
            if (bypassFlag == false)
            {
                // Runs only for non-bypass requests, after caching, because PostToMicrosoftGraph
                // returns NotFound without the cache entry.
                if (_appSettings.Value.UseAutoApprovalFunction)
                {
                    _logger.LogInformation($"UseAutoApprovalFunction = true");

                    var isAutoApproved = await _azureFunctionsService.AutoApprovalFunction(systemInformation);
                    _logger.LogInformation($"Device with SerialNumber: '{systemInformation.SerialNumber}' is {(isAutoApproved ? "auto approved" : "not approved")}");

                    if (isAutoApproved)
                    {
                        // Post to Microsoft Graph
                        _microsoftGraphController.ControllerContext = ControllerContext;
                        // Sharing the ControllerContext gives the other controller this request's
                        // User; for a caller without a name, its audit record shows "SYSTEM
                        // (AutoApproval)". The returned task is not awaited, so Ok below does not
                        // depend on it.
                        _microsoftGraphController.PostToMicrosoftGraph(id, systemInformation);
                    }
                }
            }

            return Ok();
        }

        /// <summary>
        /// Polled by the client with caching disabled so every poll reaches the server. While the
        /// cache entry exists, the answer is 202 (job started), 201 with "ApprovalMode", or 201
        /// with the id. After the entry is gone, the answer is 204, 409, 410 or 500, depending on
        /// the job's StateObject.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        [Route("{id}/result")]
        public IActionResult Result([FromRoute] Guid id)
        {
            // The cached value itself is discarded; only the entry's presence selects this branch.
            if (_memoryCache.TryGetValue(id, out SystemInformation _))
            {
                var isProcessed = false;
                try
                {
                    // The bool result is ignored; a missing state leaves stateObject null, so
                    // isProcessed stays false.
                    _ = _windowsAutopilotManagerStateService.State.TryGetValue(id, out var stateObject);
                    if (!string.IsNullOrEmpty(stateObject?.ProgressMessage))
                    {
                        isProcessed = true;
                    }
                }
                catch (Exception)
                {
                }

                if (isProcessed)
                {
                    return Accepted();
                }

                // Approver Mode and Approval is pending
                if (_appSettings.Value.ApprovalMode)
                {
                    // The "ApprovalMode" body distinguishes waiting for an approver from worker
                    // mode's 201, whose body is the id.
                    return StatusCode(201, Json("ApprovalMode"));
                }

                // Worker Mode and task is queued backend, returning Id as string
                return Created(string.Empty, id);
            }

            // Everything went ok, device entered into Windows Autopilot Service
            try
            {
                // The indexer throws when the id never reached State, e.g. the entry expired
                // unapproved; the catch below turns that into 500.
                var stateObject = _windowsAutopilotManagerStateService.State[id];

                // You don't really want to get this code if all worked ok, as it would not be read...
                if (stateObject?.ProgressMessage == "Success")
                {
                    return NoContent();
                }

                // Return device not found because it is already registered to the tenant as a Self Deploying profile
                if (stateObject is not null && stateObject.ProgressMessage.StartsWith("806"))
                {
                    // Checks run in this order on message prefixes, so a message starting with
                    // "806" gets this 409 even if it also contains "already imported".
                    return StatusCode(409, Json("806: ZtdDeviceAlreadyAssigned"));
                }

                // Return device not found because it is already registered to another tenant
                if (stateObject is not null && stateObject.ProgressMessage.StartsWith("808"))
                {
                    return StatusCode(409, Json("808: ZtdDeviceAssignedToOtherTenant"));
                }

                // Return device not found because it is already imported as corporate identifier
                if (stateObject is not null && stateObject.ProgressMessage.ToLower().Contains("already imported"))
                {
                    // Lowercasing makes "Already Imported" match as well.
                    return StatusCode(409, Json("corporate identifier: already imported"));
                }

                // Could not find any match
                return StatusCode(410);
            }
            catch (Exception)
            {
                // Went wrong or device flow is still processing
                return StatusCode(500);
            }
        }
    }
}
