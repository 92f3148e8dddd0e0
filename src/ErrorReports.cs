using System.Net.Http.Json;

namespace TalkMail;

/// <summary>
/// Problem reports and suggestions for nordatia.net, sent the way Updater talks to it: from the Help menu's
/// ReportDialog, and automatically for the programming errors Log reports when Options allows it.
/// </summary>
public static class ErrorReports
{
    public const string ReportUrl = "https://nordatia.net/talkmail/report";

    /// <summary>Options' "send error reports"; set from Settings.SendErrorReports at start and on saving Options.</summary>
    public static bool Automatic { get; set; }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Sends an error the log has just written, in the background, when Automatic is on.</summary>
    public static void Automatically(Exception ex, string where)
    {
        if (!Automatic) return;
        _ = Task.Run(async () =>
        {
            try { await SendAsync("error", $"{where}: {ex}", ""); }
            catch (Exception) { /* it is in the log already, and reporting must never take the app down */ }
        });
    }

    /// <summary>Sends one report: kind is "problem", "suggestion" or "error"; replyTo may be empty.</summary>
    public static async Task SendAsync(string kind, string text, string replyTo)
    {
        using var resp = await Http.PostAsJsonAsync(ReportUrl, new { kind, version = Updater.CurrentDisplay, text, replyTo });
        resp.EnsureSuccessStatusCode();
    }
}
