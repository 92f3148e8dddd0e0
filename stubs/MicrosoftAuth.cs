// Stand-in for Microsoft's sign-in service (TalkMail's MicrosoftAuth on Windows), which can't be had here.
// It signs in at once: each address gets a token of its own until it signs out, so the OAuth2 path runs.
namespace TalkMail;

public static class MicrosoftAuth
{
    static readonly Dictionary<string, string> Tokens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether Microsoft sign-in can be offered.</summary>
    public static bool Ready => true;

    public static Task<string> GetMailTokenAsync(string email, CancellationToken cancel)
    {
        lock (Tokens)
        {
            if (!Tokens.TryGetValue(email, out var token)) Tokens[email] = token = Guid.NewGuid().ToString("N");
            return Task.FromResult(token);
        }
    }

    public static Task SignOutAsync(string email)
    {
        lock (Tokens) Tokens.Remove(email);
        return Task.CompletedTask;
    }
}
