namespace DradaTo.Core;

// STUB: signatures only; the issue-5 helper replaces this file.
public sealed class WorkspaceClient(ISessionVault vault) : IDisposable
{
    public Task<WorkspaceResponse> StatusAsync() => throw new NotImplementedException();
    public Task<WorkspaceResponse> RegisterAsync(string email, string password, string passwordConfirmation) => throw new NotImplementedException();
    public Task<WorkspaceResponse> SignInAsync(string email, string password) => throw new NotImplementedException();
    public Task SignOutAsync() => throw new NotImplementedException();
    public Task<WorkspaceResponse> SaveProfileAsync(WorkspaceProfileData profile, int revision) => throw new NotImplementedException();
    public void Dispose() { }
}

public sealed class WorkspaceResponse
{
    public bool? Authenticated { get; set; }
    public WorkspaceUser? User { get; set; }
    public WorkspaceProfile? Profile { get; set; }
}

public sealed class WorkspaceUser
{
    public string Email { get; set; } = "";
}

public sealed class WorkspaceProfile
{
    public WorkspaceProfileData Data { get; set; } = new();
    public int Revision { get; set; }
}

public sealed class WorkspaceClientException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
