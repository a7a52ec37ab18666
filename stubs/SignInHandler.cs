// Stand-in for Entra ID sign-in, compiled into the server: signs every request in as the user in the setting SignIn:User,
// with the group ids in SignIn:Groups. With no user set, requests stay anonymous.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace AutopilotManager.Stubs
{
    public class SignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        public const string SchemeName = "SignIn";

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var user = configuration["SignIn:User"];
            if (string.IsNullOrEmpty(user))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            var claims = (configuration["SignIn:Groups"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(group => new Claim("groups", group))
                .Append(new Claim(ClaimTypes.Name, user));
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
        }

        protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
        {
            Response.Redirect("/Home/AccessDenied");
            return Task.CompletedTask;
        }
    }
}
