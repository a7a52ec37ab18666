/*
 * Test fixture that starts the stub services and the real server in memory and wires them
 * together. Every HttpClient the server builds through IHttpClientFactory is sent to the stubs'
 * test server instead of the network. It also provides helpers that post a device, approve it
 * through the form and poll for a job's final result. Settings are passed as Key=Value strings
 * that override configuration for one server variant.
 */
using System.Net;
using System.Net.Http.Json;
using AutopilotManager.Stubs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;

namespace AutopilotManager.Server.Tests
{
    public sealed class TestServers : IDisposable
    {
        public const string User = "approver@contoso.com";
        /// <summary>
        /// A setting string that sets SignIn:User to User. The tests pass it to act as a signed-in
        /// approver.
        /// </summary>
        public const string Approver = "SignIn:User=" + User;

        private readonly WebApplicationFactory<AutopilotManager.Stubs.Program> _stubs = new();
        private readonly WebApplicationFactory<Program> _server = new();

        public StubState Stubs => _stubs.Services.GetRequiredService<StubState>();

        public WebApplicationFactory<Program> Server(params string[] settings)
        {
            // WithWebHostBuilder creates a new factory, and so a new server, on every call. Each
            // variant therefore has its own cache and job state, but all variants share the one
            // stub state.
            return _server.WithWebHostBuilder(builder =>
            {
                // Shortens the import poll to one second so tests waiting on jobs finish quickly.
                // A later setting with the same key overrides it.
                builder.UseSetting("AppSettings:ImportStatusPollSeconds", "1");
                foreach (var setting in settings)
                {
                    // The string is split at the first '=' only, so values may contain '=' as
                    // base64 keys do. A string without '=' makes parts[1] throw.
                    var parts = setting.Split('=', 2);
                    builder.UseSetting(parts[0], parts[1]);
                }

                // Replaces the primary handler of every client from the factory, so the functions,
                // token, Graph and Log Analytics URLs all reach the stub server. Only the URL path
                // decides which stub endpoint answers.
                builder.ConfigureTestServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
                    options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = _stubs.Server.CreateHandler())));
            });
        }

        public static Task<HttpResponseMessage> PostDevice(HttpClient client, Guid id, string serialNumber, string action = null, string groupTag = null)
        {
            var device = new { SerialNumber = serialNumber, HardwareHash = "aGFzaA==", Manufacturer = "Dell Inc.", Model = "Virtual Machine", GroupTag = groupTag, Action = action };
            return client.PostAsync($"/api-autopilot/{id}/save-information", JsonContent.Create(device));
        }

        public static Task<HttpResponseMessage> Approve(HttpClient client, Guid id, string serialNumber, string groupTag = "", string comment = "")
        {
            // The form has the fields SerialNumber, GroupTag and Comment. Empty strings are the
            // defaults.
            var form = new MultipartFormDataContent { { new StringContent(serialNumber), "SerialNumber" }, { new StringContent(groupTag), "GroupTag" }, { new StringContent(comment), "Comment" } };
            return client.PostAsync($"/microsoft-graph/{id}/add-device", form);
        }

        public static async Task<HttpResponseMessage> FinalResult(HttpClient client, Guid id)
        {
            // Polls every 100 ms while the answer is 202, at most 101 times (about ten seconds),
            // then returns the last response whatever its status.
            for (var i = 0; ; i++)
            {
                var response = await client.GetAsync($"/api-autopilot/{id}/result");
                if (response.StatusCode != HttpStatusCode.Accepted || i == 100)
                {
                    return response;
                }

                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            _stubs.Dispose();
        }
    }
}
