using System.Text.Json.Serialization;

namespace TalkMail;

/// <summary>An iCalendar attendee (RFC 5545 ATTENDEE).</summary>
public class Attendee
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Status { get; set; } = "NEEDS-ACTION"; // ACCEPTED|DECLINED|TENTATIVE|NEEDS-ACTION
    /// <summary>
    /// Display text falls back to the email address when no name is set.
    /// </summary>
    public override string ToString() => Name.Length > 0 ? Name : Email;
}

/// <summary>
/// A calendar event modelled on an iCalendar VEVENT (RFC 5545): timed and all-day events,
/// simple recurring events and meetings with participants.
/// </summary>
public class Appointment
{
    /// <summary>The iCalendar UID; the event's identity.</summary>
    public string Uid { get; set; } = Guid.NewGuid().ToString("N") + "@talkmail";
    public string Title { get; set; } = "";
    /// <summary>Start and End as the user entered them (wall clock).</summary>
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool AllDay { get; set; }
    /// <summary>Minutes of advance notice; 0 for no reminder.</summary>
    public int ReminderMinutes { get; set; } = 15;
    public Repeat Repeat { get; set; }
    /// <summary>End date for a recurring event.</summary>
    public DateTime? RepeatUntil { get; set; }
    /// <summary>Every Interval periods (2 = every other).</summary>
    public int Interval { get; set; } = 1;
    /// <summary>Location / place text.</summary>
    public string Location { get; set; } = "";
    /// <summary>Free-text notes (DESCRIPTION).</summary>
    public string Notes { get; set; } = "";
    /// <summary>If set, the event has a definite count rather than an end date.</summary>
    public int RepeatCount { get; set; }
    /// <summary>Email address of the meeting organizer.</summary>
    public string OrganizerEmail { get; set; } = "";
    public string OrganizerName { get; set; } = "";
    /// <summary>The mail account the event belongs to (empty for local ones).</summary>
    public string AccountId { get; set; } = "";
    /// <summary>
    /// Derived from the attendees and organizer, so it is not stored; an event counts as a meeting
    /// if it has any attendee or an organizer email.
    /// </summary>
    [JsonIgnore] public bool IsMeeting => Attendees.Count > 0 || OrganizerEmail.Length > 0;
    public List<Attendee> Attendees { get; set; } = [];
    /// <summary>My own RSVP reply: ACCEPTED, TENTATIVE or DECLINED; empty if not a meeting I was invited to.</summary>
    public string MyResponse { get; set; } = "";
    /// <summary>iCalendar SEQUENCE number.</summary>
    public int Sequence { get; set; }
    /// <summary>True if the logged-in identity is the meeting organizer.</summary>
    public bool IAmOrganizer { get; set; }
    /// <summary>Per-occurrence reminder dismissals: start times of occurrences whose reminder was dismissed.</summary>
    public List<DateTime> Dismissed { get; set; } = [];
    /// <summary>Until when this event's reminder is snoozed.</summary>
    public DateTime? SnoozeUntil { get; set; }
    /// <summary>
    /// Never negative: an End at or before Start gives zero (Start 10:00, End 09:30 yields 0 rather
    /// than -30 minutes). Not stored, because it is computed from Start and End.
    /// </summary>
    [JsonIgnore] public TimeSpan Length => End > Start ? End - Start : TimeSpan.Zero;
    public override string ToString() => Title;
}

/// <summary>An appointment together with its participants.</summary>
public record Invite(string Method, Appointment Item, ICalComponent Event);
