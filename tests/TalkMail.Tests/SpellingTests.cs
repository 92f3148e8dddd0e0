/*
 * Checks Spelling.Misspelt: text after the Original Message divider is skipped, so "Teh" is not
 * reported, and SpellIgnoreUppercase decides whether an all-caps word is checked.
 */
using TalkMail;

namespace TalkMail.Tests;

public class SpellingTests
{
	[Fact]
	public void FindsAMisspeltWordAndSkipsAnUppercaseOneWhenThatOptionIsOn()
	{
		const string text = "Thank you for the mesage about QXZW.\r\n\r\n----- Original Message -----\r\nTeh end";
		Assert.Equal(new[] { "mesage" }, Spelling.Misspelt(text, new Settings { SpellIgnoreUppercase = true }).Select(w => w.Value));
		Assert.Equal(new[] { "mesage", "QXZW" }, Spelling.Misspelt(text, new Settings { SpellIgnoreUppercase = false }).Select(w => w.Value));
	}
}
