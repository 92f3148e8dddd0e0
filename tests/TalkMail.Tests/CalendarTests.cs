/*
 * Round-trips calendar invitations through written and re-parsed MIME, checks date parsing against
 * a fixed today, and exercises the calendar file's cache and attendee replies. Tests that store
 * data point TALKMAIL_DATA at a new temporary folder. The "data" collection runs them one at a
 * time alongside the other tests that change it.
 */
using System.Text;
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

[Collection("data")]
public class CalendarTests
{
	private static readonly Account Ann = new() { DisplayName = "Ann Organizer", Email = "ann@example.com" };

	// As sent and received: written out and parsed again.
	private static MimeMessage Mail(MimeMessage m) { var s = new MemoryStream(); m.WriteTo(s); s.Position = 0; return MimeMessage.Load(s); }

	[Fact]
	public void InvitationReadsBackAsTheSameAppointment()
	{
		var a = new Appointment
		{
			Title = "Budget review, second quarter, with the finance team and everyone from the regional offices",
			Start = new DateTime(2026, 3, 9, 14, 0, 0), End = new DateTime(2026, 3, 9, 15, 30, 0), ReminderMinutes = 30,
			Repeat = Repeat.Weekly, RepeatUntil = new DateTime(2026, 4, 20), Notes = "Bring numbers; and coffee",
			Attendees = { new Attendee { Name = "Bob, Jr.", Email = "bob@example.com" }, new Attendee { Email = "cy@example.com" } },
		};
		var sent = Calendar.BuildRequest(a, Ann);
		var raw = new MemoryStream();
		// The request must carry exactly one MIME part, the calendar file; Single fails otherwise.
		sent.Attachments.OfType<MimePart>().Single().Content.DecodeTo(raw);
		string ics = Encoding.UTF8.GetString(raw.ToArray());
		// Commas in the title appear escaped as "\," in the calendar text.
		Assert.Contains("SUMMARY:Budget review\\, second", ics);
		// Each CRLF-separated line must be at most 75 bytes in UTF-8, so the long title has to be
		// folded across several lines.
		Assert.All(ics.Split(new[] { "\r\n" }, StringSplitOptions.None), l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75, l));
		var r = Calendar.ReadInvite(Mail(sent))!.Item;
		Assert.Equal((a.Title, a.Notes, a.Start, a.End, false, 30), (r.Title, r.Notes, r.Start, r.End, r.AllDay, r.ReminderMinutes));
		Assert.Equal((Repeat.Weekly, (DateTime?)a.RepeatUntil, "ann@example.com", "Ann Organizer"), (r.Repeat, r.RepeatUntil, r.OrganizerEmail, r.OrganizerName));
		Assert.Equal(new[] { "Bob, Jr. bob@example.com", "cy@example.com cy@example.com" }, r.Attendees.Select(x => x + " " + x.Email));

		var day = new Appointment { Title = "Offsite", Start = new DateTime(2026, 3, 9), End = new DateTime(2026, 3, 11), AllDay = true, Attendees = { new Attendee { Email = "bob@example.com" } } };
		// The third argument sets the method, and an all-day cancellation still reads back with
		// both of its dates.
		var c = Calendar.ReadInvite(Mail(Calendar.BuildRequest(day, Ann, "CANCEL")))!;
		Assert.Equal(("CANCEL", true, day.Start, day.End), (c.Method, c.Item.AllDay, c.Item.Start, c.Item.End));
	}

	[Fact]
	public void TypedDateWithoutAYearThatHasPassedIsNextYears()
	{
		var today = new DateTime(2026, 12, 16);
		// On 16 Dec 2026, "1/15" has already passed this year, so it becomes 15 Jan 2027; a
		// two-digit year such as "26" is kept even though that date is past.
		Assert.Equal(new DateTime(2027, 1, 15), Calendar.ParseDate("1/15", today));
		Assert.Equal(new DateTime(2026, 3, 9), Calendar.ParseDate("3/9/26", today));
	}

	[Fact]
	public void CalendarFileLockedAtFirstReadIsReadAgainBeforeTheNextSave()
	{
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		// Clearing the private static cache _all by reflection makes the next read load the file
		// again.
		var cache = typeof(Calendar).GetField("_all", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
		cache.SetValue(null, null);
		Calendar.Save(new Appointment { Title = "Stored", Start = new DateTime(2026, 3, 9, 9, 0, 0), End = new DateTime(2026, 3, 9, 10, 0, 0) });
		cache.SetValue(null, null);   // as at the next start
		// While the file is held with no sharing, All gives an empty list instead of throwing.
		using (new FileStream(Path.Combine(Settings.Dir, "calendar.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			Assert.Empty(Calendar.All);
		// This save follows the failed read, so it must read the file again; otherwise "Stored"
		// would be lost, and the final check expects both titles in order.
		Calendar.Save(new Appointment { Title = "New", Start = new DateTime(2026, 3, 10, 9, 0, 0), End = new DateTime(2026, 3, 10, 10, 0, 0) });
		cache.SetValue(null, null);
		Assert.Equal(new[] { "Stored", "New" }, Calendar.All.Select(a => a.Title));
	}

	[Fact]
	public void ReplyFromAttendeeChangesTheirStatus()
	{
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		var a = new Appointment { Title = "Review", Start = new DateTime(2026, 3, 9, 9, 0, 0), End = new DateTime(2026, 3, 9, 10, 0, 0), IAmOrganizer = true, Attendees = { new Attendee { Name = "Bob", Email = "bob@example.com" } } };
		Calendar.Save(a);
		var bob = new Account { DisplayName = "Bob", Email = "bob@example.com" };
		// Ann's request is read back as Bob would receive it, and Bob accepts. NoteFor on that
		// reply updates the organizer's saved appointment, which Find then shows.
		var reply = Mail(Calendar.BuildReply(Calendar.ReadInvite(Mail(Calendar.BuildRequest(a, Ann)))!, bob, bob.Email, "ACCEPTED"));
		Assert.Contains("Your calendar is updated", Calendar.NoteFor(reply));
		Assert.Equal("ACCEPTED", Calendar.Find(a.Uid)!.Attendees.Single().Status);
	}
}
