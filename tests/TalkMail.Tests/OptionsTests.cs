/*
 * Checks how shortcut keys are written and spoken by name, and that the start-with-Windows option
 * turns on and off. That test puts back the option's earlier state afterwards.
 */
using System.Windows.Forms;
using TalkMail;

namespace TalkMail.Tests;

[Collection("data")]
public class OptionsTests
{
	[Fact]
	public void HideKeyIsShownAndSaidByName()
	{
		var box = new KeyBox { Keys = Keys.Control | Keys.Shift | Keys.T };
		Assert.Equal("Ctrl+Shift+T", box.Text);
		Assert.Equal(("Grave accent", "Alt+5", "None"), (HideKey.Name(Keys.Oem3), HideKey.Name(Keys.Alt | Keys.D5), HideKey.Name(Keys.None)));
	}

	[Fact]
	public void StartWithWindowsTurnsOnAndOff()
	{
		bool was = StartWithWindows.IsOn;
		Assert.True(StartWithWindows.Set(true));
		Assert.True(StartWithWindows.IsOn);
		Assert.True(StartWithWindows.Set(false));
		Assert.False(StartWithWindows.IsOn);
		StartWithWindows.Set(was);
	}
}
