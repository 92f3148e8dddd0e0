namespace TalkMail;

/// <summary>
/// Signing in to the server failed in a way that needs the person to sign in again.
/// </summary>
public class SignInNeededException : Exception
{
	/// <summary>
	/// Handled by InboxWatcher like an authentication failure, with the ten-minute wait.
	/// </summary>
	public SignInNeededException(string message) : base(message) { }
}
