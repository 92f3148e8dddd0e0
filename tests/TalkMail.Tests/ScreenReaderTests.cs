using System.Windows.Forms;
using TalkMail;

namespace TalkMail.Tests;

[Collection("data")]
public class ScreenReaderTests
{
	// Mono's Windows Forms lacks the UIA call: an announcement must not throw at its caller.
	[Fact]
	public void SpeakReturnsWithoutThrowing()
	{
		using var form = new Form();
		form.Show();
		ScreenReader.Speak(form, "Saved.", interrupt: true);
	}
}
