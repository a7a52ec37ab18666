/*
 * Serves the signed-in web pages for pending device requests, each behind its own authorization
 * policy. Index shows the cached SystemInformation for a job id. It redirects to
 * DeviceAlreadyProcessing when the state service already has a progress message for that id, and
 * to DeviceNotFound when nothing is cached. ViewImports hands the whole state service to its view,
 * and ApproveRequests hands over the cache itself.
 */
using System;
using System.Collections.Concurrent;
using AutopilotManager.Core.Models;
using AutopilotManager.Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AutopilotManager.Server.Controllers
{
    [Route("autopilot")]
    public class AutopilotDataController : Controller
    {
        #region Constructor

        /// <summary>
        /// Concrete MemoryCache type, passed whole to the approval view.
        /// </summary>
        private readonly MemoryCache _memoryCache;
        private readonly WindowsAutopilotManagerStateService _windowsAutopilotManagerStateService;

        public AutopilotDataController(MemoryCache memoryCache, WindowsAutopilotManagerStateService windowsAutopilotManagerStateService)
        {
            _memoryCache = memoryCache;
            _windowsAutopilotManagerStateService = windowsAutopilotManagerStateService;
        }

        #endregion

        [Authorize(Policy = "AuthorizationSecurityGroupPolicy")]
        [HttpGet]
        [Route("{id}/save-information")]
        public IActionResult Index([FromRoute] Guid id)
        {
            if (_memoryCache.TryGetValue(id, out SystemInformation systemInformation))
            {
                // A state entry blocks the page only when its ProgressMessage is non-blank;
                // PostToMicrosoftGraph sets one as soon as a job is created.
                if (_windowsAutopilotManagerStateService.State.TryGetValue(id, out var stateObject))
                {
                    // If import exists and already is in progress, return to device not found user notification
                    if (!string.IsNullOrWhiteSpace(stateObject.ProgressMessage))
                    {
                        return RedirectToRoute(new { action = "DeviceAlreadyProcessing", controller = "Home", area = "" });
                    }
                }

                return View(systemInformation);
            }

            return RedirectToRoute(new { action = "DeviceNotFound", controller = "Home", area = "" });
        }

        [Authorize(Policy = "ViewerSecurityGroupPolicy")]
        [HttpGet]
        [Route("view-imports")]
        public IActionResult ViewImports()
        {
            return View(_windowsAutopilotManagerStateService);
        }

        [Authorize(Policy = "ApproverSecurityGroupPolicy")]
        [HttpGet]
        [Route("approve-requests")]
        public IActionResult ApproveRequests()
        {
            return View(_memoryCache);
        }
    }
}
