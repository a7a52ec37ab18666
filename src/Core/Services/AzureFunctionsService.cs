/*
 * Calls the three optional HTTP functions. Each call POSTs the device's SystemInformation as JSON
 * to the URL read from the options at that moment. Validation and auto-approval reduce the reply
 * to its status code, while the group-tag call also reads the reply body as the new tag.
 */
using System.Text;
using AutopilotManager.Core.Config;
using AutopilotManager.Core.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace AutopilotManager.Core.Services
{
    public class AzureFunctionsService
    {
        #region Constructor

        private readonly HttpClient _httpClient;
        private readonly IOptions<AutopilotManagerConfig> _appSettings;

        public AzureFunctionsService(HttpClient httpClient, IOptions<AutopilotManagerConfig> appSettings)
        {
            _httpClient = httpClient;
            _appSettings = appSettings;
        }

        #endregion

        public Task<bool> ValidateFunction(SystemInformation systemInformation)
        {
            return IsSuccessAsync(_appSettings.Value.ValidationFunctionUrl, systemInformation);
        }

        public async Task<string> GroupTagFunction(SystemInformation systemInformation)
        {
            using var response = await PostAsync(_appSettings.Value.GroupTagFunctionUrl, systemInformation);
            // A non-success status gives null rather than an exception. On success, surrounding
            // whitespace such as a trailing newline is trimmed, so an empty body gives an empty
            // string.
            return response.IsSuccessStatusCode ? (await response.Content.ReadAsStringAsync()).Trim() : null;
        }

        public Task<bool> AutoApprovalFunction(SystemInformation systemInformation)
        {
            return IsSuccessAsync(_appSettings.Value.AutoApprovalFunctionUrl, systemInformation);
        }

        private async Task<bool> IsSuccessAsync(string url, SystemInformation systemInformation)
        {
            using var response = await PostAsync(url, systemInformation);
            // Any 2xx status counts as true. Network failures still throw from PostAsync.
            return response.IsSuccessStatusCode;
        }

        private Task<HttpResponseMessage> PostAsync(string url, SystemInformation systemInformation)
        {
            // Newtonsoft's default settings keep the PascalCase property names, such as
            // SerialNumber, in the JSON.
            return _httpClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(systemInformation), Encoding.UTF8, "application/json"));
        }
    }
}
