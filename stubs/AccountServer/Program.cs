// Stand-in for the DradaTo account service that the app signs in to. Everything lives in memory
// and is gone when the process ends. Routes: GET api/session, POST api/register, POST api/sign-in,
// POST api/sign-out, PUT api/profile. Errors answer { "error": code, "message": sentence }.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

const string SessionCookie = "dradato_session";
var users = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, Account>();
var gate = new object();

var app = WebApplication.Create(args);

app.MapGet("/api/session", (HttpContext context) =>
{
    lock (gate) return Answer(CurrentAccount(context));
});

app.MapPost("/api/register", (HttpContext context, Credentials body) =>
{
    var email = body.Email?.Trim() ?? "";
    var password = body.Password ?? "";
    if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
        return Error(400, "invalid_email", "Enter a valid email address.");
    if (password.Length < 8)
        return Error(400, "weak_password", "The password must have at least 8 characters.");
    if (password != body.PasswordConfirmation)
        return Error(400, "password_mismatch", "The passwords do not match.");
    lock (gate)
    {
        if (users.ContainsKey(email))
            return Error(409, "email_taken", "An account with this email already exists.");
        var salt = RandomNumberGenerator.GetBytes(16);
        var account = new Account(email, salt, Hash(password, salt));
        users[email] = account;
        return StartSession(context, account);
    }
});

app.MapPost("/api/sign-in", (HttpContext context, Credentials body) =>
{
    lock (gate)
    {
        if (!users.TryGetValue(body.Email?.Trim() ?? "", out var account)
            || !CryptographicOperations.FixedTimeEquals(Hash(body.Password ?? "", account.Salt), account.PasswordHash))
            return Error(401, "invalid_credentials", "The email or password is not correct.");
        return StartSession(context, account);
    }
});

app.MapPost("/api/sign-out", (HttpContext context) =>
{
    lock (gate)
        if (context.Request.Cookies.TryGetValue(SessionCookie, out var token)) sessions.Remove(token);
    context.Response.Cookies.Delete(SessionCookie);
    return Answer(null);
});

app.MapPut("/api/profile", (HttpContext context, ProfileSave body) =>
{
    lock (gate)
    {
        var account = CurrentAccount(context);
        if (account is null)
            return Error(401, "not_authenticated", "Sign in before saving your workspace.");
        if (body.Data is not JsonObject data)
            return Error(400, "invalid_profile", "The profile data must be a JSON object.");
        if (body.Revision != account.Revision)
            return Error(409, "stale_revision", $"The workspace was saved elsewhere since revision {body.Revision}; load revision {account.Revision} and save again.");
        account.Profile = data;
        account.Revision++;
        return Answer(account);
    }
});

app.Run();

Account? CurrentAccount(HttpContext context) =>
    context.Request.Cookies.TryGetValue(SessionCookie, out var token) && sessions.TryGetValue(token, out var account) ? account : null;

IResult StartSession(HttpContext context, Account account)
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    sessions[token] = account;
    context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
    return Answer(account);
}

static IResult Answer(Account? account) => Results.Json(account is null
    ? new JsonObject { ["authenticated"] = false }
    : new JsonObject
    {
        ["authenticated"] = true,
        ["user"] = new JsonObject { ["email"] = account.Email },
        ["profile"] = new JsonObject { ["data"] = account.Profile.DeepClone(), ["revision"] = account.Revision },
    });

static IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["error"] = code, ["message"] = message }, statusCode: status);

static byte[] Hash(string password, byte[] salt) =>
    Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

record Credentials(string? Email, string? Password, string? PasswordConfirmation);

record ProfileSave(JsonNode? Data, int Revision);

sealed class Account(string email, byte[] salt, byte[] passwordHash)
{
    public string Email { get; } = email;
    public byte[] Salt { get; } = salt;
    public byte[] PasswordHash { get; } = passwordHash;
    public JsonObject Profile { get; set; } = new();
    public int Revision { get; set; }
}
