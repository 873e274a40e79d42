/*
 * Holds one cookie header in memory, starting empty; saving overwrites it, clearing empties it,
 * and loading returns it.
 */
namespace DradaTo.Core;

public sealed class MemorySessionVault : ISessionVault
{
    private string _value = "";
    public Task<string> LoadAsync() => Task.FromResult(_value);
    public Task SaveAsync(string cookieHeader) { _value = cookieHeader; return Task.CompletedTask; }
    public Task ClearAsync() { _value = ""; return Task.CompletedTask; }
}
