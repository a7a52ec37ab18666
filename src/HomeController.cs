/*
 * Returns the static and notice pages, including the targets of AutopilotDataController's
 * redirects, plus an error page.
 */
using System.Diagnostics;
using AutopilotManager.Server.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AutopilotManager.Server.Controllers
{
    public class HomeController : Controller
    {
        [AllowAnonymous]
        public IActionResult Index()
        {
            return View();
        }

        [AllowAnonymous]
        public IActionResult About()
        {
            return View();
        }

        public IActionResult NoSelfService()
        {
            return View();
        }

        public IActionResult AccessDenied()
        {
            return View();
        }

        public IActionResult DeviceNotFound()
        {
            return View();
        }

        /// <summary>
        /// Redirect target when a job already has a progress message.
        /// </summary>
        public IActionResult DeviceAlreadyProcessing()
        {
            return View();
        }

        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error()
        {
            // Prefers the current Activity id when tracing is active, otherwise
            // HttpContext.TraceIdentifier, so the page shows an id matching the logs.
            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

    }
}
