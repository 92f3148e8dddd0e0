/*
 * Checks that Log.Error sends a report only while ErrorReports.Automatic is on, by looking for
 * each exception's unique message among the files in the local reports folder.
 */
using TalkMail;

namespace TalkMail.Tests;

[Collection("data")]
public class ErrorReportTests
{
	// Where the nordatia.net stand-in (stubs/nordatia/setup.sh) keeps each report it receives.
	private const string Reports = "/tmp/nordatia/reports";

	private static bool Arrives(string text)
	{
		// Polls every 200 ms for up to 5 seconds, so a check that expects nothing always waits the
		// full time.
		for (var end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(200))
			if (Directory.GetFiles(Reports).Any(f => File.ReadAllText(f).Contains(text))) return true;
		return false;
	}

	[Fact]
	public void ProgrammingErrorIsReportedOnlyWhenAllowed()
	{
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		// Unique messages keep reports left by earlier runs from matching.
		string off = Guid.NewGuid().ToString("N"), on = Guid.NewGuid().ToString("N");
		ErrorReports.Automatic = false;
		Log.Error(new InvalidOperationException(off));
		ErrorReports.Automatic = true;
		Log.Error(new InvalidOperationException(on));
		ErrorReports.Automatic = false;
		Assert.True(Arrives(on));
		Assert.False(Arrives(off));
	}
}
