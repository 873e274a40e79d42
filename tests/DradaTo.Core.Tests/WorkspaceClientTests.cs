/*
 * Tests WorkspaceClient against a real account server process. AccountServerFixture is shared by
 * the test class through IClassFixture. It finds the solution root, starts the newest built
 * AccountServer.dll with dotnet on a loopback port, points DRADATO_ACCOUNT_URL at it, and polls
 * StatusAsync until the server answers. Each test registers a fresh random email so no two tests
 * share an account, and sessions are kept in a MemorySessionVault. The offline tests point the
 * variable at an unused port for their duration and then restore the fixture's URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DradaTo.Core;

namespace DradaTo.Core.Tests;

/// <summary>Starts the built stubs/AccountServer on a free 127.0.0.1 port and points DRADATO_ACCOUNT_URL at it.</summary>
public sealed class AccountServerFixture : IDisposable
{
    /// <summary>
    /// The server process; Dispose kills it together with its child processes.
    /// </summary>
    private readonly Process _server;

    public AccountServerFixture()
    {
        // Walks up from the test output folder until a directory holds DradaTo.slnx; root ends as
        // null if none does.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "DradaTo.slnx"))) root = root.Parent;
        var bin = Path.Combine(root?.FullName ?? throw new InvalidOperationException("DradaTo.slnx not found above the test output."), "stubs", "AccountServer", "bin");
        // If several builds exist under bin, the most recently written dll is used.
        var dll = Directory.Exists(bin) ? Directory.GetFiles(bin, "AccountServer.dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() : null;
        if (dll is null) throw new InvalidOperationException("stubs/AccountServer is not built; build DradaTo.slnx first.");

        // FreePort releases its port right away, so the server can bind it on start.
        Url = $"http://127.0.0.1:{FreePort()}/";
        // Output and error are redirected and read asynchronously below, so the pipe buffers don't
        // fill and stall the server.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetDirectoryName(dll)!, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var argument in new[] { dll, "--urls", Url }) start.ArgumentList.Add(argument);
        _server = Process.Start(start)!;
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        // Set before polling so the clients below reach this server.
        Environment.SetEnvironmentVariable("DRADATO_ACCOUNT_URL", Url);

        // Polls every 200 ms for up to 30 s, returning on the first successful status call. The
        // exception is swallowed only while the deadline hasn't passed and the server is still
        // running; otherwise it escapes and the fixture fails.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try { using var client = new WorkspaceClient(new MemorySessionVault()); client.StatusAsync().GetAwaiter().GetResult(); return; }
            catch (WorkspaceClientException) when (DateTime.UtcNow < deadline && !_server.HasExited) { }
        }
    }

    public string Url { get; }

    /// <summary>
    /// Binding port 0 lets the OS pick a port; LocalEndpoint reports which one, and stopping the
    /// listener frees it again.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Waits for the exit before disposing the Process object.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit();
        _server.Dispose();
    }
}

/// <summary>
/// xUnit passes the single fixture instance to this constructor.
/// </summary>
public sealed class WorkspaceClientTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    /// <summary>
    /// The same value serves as the password and its confirmation.
    /// </summary>
    private const string Password = "correct horse";

    private static async Task<string> RegisterAsync(WorkspaceClient client)
    {
        // The "N" GUID format gives a new address on every call.
        var email = $"user{Guid.NewGuid():N}@example.com";
        await client.RegisterAsync(email, Password, Password);
        return email;
    }

    [Fact]
    public async Task RegisterSignsInWithAnEmptyProfileAtRevisionZero()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());
        var email = await RegisterAsync(client);

        var status = await client.StatusAsync();

        Assert.True(status.Authenticated);
        Assert.Equal(email, status.User?.Email);
        // A new account's profile starts at revision 0 with no favorites and no groups.
        Assert.Equal(0, status.Profile?.Revision);
        Assert.Empty(status.Profile!.Data.Favorites);
        Assert.Empty(status.Profile.Data.Groups);
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());
        await RegisterAsync(client);

        await client.SignOutAsync();

        // After sign-out, status reports not authenticated instead of throwing.
        Assert.False((await client.StatusAsync()).Authenticated);
    }

    [Fact]
    public async Task SignInThenSaveAdvancesTheRevisionAndReturnsTheData()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());
        var email = await RegisterAsync(client);
        await client.SignOutAsync();
        var signedIn = await client.SignInAsync(email, Password);
        var profile = signedIn.Profile!.Data;
        profile.Favorites.Add("json");
        profile.CustomLinks.Add(new WorkspaceLink { Title = "Docs", Url = "https://docs.example/" });

        // The save passes the revision that the edit was based on; the server moves from 0 to 1
        // and returns the new revision.
        var saved = await client.SaveProfileAsync(profile, signedIn.Profile.Revision);
        var status = await client.StatusAsync();

        Assert.Equal(1, saved.Profile?.Revision);
        Assert.Equal(1, status.Profile?.Revision);
        Assert.Equal(["json"], status.Profile!.Data.Favorites);
        Assert.Equal("https://docs.example/", status.Profile.Data.CustomLinks.Single().Url);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());
        var email = await RegisterAsync(client);

        var error = await Assert.ThrowsAsync<WorkspaceClientException>(() => client.SignInAsync(email, "wrong password"));

        // Code carries the error code string from the server.
        Assert.Equal("invalid_credentials", error.Code);
    }

    [Fact]
    public async Task MismatchedConfirmationIsRefused()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());

        // The confirmation differs from the password by one character.
        var error = await Assert.ThrowsAsync<WorkspaceClientException>(() => client.RegisterAsync("mismatch@example.com", Password, Password + "!"));

        Assert.Equal("password_mismatch", error.Code);
    }

    [Fact]
    public async Task SaveFromAStaleRevisionIsRefused()
    {
        using var client = new WorkspaceClient(new MemorySessionVault());
        await RegisterAsync(client);
        // The first save from revision 0 moves the server to revision 1, so a second save that
        // still claims 0 is refused.
        await client.SaveProfileAsync(WorkspaceProfileData.Empty(), 0);

        var error = await Assert.ThrowsAsync<WorkspaceClientException>(() => client.SaveProfileAsync(WorkspaceProfileData.Empty(), 0));

        Assert.Equal("stale_revision", error.Code);
    }

    [Fact]
    public Task UnreachableServiceIsAWorkspaceClientException() => WithNoServiceAsync(async () =>
    {
        using var client = new WorkspaceClient(new MemorySessionVault());

        // Nothing listens on the port, so the failure comes back as a WorkspaceClientException
        // with code "unreachable".
        var error = await Assert.ThrowsAsync<WorkspaceClientException>(client.StatusAsync);

        Assert.Equal("unreachable", error.Code);
    });

    [Fact]
    public Task SignOutWithoutTheServiceStillEndsTheLocalSession() => WithNoServiceAsync(async () =>
    {
        var vault = new MemorySessionVault();
        // Stores a session before the client exists, so sign-out has something to clear.
        await vault.SaveAsync("session=kept");
        using var client = new WorkspaceClient(vault);

        await client.SignOutAsync();

        // The vault is emptied even though the server call fails.
        Assert.Equal("", await vault.LoadAsync());
    });

    /// <summary>Runs the test with DRADATO_ACCOUNT_URL on a free port where nothing listens.</summary>
    private async Task WithNoServiceAsync(Func<Task> test)
    {
        // The port was free a moment ago and nothing is started on it. The finally block restores
        // the fixture's URL so later tests in the class reach the server.
        Environment.SetEnvironmentVariable("DRADATO_ACCOUNT_URL", $"http://127.0.0.1:{AccountServerFixture.FreePort()}/");
        try { await test(); }
        finally { Environment.SetEnvironmentVariable("DRADATO_ACCOUNT_URL", server.Url); }
    }
}
