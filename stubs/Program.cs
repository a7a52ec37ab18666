// Stand-in, not the real services: the Azure Functions (answering from the device list in appsettings.json), the Entra ID
// login endpoint, the Windows Autopilot part of Microsoft Graph and the Log Analytics HTTP Data Collector API.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AutopilotManager.Stubs
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<StubState>();
            var app = builder.Build();
            var state = app.Services.GetRequiredService<StubState>();

            var devices = app.Configuration.GetSection("Devices").Get<List<FunctionDevice>>() ?? new();
            FunctionDevice Find(FunctionDevice posted) => devices.FirstOrDefault(d => string.Equals(d.SerialNumber, posted.SerialNumber, StringComparison.OrdinalIgnoreCase));

            app.MapPost("/api/validate", (FunctionDevice posted) => Find(posted) is { Allowed: true } ? Results.Ok() : Results.StatusCode(403));
            app.MapPost("/api/grouptag", (FunctionDevice posted) => Find(posted) is { Allowed: true } device ? Results.Text(device.GroupTag) : Results.NotFound());
            app.MapPost("/api/autoapprove", (FunctionDevice posted) => Find(posted) is { Allowed: true, AutoApprove: true } ? Results.Ok() : Results.StatusCode(403));

            // Any POST gets a fresh random token whatever client, secret or tenant it sends,
            // whereas Entra ID checks the client credentials and refuses bad ones.
            app.MapPost("/{tenantId}/oauth2/v2.0/token", () => Results.Json(new { token_type = "Bearer", expires_in = 3600, access_token = Guid.NewGuid().ToString("N") }));

            // Only the "Bearer " prefix is checked, not the token itself, whereas Microsoft Graph
            // rejects tokens it did not issue.
            var graph = app.MapGroup("/beta/deviceManagement").AddEndpointFilter(async (context, next) =>
                context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ") ? await next(context) : Results.Unauthorized());

            graph.MapPost("/importedWindowsAutopilotDeviceIdentities", (ImportedDevice posted) =>
            {
                var imported = posted with { Id = Guid.NewGuid().ToString() };
                lock (state)
                {
                    if (state.Devices.Values.Any(d => string.Equals(d.SerialNumber, imported.SerialNumber, StringComparison.OrdinalIgnoreCase)))
                    {
                        imported = imported with { State = new ImportState("error", DeviceErrorCode: 806, DeviceErrorName: "ZtdDeviceAlreadyAssigned") };
                    }
                    else
                    {
                        var device = new AutopilotDevice(Guid.NewGuid().ToString(), imported.SerialNumber, imported.GroupTag, imported.AssignedUserPrincipalName);
                        state.Devices[device.Id] = device;
                        imported = imported with { State = new ImportState("complete", device.Id) };
                    }
                }

                state.Imports[imported.Id] = imported;
                return Results.Created($"/beta/deviceManagement/importedWindowsAutopilotDeviceIdentities/{imported.Id}", imported with { State = new ImportState("unknown") });
            });

            graph.MapGet("/importedWindowsAutopilotDeviceIdentities/{id}", (string id) => state.Imports.TryGetValue(id, out var imported) ? Results.Ok(imported) : Results.NotFound());

            graph.MapGet("/windowsAutopilotDeviceIdentities", (HttpRequest request) =>
            {
                // Only a filter of the form contains(serialNumber,'...') is understood. Any other
                // $filter gives an empty match, which Contains treats as matching every device.
                var serialNumber = Regex.Match(request.Query["$filter"].ToString(), @"contains\(serialNumber,'(.*)'\)").Groups[1].Value;
                return Results.Ok(new { value = state.Devices.Values.Where(d => d.SerialNumber.Contains(serialNumber, StringComparison.OrdinalIgnoreCase)) });
            });

            graph.MapDelete("/windowsAutopilotDeviceIdentities/{id}", (string id) => state.Devices.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());

            var workspaceId = app.Configuration["LogAnalytics:WorkspaceId"];
            var sharedKey = Convert.FromBase64String(app.Configuration["LogAnalytics:SharedKey"]);

            app.MapPost("/api/logs", async (HttpRequest request) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                var stringToSign = $"POST\n{Encoding.UTF8.GetByteCount(body)}\napplication/json\nx-ms-date:{request.Headers["x-ms-date"]}\n/api/logs";
                var signature = Convert.ToBase64String(HMACSHA256.HashData(sharedKey, Encoding.UTF8.GetBytes(stringToSign)));
                if (request.Headers.Authorization != $"SharedKey {workspaceId}:{signature}" || string.IsNullOrEmpty(request.Headers["Log-Type"]))
                {
                    return Results.StatusCode(403);
                }

                app.Logger.LogInformation($"Log Analytics {request.Headers["Log-Type"]} records: {body}");
                state.LogRecords.Enqueue(body);
                return Results.Ok();
            });

            app.Run();
        }
    }

    public class StubState
    {
        public ConcurrentDictionary<string, ImportedDevice> Imports { get; } = new();
        public ConcurrentDictionary<string, AutopilotDevice> Devices { get; } = new();
        public ConcurrentQueue<string> LogRecords { get; } = new();
    }

    public record FunctionDevice(string SerialNumber, bool Allowed, string GroupTag, bool AutoApprove);

    public record ImportState(string DeviceImportStatus, string DeviceRegistrationId = null, int DeviceErrorCode = 0, string DeviceErrorName = null);

    public record AutopilotDevice(string Id, string SerialNumber, string GroupTag, string UserPrincipalName);

    public record ImportedDevice(string Id, string SerialNumber, string HardwareIdentifier, string GroupTag, string AssignedUserPrincipalName, ImportState State);
}
