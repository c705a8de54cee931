// Stand-in for the sign-in service: a plain one that issues tokens to any user name and password
// on any device, re-authenticates a device by its key until that key is revoked, and checks the
// tokens on the endpoints that need a signed-in user.
using System.Collections.Concurrent;
using System.Text;

namespace Stubs.Server;

/// <summary>
/// The device keys issued and the access tokens with their user tokens and expiry.
/// </summary>
public class SignInStore
{
    private readonly ConcurrentDictionary<string, string> _deviceKeys = new();
    private readonly ConcurrentDictionary<string, (string RequestUserToken, DateTime Expiry, string User)> _accessTokens = new();
    private int _reauthentications;

    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);

    /// <summary>The number of re-authentications asked for.</summary>
    public int Reauthentications => _reauthentications;

    public object SignIn(string user)
    {
        var deviceKey = NewToken();
        _deviceKeys[deviceKey] = user;
        return Issue(deviceKey);
    }

    /// <summary>New tokens for a known device key; null for a revoked or unknown one.</summary>
    public object Reauthenticate(string deviceKey)
    {
        Interlocked.Increment(ref _reauthentications);
        return deviceKey != null && _deviceKeys.ContainsKey(deviceKey) ? Issue(deviceKey) : null;
    }

    public void Revoke(string deviceKey) => _deviceKeys.TryRemove(deviceKey, out _);

    /// <summary>True when the request carries a live access token and its user token.</summary>
    public bool IsSignedIn(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        return authorization.StartsWith("Bearer ")
               && _accessTokens.TryGetValue(authorization["Bearer ".Length..], out var token)
               && token.Expiry > DateTime.UtcNow
               && request.Headers["RequestUserToken"] == token.RequestUserToken;
    }

    /// <summary>The user whose access token the request carries.</summary>
    public string? UserOf(HttpRequest request) =>
        _accessTokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var token) ? token.User : null;

    private object Issue(string deviceKey)
    {
        var accessToken = NewToken();
        var requestUserToken = NewToken();
        _accessTokens[accessToken] = (requestUserToken, DateTime.UtcNow + AccessTokenLifetime, _deviceKeys[deviceKey]);
        return new
        {
            access_token = accessToken,
            expires_in = (int)AccessTokenLifetime.TotalSeconds,
            request_user_token = requestUserToken,
            device_key = deviceKey
        };
    }

    private static string NewToken() => Guid.NewGuid().ToString("N");
}

public static class SignInEndpoints
{
    public static WebApplication MapSignInEndpoints(this WebApplication app)
    {
        app.MapPost("/auth/token", (HttpRequest request, SignInStore store) =>
        {
            var (user, password) = BasicCredentials(request.Headers.Authorization.ToString());
            return string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password)
                ? Results.Json(new { error = "invalid_grant", error_description = "A user name and password are needed" }, statusCode: StatusCodes.Status401Unauthorized)
                : Results.Json(store.SignIn(user));
        });

        app.MapPost("/auth/reauthenticate", async (HttpRequest request, SignInStore store) =>
        {
            var form = await request.ReadFormAsync();
            var tokens = store.Reauthenticate(form["device_key"]);
            return tokens != null
                ? Results.Json(tokens)
                : Results.Json(new { error = "invalid_device_key", error_description = "The device key is revoked or unknown" }, statusCode: StatusCodes.Status403Forbidden);
        });

        return app;
    }

    /// <summary>
    /// Answers 403 to a request that does not carry a signed-in user's tokens.
    /// </summary>
    public static TBuilder RequireSignIn<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
        => builder.AddEndpointFilter(async (context, next) =>
            context.HttpContext.RequestServices.GetRequiredService<SignInStore>().IsSignedIn(context.HttpContext.Request)
                ? await next(context)
                : Results.Json(new { error = "invalid_token" }, statusCode: StatusCodes.Status403Forbidden));

    private static (string User, string Password) BasicCredentials(string authorization)
    {
        try
        {
            var credentials = Encoding.Latin1.GetString(Convert.FromBase64String(authorization["Basic ".Length..]));
            var colon = credentials.IndexOf(':');
            return colon < 0 ? (null, null) : (credentials[..colon], credentials[(colon + 1)..]);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException)
        {
            return (null, null);
        }
    }
}
