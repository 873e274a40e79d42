/*
 * Calls the account service over HTTP through one path: each public call goes to SendAsync, which
 * resolves the route against DRADATO_ACCOUNT_URL and attaches the cookie held in the vault. It
 * then saves any Set-Cookie values the answer carries and returns the answer as a
 * WorkspaceResponse. Address, network, timeout, JSON and service errors come out as a
 * WorkspaceClientException with a short code. The handler keeps no cookies, so the vault is the
 * only session state that carries over between calls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradaTo.Core;

/// <summary>
/// Talks to the DradaTo account service at DRADATO_ACCOUNT_URL (default https://devbench.example/).
/// The session cookie the service sets is kept in the vault and sent with every later request.
/// </summary>
public sealed class WorkspaceClient(ISessionVault vault) : IDisposable
{
    private const string StatusRoute = "api/session";
    private const string RegisterRoute = "api/register";
    private const string SignInRoute = "api/sign-in";
    private const string SignOutRoute = "api/sign-out";
    private const string ProfileRoute = "api/profile";

    /// <summary>
    /// Read once per instance; an unset or empty variable falls back to the built-in default.
    /// </summary>
    private readonly string _address = Environment.GetEnvironmentVariable("DRADATO_ACCOUNT_URL") is { Length: > 0 } url ? url : "https://devbench.example/";
    /// <summary>
    /// The trailing slash makes new Uri(base, route) append the route instead of replacing the last
    /// segment: a base ending in /app with api/session resolves to /api/session without the slash
    /// and to /app/api/session with it. An invalid address gives null, and SendAsync then throws
    /// invalid_address.
    /// </summary>
    private Uri? BaseAddress => Uri.TryCreate(_address.EndsWith('/') ? _address : _address + "/", UriKind.Absolute, out var uri) ? uri : null;
    /// <summary>
    /// With UseCookies off, the handler stores no cookies, so cookies live only in the vault.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseCookies = false });

    public Task<WorkspaceResponse> StatusAsync() => SendAsync(HttpMethod.Get, StatusRoute, null);
    public Task<WorkspaceResponse> RegisterAsync(string email, string password, string passwordConfirmation) => SendAsync(HttpMethod.Post, RegisterRoute, new { email, password, passwordConfirmation });
    public Task<WorkspaceResponse> SignInAsync(string email, string password) => SendAsync(HttpMethod.Post, SignInRoute, new { email, password });

    public async Task SignOutAsync()
    {
        // The local session ends even when the service can't be reached or refuses.
        try { await SendAsync(HttpMethod.Post, SignOutRoute, null); }
        catch (WorkspaceClientException) { }
        finally { await vault.ClearAsync(); }
    }

    public Task<WorkspaceResponse> SaveProfileAsync(WorkspaceProfileData profile, int revision) => SendAsync(HttpMethod.Put, ProfileRoute, new { data = profile, revision });

    /// <summary>
    /// The address is checked before the vault is read or anything is sent.
    /// </summary>
    private async Task<WorkspaceResponse> SendAsync(HttpMethod method, string route, object? body)
    {
        var baseAddress = BaseAddress ?? throw new WorkspaceClientException("invalid_address", $"The account service address \"{_address}\" is not a valid URL; set DRADATO_ACCOUNT_URL to one.");
        using var request = new HttpRequestMessage(method, new Uri(baseAddress, route));
        // A null body sends no content, as for the status and sign-out calls.
        if (body is not null) request.Content = JsonContent.Create(body);
        var cookie = await vault.LoadAsync();
        // An empty stored cookie sends no Cookie header at all.
        if (cookie.Length > 0) request.Headers.Add("Cookie", cookie);
        try
        {
            // Cookies are saved before the status is checked, so error answers can also set them;
            // for example, headers "a=1; Path=/" and "b=2; HttpOnly" are saved as "a=1; b=2".
            using var response = await _http.SendAsync(request);
            // Only the name=value part of each Set-Cookie is sent back; path and expiry are the service's business.
            if (response.Headers.TryGetValues("Set-Cookie", out var setCookies))
                await vault.SaveAsync(string.Join("; ", setCookies.Select(value => value.Split(';')[0].Trim())));
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<WorkspaceResponse>() ?? new WorkspaceResponse();
            // Each missing field falls back on its own: the code becomes service_error, and the
            // message becomes, for example, "The account service answered 502 Bad Gateway."
            var error = await ReadErrorAsync(response);
            // None of the catch clauses below match this exception, so it reaches the caller
            // unchanged.
            throw new WorkspaceClientException(error?.Error ?? "service_error", error?.Message ?? $"The account service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        catch (HttpRequestException exception)
        {
            throw new WorkspaceClientException("unreachable", $"The account service at {baseAddress} could not be reached: {exception.Message}");
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException; no token is passed here.
            throw new WorkspaceClientException("unreachable", $"The account service at {baseAddress} did not answer in time.");
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            throw new WorkspaceClientException("invalid_response", $"The account service at {baseAddress} sent an answer that could not be read.");
        }
    }

    /// <summary>
    /// Returns null for an unreadable body, so SendAsync uses its fallback code and message.
    /// </summary>
    private static async Task<WorkspaceError?> ReadErrorAsync(HttpResponseMessage response)
    {
        try { return await response.Content.ReadFromJsonAsync<WorkspaceError>(); }
        catch (Exception exception) when (exception is JsonException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// Only the HttpClient is disposed; the vault is left to whoever passed it in.
    /// </summary>
    public void Dispose() => _http.Dispose();

    private sealed record WorkspaceError([property: JsonPropertyName("error")] string? Error, [property: JsonPropertyName("message")] string? Message);
}

public sealed class WorkspaceResponse
{
    /// <summary>
    /// Nullable, so an answer that leaves the field out can be told apart from false.
    /// </summary>
    [JsonPropertyName("authenticated")] public bool? Authenticated { get; set; }
    [JsonPropertyName("user")] public WorkspaceUser? User { get; set; }
    [JsonPropertyName("profile")] public WorkspaceProfile? Profile { get; set; }
}

public sealed class WorkspaceUser
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
}

public sealed class WorkspaceProfile
{
    [JsonPropertyName("data")] public WorkspaceProfileData Data { get; set; } = new();
    [JsonPropertyName("revision")] public int Revision { get; set; }
}

/// <summary>
/// Code holds invalid_address, unreachable, invalid_response, service_error, or the error code the
/// service sent.
/// </summary>
public sealed class WorkspaceClientException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
