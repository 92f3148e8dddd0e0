namespace TalkMail;

/// <summary>One concrete instance of an event (a single occurrence of a possibly recurring one).</summary>
public record Occurrence(Appointment Item, DateTime Start, DateTime End);
