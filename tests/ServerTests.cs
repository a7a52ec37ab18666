/*
 * Integration tests that drive the server over HTTP while every outgoing call is answered by the
 * stub services, then inspect the devices, imports and log records the stubs recorded. Each test
 * builds its server variant with its own setting overrides. The stub state is shared by the whole
 * class, so each test uses its own serial numbers to keep its effects apart.
 */
using System.Net;
using AutopilotManager.Core.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static AutopilotManager.Server.Tests.TestServers;

namespace AutopilotManager.Server.Tests
{
    public class ServerTests : IClassFixture<TestServers>
    {
        private readonly TestServers _servers;

        public ServerTests(TestServers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// A null groupTag compares the device's tag with itself, so any tag matches. Otherwise the
        /// tag must be equal exactly. Serial numbers are compared case-sensitively here.
        /// </summary>
        private bool IsRegistered(string serialNumber, string groupTag = null)
        {
            return _servers.Stubs.Devices.Values.Any(device => device.SerialNumber == serialNumber && (groupTag ?? device.GroupTag) == device.GroupTag);
        }

        private string AuditedApprover(Guid id)
        {
            // Each record is parsed as a JSON array, and only its first element is read.
            var records = _servers.Stubs.LogRecords.Select(record => JArray.Parse(record)[0]);
            // Gives null when no started record exists for the job. More than one started record
            // makes SingleOrDefault throw.
            return (string)records.SingleOrDefault(record => (string)record["Job_ID"] == id.ToString() && (string)record["Job_State"] == "started")?["Job_Approver"];
        }

        /// <summary>
        /// Posts a new job, requires the approval to answer 200, then waits for the job's final
        /// result.
        /// </summary>
        private async Task<HttpResponseMessage> PostAndApprove(HttpClient client, string serialNumber, string action = null)
        {
            var id = Guid.NewGuid();
            await PostDevice(client, id, serialNumber, action);
            Assert.Equal(HttpStatusCode.OK, (await Approve(client, id, serialNumber)).StatusCode);
            return await FinalResult(client, id);
        }

        [Fact]
        public async Task PostedDeviceIsCachedOnceAndAwaitsApprovalButDeleteIsRefused()
        {
            var client = _servers.Server().CreateClient();
            var id = Guid.NewGuid();

            Assert.Equal(HttpStatusCode.OK, (await PostDevice(client, id, "SN-API-1")).StatusCode);
            // Reusing an id must be refused, and so must a DELETE while deletion in approval mode
            // is off.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostDevice(client, id, "SN-API-1")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await PostDevice(client, Guid.NewGuid(), "SN-API-1", "DELETE")).StatusCode);

            var result = await client.GetAsync($"/api-autopilot/{id}/result");
            // A job still waiting for approval is expected to answer 201 with text naming
            // ApprovalMode.
            Assert.Equal(HttpStatusCode.Created, result.StatusCode);
            Assert.Contains("ApprovalMode", await result.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ManufacturerAndModelFiltersRefuseUnlistedDevices()
        {
            var filters = new[] { "AppSettings:UseManufacturersFilter=true", "AppSettings:UseModelsFilter=true" };
            Assert.Equal(HttpStatusCode.OK, (await PostDevice(_servers.Server(filters).CreateClient(), Guid.NewGuid(), "SN-API-2")).StatusCode);

            // The first post expects the device (Dell Inc., Virtual Machine) to pass both filters.
            // Each pass here replaces one list with a value that does not contain the device and
            // expects that filter's exact refusal text.
            foreach (var (list, refusal) in new[] { ("AppSettings:Manufacturers=HP", "Manufacturer not allowed"), ("AppSettings:Models=Other", "Model not allowed") })
            {
                var response = await PostDevice(_servers.Server(filters.Append(list).ToArray()).CreateClient(), Guid.NewGuid(), "SN-API-2");
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(refusal, await response.Content.ReadAsStringAsync());
            }
        }

        [Fact]
        public async Task FunctionsRefuseDevicesUnlessBypassedAndReplaceTheGroupTag()
        {
            var server = _servers.Server("AppSettings:UseValidationFunction=true", "AppSettings:UseGroupTagFunction=true");
            var client = server.CreateClient();
            var cache = server.Services.GetRequiredService<IMemoryCache>();
            var allowed = Guid.NewGuid();
            var bypassed = Guid.NewGuid();

            // SN-DENIED must fail validation. SN-ALLOWED must get its group tag from the function.
            // The BYPASS action lets SN-UNLISTED skip both functions, keep its posted tag and be
            // stored as an IMPORT.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostDevice(client, Guid.NewGuid(), "SN-DENIED")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await PostDevice(client, allowed, "SN-ALLOWED", groupTag: "Posted")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await PostDevice(client, bypassed, "SN-UNLISTED", "BYPASS", groupTag: "Posted")).StatusCode);

            // Each accepted device's SystemInformation is read from the cache under its job id.
            Assert.Equal("Sales", cache.Get<SystemInformation>(allowed).GroupTag);
            Assert.Equal("Posted", cache.Get<SystemInformation>(bypassed).GroupTag);
            Assert.Equal("IMPORT", cache.Get<SystemInformation>(bypassed).Action);
        }

        [Fact]
        public async Task ApprovedDeviceIsImportedOnceWithTheChosenGroupTag()
        {
            var client = _servers.Server(Approver, "AppSettings:UseApprovalModeGroupTags=true").CreateClient();

            var id = Guid.NewGuid();
            await PostDevice(client, id, "SN-GRAPH-1");
            await Approve(client, id, "SN-GRAPH-1", "Finance");
            // A second approval of the same job must not start a second import, as the import
            // count below checks.
            await Approve(client, id, "SN-GRAPH-1", "Finance");
            // Right after approval the job is expected to be still running (202). FinalResult then
            // waits for 204 on success.
            Assert.Equal(HttpStatusCode.Accepted, (await client.GetAsync($"/api-autopilot/{id}/result")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await FinalResult(client, id)).StatusCode);
            Assert.True(IsRegistered("SN-GRAPH-1", "Finance"));

            // A second import of the same serial gets error 806, expected as 409 with the code and
            // name in the body. Exactly two import records prove each approval posted once.
            var duplicate = await PostAndApprove(client, "SN-GRAPH-1");
            Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
            Assert.Contains("806: ZtdDeviceAlreadyAssigned", await duplicate.Content.ReadAsStringAsync());
            Assert.Equal(2, _servers.Stubs.Imports.Values.Count(imported => imported.SerialNumber == "SN-GRAPH-1"));
        }

        [Fact]
        public async Task ApprovedDeleteRemovesTheDevice()
        {
            // Approve sends an empty group tag, and the device is expected to be registered with
            // the configured tag Kiosk.
            var client = _servers.Server(Approver, "AppSettings:AllowDeletionInApprovalMode=true", "AppSettings:GroupTag=Kiosk").CreateClient();
            await PostAndApprove(client, "SN-GRAPH-2");
            Assert.True(IsRegistered("SN-GRAPH-2", "Kiosk"));

            Assert.Equal(HttpStatusCode.NoContent, (await PostAndApprove(client, "SN-GRAPH-2", "DELETE")).StatusCode);
            Assert.False(IsRegistered("SN-GRAPH-2"));
            // A second delete finds no device and is expected to answer 410.
            Assert.Equal(HttpStatusCode.Gone, (await PostAndApprove(client, "SN-GRAPH-2", "DELETE")).StatusCode);
        }

        [Fact]
        public async Task AutoApprovedDeviceIsImportedAndAuditedAsSystem()
        {
            // SN-AUTO must be imported without human approval and audited with the SYSTEM
            // approver. SN-ALLOWED is expected to keep waiting for approval with 201.
            var client = _servers.Server("AppSettings:UseAutoApprovalFunction=true", "AppSettings:UseLogAnalytics=true").CreateClient();
            var approved = Guid.NewGuid();
            var pending = Guid.NewGuid();
            await PostDevice(client, approved, "SN-AUTO");
            await PostDevice(client, pending, "SN-ALLOWED");

            Assert.Equal(HttpStatusCode.NoContent, (await FinalResult(client, approved)).StatusCode);
            Assert.True(IsRegistered("SN-AUTO"));
            Assert.Equal("SYSTEM (AutoApproval)", AuditedApprover(approved));
            Assert.Equal(HttpStatusCode.Created, (await client.GetAsync($"/api-autopilot/{pending}/result")).StatusCode);
        }

        [Fact]
        public async Task ApprovalIsAuditedWithTheApproverAndSurvivesARefusedAudit()
        {
            var settings = new[] { Approver, "AppSettings:UseLogAnalytics=true" };
            // The first server has the right shared key and expects the signed-in user as
            // approver. The second has a different key, so the audit is refused and no record is
            // expected, yet approval must still answer 200.
            foreach (var (server, approver) in new[] { (_servers.Server(settings), User), (_servers.Server(settings.Append("AppSettings:LogAnalyticsSharedKey=d3Jvbmc=").ToArray()), null) })
            {
                var client = server.CreateClient();
                var id = Guid.NewGuid();
                await PostDevice(client, id, "SN-GRAPH-4");

                // The comment holds quotes and a backslash, which the audit JSON must escape for
                // the record to parse.
                Assert.Equal(HttpStatusCode.OK, (await Approve(client, id, "SN-GRAPH-4", comment: "Desk \"B\" \\2")).StatusCode);
                Assert.Equal(approver, AuditedApprover(id));
            }
        }

        [Fact]
        public async Task HomeAndAboutOpenWithoutSignIn()
        {
            // These pages must open for an anonymous client despite the global authorization
            // filter.
            var client = _servers.Server().CreateClient();

            Assert.Contains("Autopilot Manager", await client.GetStringAsync("/"));
            Assert.Contains("server version 1.0.0.0", await client.GetStringAsync("/Home/About"));
        }

        [Fact]
        public async Task PagesFollowTheDeviceFromRequestToJob()
        {
            // Follows what an approver sees, from the request list to the form with its group tag
            // choices, the success page and finally the imports table.
            var client = _servers.Server(Approver, "AppSettings:UseApprovalModeGroupTags=true").CreateClient();
            var id = Guid.NewGuid();
            await PostDevice(client, id, "SN-PAGE-1");

            Assert.Contains($"<a href=\"/autopilot/{id}/save-information\">SN-PAGE-1</a>", await client.GetStringAsync("/autopilot/approve-requests"));
            var page = await client.GetStringAsync($"/autopilot/{id}/save-information");
            Assert.Contains($"action=\"/microsoft-graph/{id}/add-device\"", page);
            Assert.Contains("<option>Finance</option>", page);
            Assert.Contains("Device not found", await client.GetStringAsync($"/autopilot/{Guid.NewGuid()}/save-information"));

            await Approve(client, id, "SN-PAGE-1");
            Assert.Contains("Device approved", await client.GetStringAsync("/microsoft-graph/add-device-success"));
            // Once approved the job is taken, so opening its form again must say so.
            Assert.Contains("Device already processing", await client.GetStringAsync($"/autopilot/{id}/save-information"));
            await FinalResult(client, id);
            // The regex runs without Singleline, so the serial and Success cells must sit on one
            // line of the HTML.
            Assert.Matches("<td>SN-PAGE-1</td>.*<td>Success</td>", await client.GetStringAsync("/autopilot/view-imports"));
        }

        [Fact]
        public async Task ProtectedPagesNeedAMemberOfTheGroup()
        {
            // An anonymous client is expected to get 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _servers.Server().CreateClient().GetAsync("/autopilot/view-imports")).StatusCode);

            var outsider = _servers.Server(Approver, "AppSettings:ViewerSecurityGroup=none").CreateClient();
            // GetStringAsync throws on a non-success status, so the Access denied page must come
            // back with a success code.
            Assert.Contains("Access denied", await outsider.GetStringAsync("/autopilot/view-imports"));
        }
    }
}
