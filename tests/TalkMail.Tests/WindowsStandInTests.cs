/*
 * Round-trips a password with accented and non-Latin characters through CredentialStore under a
 * unique target. Deleting twice shows that Delete reports whether anything was removed.
 */
namespace TalkMail.Tests;

public class WindowsStandInTests
{
	[Fact]
	public void CredentialStoreSavesReadsAndDeletesAPassword()
	{
		var target = "TalkMail.Tests/" + Guid.NewGuid().ToString("N");
		CredentialStore.Save(target, "sam@mail.example", "sécret; π");
		Assert.Equal("sécret; π", CredentialStore.Read(target));
		Assert.True(CredentialStore.Delete(target));
		Assert.Null(CredentialStore.Read(target));
		Assert.False(CredentialStore.Delete(target));
	}
}
