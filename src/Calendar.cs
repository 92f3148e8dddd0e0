/*
 * Keeps the user's appointments as a JSON list in the settings folder. The list is cached in
 * memory behind one lock, and Changed is raised after saves and removals. Recurring appointments
 * are expanded into concrete occurrences on demand for range queries, conflict checks and
 * reminders. Dismissals and snoozes are stored on the appointment itself. The same data is turned
 * into readable text, and loosely typed dates and times are parsed for entry. For meetings it
 * builds iCalendar REQUEST, CANCEL and REPLY messages wrapped in MIME, and reads invitations back
 * out of incoming messages, where NoteFor records attendee answers from replies.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;
namespace TalkMail;

/// <summary>The calendar. Appointments live in calendar.json.</summary>
public static class Calendar
{
	/// <summary>
	/// Guards _all and every file write. The public members take it before touching Items or
	/// calling Write, which both expect it to be held.
	/// </summary>
	private static readonly object Lock = new();
	/// <summary>
	/// The string enum converter stores enum values such as Repeat by name rather than by number.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
	/// <summary>
	/// Stays null until first read, then is shared. All hands out a copy of the list, but the
	/// Appointment objects inside it are the cached ones.
	/// </summary>
	private static List<Appointment>? _all;
	/// <summary>
	/// Raised by Save and Remove after the lock is released. SaveQuietly, Dismiss and Snooze do not
	/// raise it.
	/// </summary>
	public static event Action? Changed;

	private static string FilePath => Path.Combine(Settings.Dir, "calendar.json");

	/// <summary>
	/// Call only while holding Lock. A file that can't be parsed loads as an empty list, and the
	/// next Write replaces it with that list. One that can't be read (locked, say) gives an empty
	/// list that isn't kept, so the next use reads the file again.
	/// </summary>
	private static List<Appointment> Items
	{
		get
		{
			// After one successful load the file is not read again; later changes go through the
			// cache and Write.
			if (_all is not null) return _all;
			try
			{
				// A missing file, or a file holding a JSON null, gives an empty list that is
				// cached.
				_all = File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Appointment>>(File.ReadAllText(FilePath), Json) ?? new() : new();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error(ex, "Items"); return new(); }
			catch (Exception ex) { Log.Error(ex, "Items"); _all = new(); }
			return _all;
		}
	}

	/// <summary>
	/// A snapshot taken under the lock, so callers can enumerate it while other threads save.
	/// </summary>
	public static List<Appointment> All { get { lock (Lock) return Items.ToList(); } }
	/// <summary>
	/// UIDs compare case-insensitively, and the first match wins.
	/// </summary>
	public static Appointment? Find(string uid) { lock (Lock) return Items.FirstOrDefault(a => a.Uid.Equals(uid, StringComparison.OrdinalIgnoreCase)); }

	public static void Save(Appointment a)
	{
		lock (Lock)
		{
			// Upsert by UID. A match is replaced in place, so its position is kept; otherwise the
			// appointment is appended. With duplicate UIDs, only the first one is replaced.
			int i = Items.FindIndex(x => x.Uid.Equals(a.Uid, StringComparison.OrdinalIgnoreCase));
			if (i >= 0) Items[i] = a; else Items.Add(a);
			// Written while still holding the lock, so file and cache change together. Changed
			// then runs with the lock released.
			Write();
		}
		Changed?.Invoke();
	}

	public static void Remove(string uid)
	{
		// Removes every entry with that UID, and writes even when nothing matched.
		lock (Lock) { Items.RemoveAll(x => x.Uid.Equals(uid, StringComparison.OrdinalIgnoreCase)); Write(); }
		Changed?.Invoke();
	}

	/// <summary>Save without firing Changed.</summary>
	public static void SaveQuietly() { lock (Lock) Write(); }

	/// <summary>
	/// Caller must hold Lock. The JSON goes to a .tmp sibling that is then moved over the real
	/// file, so an interrupted write leaves the old file whole. Errors are only logged, so after a
	/// failure the cache can differ from disk.
	/// </summary>
	private static void Write()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
			string tmp = FilePath + ".tmp";
			File.WriteAllText(tmp, JsonSerializer.Serialize(Items, Json));
			File.Move(tmp, FilePath, true);
		}
		catch (Exception ex) { Log.Error(ex, "Write"); }
	}

	/// <summary>Everything happening in the range, recurrences expanded. Sorted by start.</summary>
	public static IEnumerable<Occurrence> Occurrences(Appointment a, DateTime from, DateTime to)
	{
		// All-day length is whole days between the dates, at least one. Start March 9 with End
		// March 11 gives 2 days; an End on the same date gives 1. Timed appointments use Length.
		var length = a.AllDay ? TimeSpan.FromDays(Math.Max(1, Math.Round((a.End.Date - a.Start.Date).TotalDays))) : a.Length;
		if (a.Repeat == Repeat.None)
		{
			var e = a.Start + length;
			// Overlap test: it must start before `to`, and either end after `from` or start at or
			// after it. The second part keeps a zero-length appointment sitting exactly at `from`.
			if (a.Start < to && (e > from || a.Start >= from)) yield return new Occurrence(a, a.Start, e);
			yield break;
		}
		// An interval below 1 is treated as 1.
		int interval = Math.Max(1, a.Interval);
		// RepeatUntil includes its whole day: until March 20 means starts before March 21 00:00.
		var until = a.RepeatUntil is { } u ? u.Date.AddDays(1) : DateTime.MaxValue;
		int count = 0;
		// The 20000-step cap bounds the loop for series with no end.
		for (int n = 0; n < 20000; n++)
		{
			// Each start is computed from the first start rather than from the previous one, so
			// monthly from January 31 gives February 28 (or 29) and then March 31 without
			// drifting. Weekdays ignores the interval and steps one day.
			DateTime s = a.Repeat switch
			{
				Repeat.Daily => a.Start.AddDays(n * (double)interval),
				Repeat.Weekdays => a.Start.AddDays(n),
				Repeat.Weekly => a.Start.AddDays(7d * n * interval),
				Repeat.Monthly => a.Start.AddMonths(n * interval),
				_ => a.Start.AddYears(n * interval),
			};
			// Skipped weekend days do not count toward RepeatCount.
			if (a.Repeat == Repeat.Weekdays && s.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) continue;
			if (s >= until || s >= to) yield break;
			// The count includes occurrences before `from`. With RepeatCount 3 the series stops
			// after its third occurrence, even if earlier ones fell outside the range.
			if (a.RepeatCount > 0 && ++count > a.RepeatCount) yield break;
			var e = s + length;
			// Same overlap test as the single-occurrence case.
			if (e > from || s >= from) yield return new Occurrence(a, s, e);
		}
	}

	/// <summary>All occurrences in a range, across all appointments and meetings, sorted by start.</summary>
	public static List<Occurrence> Between(DateTime from, DateTime to)
		=> All.SelectMany(a => Occurrences(a, from, to)).OrderBy(o => o.Start).ThenBy(o => o.Item.Title).ToList();

	/// <summary>Appointments whose reminder is due now, not dismissed, not snoozed.</summary>
	public static List<Occurrence> DueReminders(DateTime now)
	{
		var list = new List<Occurrence>();
		// ReminderMinutes of -1 is the "None" choice, so those appointments are skipped.
		foreach (var a in All.Where(a => a.ReminderMinutes >= 0))
		{
			// A snooze still in the future silences every occurrence of the appointment.
			if (a.SnoozeUntil is { } s && s > now) continue;
			// The window runs from an hour ago to just past the reminder lead, plus a day for
			// all-day items. Example: reminder 15 at 9:00 gives 8:00 to 9:16. An occurrence at
			// 9:10 is due because 9:10 minus 15 is 8:55, which is at or before now.
			foreach (var o in Occurrences(a, now.AddHours(-1), now.AddMinutes(a.ReminderMinutes + 1).AddDays(a.AllDay ? 1 : 0)))
				if (o.Start >= now.AddHours(-1) && o.Start.AddMinutes(-a.ReminderMinutes) <= now && !a.Dismissed.Contains(o.Start)) list.Add(o);
		}
		return list;
	}

	public static void Dismiss(Occurrence o)
	{
		lock (Lock)
		{
			// Edits the cached appointment object directly, then persists it with Write.
			var a = Items.FirstOrDefault(x => x.Uid == o.Item.Uid);
			if (a is null) return;
			a.Dismissed.Add(o.Start);
			// Drops dismissal entries older than two days so the list stays short. DueReminders
			// only looks back one hour, so those entries no longer matter.
			a.Dismissed.RemoveAll(d => d < DateTime.Now.AddDays(-2));
			// Dismissing also ends any snooze.
			a.SnoozeUntil = null;
			Write();
		}
	}

	public static void Snooze(Occurrence o, TimeSpan time)
	{
		lock (Lock)
		{
			var a = Items.FirstOrDefault(x => x.Uid == o.Item.Uid);
			if (a is null) return;
			// The snooze applies to the whole appointment, not only this occurrence.
			a.SnoozeUntil = DateTime.Now + time;
			Write();
		}
	}

	// --- Words and times ---------------------------------------------------

	/// <summary>"Monday, March 9, 2026, 2:00 PM to 3:00 PM" or "all day, Monday"</summary>
	public static string When(Appointment a, DateTime start, DateTime end, bool withDate = true)
	{
		// Day and month names come from the current culture.
		string d = withDate ? start.ToString("dddd, MMMM d, yyyy") : "";
		if (a.AllDay)
		{
			// The all-day end is exclusive. Start March 9 with End March 11 gives days = 2, and
			// "to" shows the day before End, March 10.
			int days = (int)Math.Round((end.Date - start.Date).TotalDays);
			string extra = days > 1 ? $"all day, {days} days, to {end.AddDays(-1):dddd, MMMM d}" : "all day";
			return withDate ? d + ", " + extra : extra;
		}
		// On the same date, or when end is not after start, only times are shown. Crossing
		// midnight adds the end's date.
		string times = end.Date == start.Date || end <= start ? $"{start:h:mm tt} to {end:h:mm tt}" : $"{start:h:mm tt} to {end:dddd, MMMM d, h:mm tt}";
		return withDate ? d + ", " + times : times;
	}

	public static string RepeatText(Appointment a)
	{
		string t = a.Repeat switch
		{
			Repeat.Daily => a.Interval > 1 ? $"every {a.Interval} days" : "every day",
			Repeat.Weekdays => "every weekday",
			Repeat.Weekly => a.Interval > 1 ? $"every {a.Interval} weeks on {a.Start:dddd}" : $"every {a.Start:dddd}",
			Repeat.Monthly => a.Interval > 1 ? $"every {a.Interval} months on day {a.Start.Day}" : $"every month on day {a.Start.Day}",
			Repeat.Yearly => $"every year on {a.Start:MMMM d}",
			_ => "",
		};
		// None, or any unlisted value, gives no repeat text.
		if (t.Length == 0) return "";
		// When both are set, the until date is shown instead of the count.
		if (a.RepeatUntil is { } until) t += $", until {until:MMMM d, yyyy}";
		else if (a.RepeatCount > 0) t += $", {a.RepeatCount} times";
		return t;
	}

	/// <summary>
	/// Case-insensitive. NEEDS-ACTION and anything unknown read as "no answer yet".
	/// </summary>
	public static string StatusWord(string status) => status.ToUpperInvariant() switch
	{
		"ACCEPTED" => "accepted",
		"TENTATIVE" => "tentative",
		"DECLINED" => "declined",
		"DELEGATED" => "delegated",
		_ => "no answer yet",
	};

	/// <summary>The whole appointment as readable lines.</summary>
	public static string Details(Appointment a, DateTime? occurrence = null)
	{
		// When an occurrence start is given, the end is derived from the appointment's length so
		// it moves with that occurrence.
		var start = occurrence ?? a.Start;
		var end = start + (a.AllDay ? TimeSpan.FromDays(Math.Max(1, (a.End.Date - a.Start.Date).TotalDays)) : a.Length);
		var b = new StringBuilder();
		b.AppendLine(a.Title.Length > 0 ? a.Title : "(no subject)");
		b.AppendLine("When: " + When(a, start, end));
		if (a.Location.Length > 0) b.AppendLine("Where: " + a.Location);
		if (a.Repeat != Repeat.None) b.AppendLine("Repeats: " + RepeatText(a));
		b.AppendLine("Reminder: " + ReminderText(a.ReminderMinutes));
		if (a.IsMeeting)
		{
			// Organizer and your own answer are shown only when someone else organized the
			// meeting.
			if (!a.IAmOrganizer) b.AppendLine($"Organizer: {(a.OrganizerName.Length > 0 ? a.OrganizerName + " <" + a.OrganizerEmail + ">" : a.OrganizerEmail)}");
			if (!a.IAmOrganizer) b.AppendLine("Your answer: " + (a.MyResponse.Length > 0 ? StatusWord(a.MyResponse) : "none yet"));
			if (a.Attendees.Count > 0)
			{
				b.AppendLine(a.IAmOrganizer ? "People invited:" : "Also invited:");
				foreach (var x in a.Attendees) b.AppendLine($"  {x}, {StatusWord(x.Status)}");
			}
		}
		if (a.Notes.Length > 0) { b.AppendLine(); b.AppendLine(a.Notes); }
		// TrimEnd drops the final newline left by AppendLine.
		return b.ToString().TrimEnd();
	}

	/// <summary>
	/// -1 is "None", the value DueReminders and BuildRequest treat as no reminder.
	/// </summary>
	public static readonly (int Minutes, string Text)[] ReminderChoices =
	{
		(-1, "None"), (0, "At the start time"), (5, "5 minutes before"), (10, "10 minutes before"), (15, "15 minutes before"),
		(30, "30 minutes before"), (60, "1 hour before"), (120, "2 hours before"), (1440, "1 day before"), (2880, "2 days before"), (10080, "1 week before"),
	};

	/// <summary>
	/// For an unlisted value, FirstOrDefault returns a default tuple whose Text is null, so 45
	/// falls back to "45 minutes before".
	/// </summary>
	public static string ReminderText(int minutes) => ReminderChoices.FirstOrDefault(c => c.Minutes == minutes).Text ?? $"{minutes} minutes before";

	/// <summary>Flexible date entry for the dialog. "friday", "next friday", "in 3 days", "March 9, 2026", "3/9/26", "today", "tomorrow".</summary>
	public static DateTime? ParseDate(string text, DateTime? today = null)
	{
		// Input is lowercased and a trailing period dropped before any matching.
		string t = text.Trim().ToLowerInvariant().TrimEnd('.');
		// Passing today lets results be worked out against a fixed day.
		var now = (today ?? DateTime.Today).Date;
		if (t.Length == 0) return null;
		if (t is "today" or "now") return now;
		if (t == "tomorrow") return now.AddDays(1);
		if (t == "yesterday") return now.AddDays(-1);
		bool next = t.StartsWith("next ");
		string name = next ? t[5..] : t;
		foreach (var dow in Enum.GetValues<DayOfWeek>())
		{
			string full = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(dow).ToLowerInvariant();
			// Matches the full day name, or a prefix of three letters or more, in the current
			// culture ("fri", "frid"). On a Wednesday, "friday" gives diff (5 - 3 + 7) % 7 = 2.
			// "wednesday" gives today, and "next wednesday" gives 7 days. "next" changes only the
			// same-day case.
			if (name == full || (name.Length >= 3 && full.StartsWith(name)))
			{
				int diff = ((int)dow - (int)now.DayOfWeek + 7) % 7;
				if (next && diff == 0) diff = 7;
				return now.AddDays(diff);
			}
		}
		// "in 3 days" adds 3. A negative number such as "in -2 days" goes back.
		if (t.StartsWith("in ") && t.EndsWith(" days") && int.TryParse(t[3..^5], out int d)) return now.AddDays(d);
		// Strips ordinal suffixes, so "march 9th" becomes "march 9".
		string s = Regex.Replace(t, @"(\d)(st|nd|rd|th)\b", "$1");
		// Removes a leading weekday name and optional comma, so "monday, march 9, 2026" parses as
		// "march 9, 2026".
		s = Regex.Replace(s, @"^(sun|mon|tues?|wed(nes)?|thu(rs)?|fri|sat(ur)?)[a-z]*,?\s+", "");
		// NoCurrentDateDefault gives time-only input the year 1, which the Year > 1 check rejects.
		if (DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var dt) && dt.Year > 1)
		{
			// If no year was typed (no four digits and no two-digit year after a second slash), a
			// date more than 30 days in the past is moved to next year. On June 15, "March 9" and
			// "3/19" become next year's, while "3/9/26" is left alone.
			if (!Regex.IsMatch(s, @"\d{4}|/\d+/\d{2}$|/\d+/\d{2}\s") && dt.Date < now.AddDays(-30)) dt = dt.AddYears(1);
			// Any time part that was typed is dropped.
			return dt.Date;
		}
		return null;
	}

	/// <summary>"9", "9:30", "9 30", "9:30 AM", "930 pm", "noon", "1430". Null if it isn't a time.</summary>
	public static TimeSpan? ParseTime(string text)
	{
		// Dots and spaces are removed first, so "9 30" becomes "930" and "2 p.m." becomes "2pm".
		string t = text.Trim().ToLowerInvariant().Replace(".", "").Replace(" ", "");
		if (t.Length == 0) return null;
		if (t == "noon") return TimeSpan.FromHours(12);
		if (t == "midnight") return TimeSpan.Zero;
		bool? pm = null;
		// Accepts a trailing a, am, p or pm. TrimEnd removes the suffix before the number is read.
		if (t.EndsWith("am") || t.EndsWith("a")) { pm = false; t = t.TrimEnd('m').TrimEnd('a'); }
		else if (t.EndsWith("pm") || t.EndsWith("p")) { pm = true; t = t.TrimEnd('m').TrimEnd('p'); }
		int h, m = 0;
		// In colon form the first two parts are hours and minutes, and further parts are ignored.
		if (t.Contains(':'))
		{
			var parts = t.Split(':');
			if (!int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return null;
		}
		else if (int.TryParse(t, out int n))
		{
			// One or two digits are an hour alone. Three or four digits split into hour and
			// minute: "930" gives 9:30, "1430" gives 14:30.
			if (t.Length <= 2) { h = n; } else { h = n / 100; m = n % 100; }
		}
		else return null;
		if (h > 23 || m > 59 || h < 0 || m < 0) return null;
		if (pm == true && h < 12) h += 12;
		else if (pm == false && h == 12) h = 0;
		else if (pm is null && h >= 1 && h <= 7) h += 12;
		return new TimeSpan(h, m, 0);
	}

	// --- iCalendar ---------------------------------------------------------

	/// <summary>The invitation message. Method REQUEST for a new or changed meeting, CANCEL when deleting.</summary>
	public static MimeMessage BuildRequest(Appointment a, Account from, string method = "REQUEST", IEnumerable<Attendee>? to = null)
	{
		var w = new ICal.Writer();
		w.Line("BEGIN:VCALENDAR").Line("PRODID:-//Example Maker//TalkMail//EN").Line("VERSION:2.0").Line("METHOD:" + method);
		// Timed events give their times with the local TZID, so the matching VTIMEZONE is written
		// first. All-day events use plain dates.
		if (!a.AllDay) WriteTimeZone(w);
		w.Line("BEGIN:VEVENT");
		// A cancellation marks the event STATUS:CANCELLED.
		WriteEvent(w, a, method == "CANCEL" ? "CANCELLED" : "CONFIRMED");
		w.Line("ORGANIZER;CN=" + ICal.Quote(from.DisplayName.Length > 0 ? from.DisplayName : from.Email) + ":mailto:" + from.Email);
		foreach (var x in a.Attendees)
			w.Line($"ATTENDEE;CN={ICal.Quote(x.ToString())};ROLE=REQ-PARTICIPANT;PARTSTAT={(method == "CANCEL" ? x.Status : "NEEDS-ACTION")};RSVP=TRUE:mailto:{x.Email}");
		// An alarm goes only into requests that have a reminder. 15 minutes gives TRIGGER:-PT15M.
		if (a.ReminderMinutes >= 0 && method == "REQUEST")
			w.Line("BEGIN:VALARM").Line("ACTION:DISPLAY").Text("DESCRIPTION", "Reminder").Line($"TRIGGER:-PT{a.ReminderMinutes}M").Line("END:VALARM");
		w.Line("END:VEVENT").Line("END:VCALENDAR");

		var m = new MimeMessage();
		m.From.Add(new MailboxAddress(from.DisplayName, from.Email));
		// When `to` is given, the mail goes only to those people, while the calendar data still
		// lists every attendee.
		foreach (var x in to ?? a.Attendees) m.To.Add(new MailboxAddress(x.Name, x.Email));
		string subject = a.Title.Length > 0 ? a.Title : "(no subject)";
		// A Sequence above zero marks the subject as an updated invitation.
		m.Subject = method == "CANCEL" ? "Canceled: " + subject : (a.Sequence > 0 ? "Updated invitation: " : "Invitation: ") + subject;
		var text = new StringBuilder();
		text.AppendLine(method == "CANCEL" ? (from.DisplayName.Length > 0 ? from.DisplayName : from.Email) + " canceled this meeting." : (from.DisplayName.Length > 0 ? from.DisplayName : from.Email) + " invited you to a meeting.");
		text.AppendLine();
		// The body reuses Details without its Reminder line.
		text.AppendLine(Details(a).Replace("Reminder: " + ReminderText(a.ReminderMinutes) + Environment.NewLine, ""));
		if (method != "CANCEL") text.AppendLine().AppendLine("To answer, open this invitation in your email or calendar program and choose Accept, Tentative or Decline.");
		return Wrap(m, text.ToString(), w.ToString(), method);
	}

	/// <summary>The answer back to the organizer. PARTSTAT is ACCEPTED, TENTATIVE or DECLINED.</summary>
	public static MimeMessage BuildReply(Invite invite, Account me, string myEmail, string partstat, string comment = "")
	{
		var a = invite.Item;
		var ev = invite.Event;
		var w = new ICal.Writer();
		w.Line("BEGIN:VCALENDAR").Line("PRODID:-//Example Maker//TalkMail//EN").Line("VERSION:2.0").Line("METHOD:REPLY").Line("BEGIN:VEVENT");
		// Keeps the invite's UID and SEQUENCE so the organizer can match the reply to the meeting.
		w.Line("UID:" + a.Uid).Line("SEQUENCE:" + a.Sequence).Line("DTSTAMP:" + ICal.Utc(DateTime.Now));
		// Timing and recurrence lines are copied as received, rebuilt by Raw, rather than
		// regenerated.
		foreach (var p in new[] { "DTSTART", "DTEND", "DURATION", "RECURRENCE-ID", "RRULE" }) if (ev.Prop(p) is { } pr) w.Line(Raw(pr));
		w.Text("SUMMARY", a.Title);
		if (ev.Prop("ORGANIZER") is { } org) w.Line(Raw(org));
		// Only the replying person's own attendee line is sent, carrying the chosen PARTSTAT.
		w.Line($"ATTENDEE;CN={ICal.Quote(me.DisplayName.Length > 0 ? me.DisplayName : myEmail)};PARTSTAT={partstat}:mailto:{myEmail}");
		if (comment.Length > 0) w.Text("COMMENT", comment);
		w.Line("END:VEVENT").Line("END:VCALENDAR");

		var m = new MimeMessage();
		m.From.Add(new MailboxAddress(me.DisplayName, myEmail));
		m.To.Add(new MailboxAddress(a.OrganizerName, a.OrganizerEmail));
		// Any value other than ACCEPTED or TENTATIVE is worded as declined.
		string verb = partstat == "ACCEPTED" ? "Accepted" : partstat == "TENTATIVE" ? "Tentative" : "Declined";
		m.Subject = verb + ": " + a.Title;
		string who = me.DisplayName.Length > 0 ? me.DisplayName : myEmail;
		string text = (partstat == "ACCEPTED" ? who + " has accepted." : partstat == "TENTATIVE" ? who + " has tentatively accepted." : who + " has declined.") + (comment.Length > 0 ? "\r\n\r\n" + comment : "");
		text += "\r\n\r\n" + a.Title + "\r\n" + When(a, a.Start, a.End);
		return Wrap(m, text, w.ToString(), "REPLY");
	}

	/// <summary>Make an invite from an appointment.</summary>
	public static Invite InviteFor(Appointment a)
	{
		// Builds the same event shape a received invite would carry, so a stored appointment can
		// go through the reply path. Timed values are written with ICal.Utc, all-day values as
		// dates, and the end is at least a day after the start.
		var ev = new ICalComponent { Name = "VEVENT" };
		if (a.AllDay)
		{
			ev.Props.Add(new ICalProp { Name = "DTSTART", Value = ICal.DateOnly(a.Start), Params = { ["VALUE"] = "DATE" } });
			ev.Props.Add(new ICalProp { Name = "DTEND", Value = ICal.DateOnly(a.End.Date > a.Start.Date ? a.End : a.Start.AddDays(1)), Params = { ["VALUE"] = "DATE" } });
		}
		else { ev.Props.Add(new ICalProp { Name = "DTSTART", Value = ICal.Utc(a.Start) }); ev.Props.Add(new ICalProp { Name = "DTEND", Value = ICal.Utc(a.End) }); }
		if (RRule(a) is { } rule) ev.Props.Add(new ICalProp { Name = "RRULE", Value = rule });
		var org = new ICalProp { Name = "ORGANIZER", Value = "mailto:" + a.OrganizerEmail };
		if (a.OrganizerName.Length > 0) org.Params["CN"] = ICal.Quote(a.OrganizerName);
		ev.Props.Add(org);
		return new Invite("REQUEST", a, ev);
	}

	/// <summary>
	/// Rebuilds a property line from its parts. A parameter value containing ':', ';' or ',' is
	/// quoted unless it already starts with a quote.
	/// </summary>
	private static string Raw(ICalProp p) => p.Name + string.Concat(p.Params.Select(kv => ";" + kv.Key + "=" + (kv.Value.IndexOfAny(new[] { ':', ';', ',' }) >= 0 && !kv.Value.StartsWith('"') ? ICal.Quote(kv.Value) : kv.Value))) + ":" + p.Value;

	private static void WriteEvent(ICal.Writer w, Appointment a, string status)
	{
		w.Line("UID:" + a.Uid).Line("SEQUENCE:" + a.Sequence).Line("DTSTAMP:" + ICal.Utc(DateTime.Now));
		if (a.AllDay)
		{
			w.Line("DTSTART;VALUE=DATE:" + ICal.DateOnly(a.Start));
			// DTEND is exclusive and at least one day after DTSTART.
			w.Line("DTEND;VALUE=DATE:" + ICal.DateOnly(a.End.Date > a.Start.Date ? a.End.Date : a.Start.Date.AddDays(1)));
		}
		else
		{
			string tzid = TimeZoneInfo.Local.Id;
			// Local wall-clock times tagged with the same TZID as the VTIMEZONE block.
			w.Line($"DTSTART;TZID={tzid}:{a.Start:yyyyMMdd'T'HHmmss}").Line($"DTEND;TZID={tzid}:{a.End:yyyyMMdd'T'HHmmss}");
		}
		if (RRule(a) is { } rule) w.Line("RRULE:" + rule);
		w.Text("SUMMARY", a.Title);
		if (a.Location.Length > 0) w.Text("LOCATION", a.Location);
		if (a.Notes.Length > 0) w.Text("DESCRIPTION", a.Notes);
		// TRANSP:OPAQUE shows the time as busy.
		w.Line("STATUS:" + status).Line("TRANSP:OPAQUE");
	}

	/// <summary>VTIMEZONE from the local rules, so both ends agree what the time means.</summary>
	private static void WriteTimeZone(ICal.Writer w)
	{
		// Formats an offset as a sign plus hhmm: minus five hours gives "-0500".
		static string Offset(TimeSpan t) => (t < TimeSpan.Zero ? "-" : "+") + t.Duration().ToString(@"hhmm");
		static string Rule(TimeZoneInfo.TransitionTime t)
		{
			// .NET week 5 means the last such day in the month, which becomes -1. A transition on
			// week 5, Sunday, month 10 gives BYDAY=-1SU;BYMONTH=10.
			string week = t.Week == 5 ? "-1" : t.Week.ToString();
			// The two-letter day code is the start of the enum name: Sunday gives SU.
			string day = t.DayOfWeek.ToString().Substring(0, 2).ToUpperInvariant();
			return $"FREQ=YEARLY;BYDAY={week}{day};BYMONTH={t.Month}";
		}
		var tz = TimeZoneInfo.Local;
		w.Line("BEGIN:VTIMEZONE").Line("TZID:" + tz.Id);
		// Uses the adjustment rule in force today.
		var rule = tz.GetAdjustmentRules().LastOrDefault(r => r.DateStart <= DateTime.Today && r.DateEnd >= DateTime.Today);
		var std = tz.BaseUtcOffset;
		// No daylight time, no current rule, or a fixed-date rule: a single STANDARD block with
		// the base offset on both sides.
		if (rule is null || !tz.SupportsDaylightSavingTime || rule.DaylightTransitionStart.IsFixedDateRule)
		{
			w.Line("BEGIN:STANDARD").Line("DTSTART:16010101T000000").Line("TZOFFSETFROM:" + Offset(std)).Line("TZOFFSETTO:" + Offset(std)).Line("END:STANDARD");
		}
		else
		{
			var dst = std + rule.DaylightDelta;
			// Standard time begins at the daylight-end transition, going from the daylight offset
			// back to the base offset. Daylight begins at the start transition.
			w.Line("BEGIN:STANDARD").Line("DTSTART:16010101T" + rule.DaylightTransitionEnd.TimeOfDay.ToString("HHmmss")).Line("TZOFFSETFROM:" + Offset(dst)).Line("TZOFFSETTO:" + Offset(std)).Line("RRULE:" + Rule(rule.DaylightTransitionEnd)).Line("END:STANDARD");
			w.Line("BEGIN:DAYLIGHT").Line("DTSTART:16010101T" + rule.DaylightTransitionStart.TimeOfDay.ToString("HHmmss")).Line("TZOFFSETFROM:" + Offset(std)).Line("TZOFFSETTO:" + Offset(dst)).Line("RRULE:" + Rule(rule.DaylightTransitionStart)).Line("END:DAYLIGHT");
		}
		w.Line("END:VTIMEZONE");
	}

	private static string? RRule(Appointment a)
	{
		string? freq = a.Repeat switch
		{
			Repeat.Daily => "FREQ=DAILY",
			Repeat.Weekdays => "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR",
			Repeat.Weekly => "FREQ=WEEKLY",
			Repeat.Monthly => "FREQ=MONTHLY",
			Repeat.Yearly => "FREQ=YEARLY",
			_ => null,
		};
		if (freq is null) return null;
		// Weekdays never carries an interval, matching how Occurrences ignores it.
		if (a.Interval > 1 && a.Repeat != Repeat.Weekdays) freq += ";INTERVAL=" + a.Interval;
		// UNTIL is 23:59:59 on the until day, so that day stays included.
		if (a.RepeatUntil is { } u) freq += ";UNTIL=" + ICal.Utc(u.Date.AddDays(1).AddSeconds(-1));
		else if (a.RepeatCount > 0) freq += ";COUNT=" + a.RepeatCount;
		return freq;
	}

	// --- Reading -----------------------------------------------------------

	private static MimeMessage Wrap(MimeMessage m, string text, string ics, string method)
	{
		// The plain text and the text/calendar part sit together as alternatives. The calendar
		// part carries the method parameter, and the same data is also attached as an .ics file in
		// multipart/mixed.
		var alt = new MultipartAlternative { new TextPart("plain") { Text = text } };
		var part = new TextPart("calendar") { Text = ics };
		part.ContentType.Parameters.Add("method", method);
		part.ContentType.Charset = "utf-8";
		part.ContentTransferEncoding = ContentEncoding.Base64;
		alt.Add(part);
		var attach = new MimePart("application", "ics") { Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(ics)), ContentEncoding.Default), ContentDisposition = new ContentDisposition(ContentDisposition.Attachment), ContentTransferEncoding = ContentEncoding.Base64, FileName = method == "REPLY" ? "reply.ics" : "invite.ics" };
		m.Body = new Multipart("mixed") { alt, attach };
		m.Date = DateTimeOffset.Now;
		return m;
	}

	/// <summary>Find an invite in a message. The text/calendar part, or the attached .ics if that is all there is.</summary>
	public static Invite? ReadInvite(MimeMessage m)
	{
		try
		{
			// A text/calendar text part is preferred. Failing that, any part typed application/ics
			// or text/calendar, or named *.ics, is used.
			var part = m.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.ContentType.MimeType.Equals("text/calendar", StringComparison.OrdinalIgnoreCase))
				?? m.BodyParts.OfType<MimePart>().FirstOrDefault(p => p.ContentType.MimeType is "application/ics" or "text/calendar" || (p.FileName ?? "").EndsWith(".ics", StringComparison.OrdinalIgnoreCase));
			if (part is null) return null;
			string text;
			if (part is TextPart tp) text = tp.Text;
			else { using var ms = new MemoryStream(); part.Content.DecodeTo(ms); text = Encoding.UTF8.GetString(ms.ToArray()); }
			var cal = ICal.Parse(text); if (cal is null) return null;
			// METHOD inside the calendar wins, then the Content-Type method parameter, then
			// PUBLISH. The result is uppercased for the switch in NoteFor.
			string method = (cal.Get("METHOD") ?? part.ContentType.Parameters["method"] ?? "PUBLISH").Trim().ToUpperInvariant();
			// Ordering on "has RECURRENCE-ID" puts false first, so the main event is chosen over
			// single-occurrence exceptions.
			var ev = cal.Children.Where(c => c.Name == "VEVENT").OrderBy(c => c.Prop("RECURRENCE-ID") is not null).FirstOrDefault();
			if (ev is null) return null;
			return new Invite(method, ToAppointment(ev), ev);
		}
		catch (Exception ex) { Log.Error(ex, "ReadInvite"); return null; }
	}

	private static Appointment ToAppointment(ICalComponent ev)
	{
		// An event without a UID gets a fresh random one.
		var a = new Appointment
		{
			Uid = ev.Get("UID") ?? Guid.NewGuid().ToString("N"),
			Title = ev.Get("SUMMARY") ?? "",
			Location = ev.Get("LOCATION") ?? "",
			Notes = (ev.Get("DESCRIPTION") ?? "").Trim(),
			Sequence = int.TryParse(ev.Get("SEQUENCE"), out int q) ? q : 0,
		};
		// A missing DTSTART falls back to today. Whether the event is all day comes from how
		// DTSTART was written.
		a.Start = ICal.ReadDate(ev.Prop("DTSTART"), out bool allDay) ?? DateTime.Today;
		a.AllDay = allDay;
		var end = ICal.ReadDate(ev.Prop("DTEND"), out _);
		// With no DTEND, a DURATION such as PT1H30M sets the end.
		if (end is null && ev.Get("DURATION") is { } dur) end = a.Start + ParseDuration(dur);
		// With neither, an all-day event lasts one day and a timed one lasts one hour.
		a.End = end ?? (allDay ? a.Start.AddDays(1) : a.Start.AddHours(1));
		// The mailto: prefix is stripped and quotes are trimmed from CN.
		if (ev.Prop("ORGANIZER") is { } org) { a.OrganizerEmail = Mailto(org.Value); a.OrganizerName = org.Param("CN")?.Trim('"') ?? ""; }
		foreach (var at in ev.All("ATTENDEE"))
			a.Attendees.Add(new Attendee { Email = Mailto(at.Value), Name = at.Param("CN")?.Trim('"') ?? "", Status = (at.Param("PARTSTAT") ?? "NEEDS-ACTION").ToUpperInvariant() });
		if (ev.Children.FirstOrDefault(c => c.Name == "VALARM")?.Get("TRIGGER") is { } trig)
		{
			// The sign is dropped, so -PT15M gives 15 minutes. A zero or unreadable trigger leaves
			// the default reminder.
			var len = ParseDuration(trig.TrimStart('-'));
			if (len > TimeSpan.Zero) a.ReminderMinutes = (int)len.TotalMinutes;
		}
		if (ev.Get("RRULE") is { } rule) ApplyRule(a, rule);
		return a;
	}

	private static void ApplyRule(Appointment a, string rule)
	{
		// Each rule part is key=value, uppercased. Parts without '=' are skipped.
		var dict = rule.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0].ToUpperInvariant(), p => p[1].ToUpperInvariant());
		string freq = dict.GetValueOrDefault("FREQ", "");
		string day = dict.GetValueOrDefault("BYDAY", "");
		a.Repeat = freq switch
		{
			"DAILY" => Repeat.Daily,
			"WEEKLY" => day.Split(',').Length == 5 && !day.Contains("SA") && !day.Contains("SU") ? Repeat.Weekdays : Repeat.Weekly,
			"MONTHLY" => Repeat.Monthly,
			"YEARLY" => Repeat.Yearly,
			_ => Repeat.None,
		};
		// An interval below 1 becomes 1. An unreadable one leaves the current value.
		if (int.TryParse(dict.GetValueOrDefault("INTERVAL", "1"), out int i)) a.Interval = Math.Max(1, i);
		if (int.TryParse(dict.GetValueOrDefault("COUNT", "0"), out int c)) a.RepeatCount = c;
		// Only the date of UNTIL is kept, matching how Occurrences and RRule treat RepeatUntil as
		// a whole day.
		if (dict.TryGetValue("UNTIL", out var u) && ICal.ReadDate(new ICalProp { Name = "UNTIL", Value = u }, out _) is { } d) a.RepeatUntil = d.Date;
	}

	private static TimeSpan ParseDuration(string d)
	{
		// Reads ISO 8601 durations: P1W2D gives 9 days, and P1DT2H30M gives 1 day, 2 hours and 30
		// minutes. No match gives zero.
		var m = Regex.Match(d.ToUpperInvariant(), @"P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?");
		int G(int n) => m.Groups[n].Success ? int.Parse(m.Groups[n].Value) : 0;
		return m.Success ? new TimeSpan(G(1) * 7 + G(2), G(3), G(4), G(5)) : TimeSpan.Zero;
	}

	/// <summary>
	/// Removes a leading mailto: in any case, after trimming.
	/// </summary>
	private static string Mailto(string v) => v.Trim().StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? v.Trim()[7..] : v.Trim();

	/// <summary>A note for a message about a meeting: what it is, and whether the calendar already has it.</summary>
	public static string? NoteFor(MimeMessage m)
	{
		// A message without a readable invite gets no note.
		var inv = ReadInvite(m); if (inv is null) return null;
		var a = inv.Item;
		string name = a.Title.Length > 0 ? a.Title : "(no subject)";
		switch (inv.Method)
		{
			case "REPLY":
				// The first attendee in a reply is taken as the person answering.
				var who = a.Attendees.FirstOrDefault(); if (who is null) return null;
				var mine = Find(a.Uid);
				bool fromAttendee = m.From.Mailboxes.Any(x => x.Address.Equals(who.Email, StringComparison.OrdinalIgnoreCase));
				// The stored meeting is updated only when the From address matches the attendee
				// the reply reports.
				if (!fromAttendee) mine = null;
				if (mine is not null)
				{
					var existing = mine.Attendees.FirstOrDefault(x => x.Email.Equals(who.Email, StringComparison.OrdinalIgnoreCase));
					if (existing is null) mine.Attendees.Add(who);
					else if (existing.Status != who.Status) existing.Status = who.Status;
					// The cached appointment was edited directly. Save writes it and raises
					// Changed.
					Save(mine);
				}
				return $"Meeting answer: {who} {StatusWord(who.Status)} \"{name}\"." + (mine is not null ? " Your calendar is updated." : "");
			case "CANCEL":
				var onCalendar = Find(a.Uid);
				// The cancellation only points to the menu command; nothing is removed here.
				return $"This meeting was canceled: {name}, {When(a, a.Start, a.End)}." + (onCalendar is null ? " It isn't on your calendar." : " To take it off your calendar, choose Message, Meeting Request, Remove from Calendar.");
			case "REQUEST":
			case "PUBLISH":
			case "ADD":
				var stored = Find(a.Uid);
				var t = new StringBuilder();
				// "Updated" is shown only when the meeting is already stored and its sequence is
				// above zero.
				t.AppendLine(stored is not null && a.Sequence > 0 ? "Updated meeting request." : "Meeting request.");
				t.AppendLine("What: " + name);
				t.AppendLine("When: " + When(a, a.Start, a.End));
				if (a.Location.Length > 0) t.AppendLine("Where: " + a.Location);
				if (a.Repeat != Repeat.None) t.AppendLine("Repeats: " + RepeatText(a));
				if (a.OrganizerEmail.Length > 0) t.AppendLine("From: " + (a.OrganizerName.Length > 0 ? a.OrganizerName : a.OrganizerEmail));
				// A conflict is any timed appointment overlapping the request, other than the
				// request itself.
				var clash = Between(a.Start, a.End).Where(o => o.Item.Uid != a.Uid && !o.Item.AllDay).ToList();
				if (clash.Count > 0) t.AppendLine("Conflicts with: " + string.Join("; ", clash.Select(o => $"{o.Item.Title}, {o.Start:h:mm tt}")));
				t.AppendLine(stored?.MyResponse is { Length: > 0 } r ? "Your answer: " + StatusWord(r) + "." : "You haven't answered yet.");
				t.Append("To answer: Message menu, Meeting Request, then Accept, Tentative or Decline. Or Ctrl+Shift+Y accept, Ctrl+Shift+T tentative, Ctrl+Shift+D decline.");
				return t.ToString();
		}
		// Any other method gives no note.
		return null;
	}
}
