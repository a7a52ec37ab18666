/*
 * Builds and runs the web server. It binds AppSettings into AutopilotManagerConfig and registers
 * the cache, state and Autopilot services as singletons. The function and Log Analytics services
 * get typed HttpClients. It then sets up sign-in, three group-based policies, and MVC with
 * authorization required by default.
 */
using AutopilotManager.Core.Config;
using AutopilotManager.Core.Services;
using AutopilotManager.Stubs;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc.Authorization;
using Microsoft.Extensions.Caching.Memory;

namespace AutopilotManager.Server
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var appSettingsSection = builder.Configuration.GetSection("AppSettings");
            // This copy is read once at startup and is used only to build the policies below.
            var appSettings = appSettingsSection.Get<AutopilotManagerConfig>();

            builder.Services.Configure<AutopilotManagerConfig>(appSettingsSection);

            // One instance is registered both as MemoryCache and as IMemoryCache, so code asking
            // for either type shares the same entries.
            var memoryCache = new MemoryCache(new MemoryCacheOptions());
            builder.Services.AddSingleton(memoryCache);
            builder.Services.AddSingleton<IMemoryCache>(memoryCache);

            builder.Services.AddSingleton<WindowsAutopilotManagerStateService>();
            builder.Services.AddSingleton<WindowsAutopilotManagerService>();
            // AddHttpClient registers each service as transient, with a client from
            // IHttpClientFactory. This is the factory the tests redirect to the stub services.
            builder.Services.AddHttpClient<AzureFunctionsService>();
            builder.Services.AddHttpClient<LogAnalyticsDataCollectorService>();

            builder.Services.AddAuthentication(SignInHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, SignInHandler>(SignInHandler.SchemeName, null);
            builder.Services.AddAuthorization(options =>
            {
                // Each policy passes only for a user with a groups claim equal to the configured
                // group value.
                options.AddPolicy("AuthorizationSecurityGroupPolicy", policy => policy.RequireClaim("groups", appSettings.AuthorizationSecurityGroup));
                options.AddPolicy("ViewerSecurityGroupPolicy", policy => policy.RequireClaim("groups", appSettings.ViewerSecurityGroup));
                options.AddPolicy("ApproverSecurityGroupPolicy", policy => policy.RequireClaim("groups", appSettings.ApproverSecurityGroup));
            });

            // The global AuthorizeFilter makes every controller action require an authenticated
            // user unless it allows anonymous access.
            builder.Services.AddControllersWithViews(options => options.Filters.Add(new AuthorizeFilter()))
                .AddControllersAsServices();

            var app = builder.Build();

            app.UseExceptionHandler("/Home/Error");
            // Routing must run before authentication and authorization so the endpoint's policy is
            // known when it is checked.
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

            app.Run();
        }
    }
}
