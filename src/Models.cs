/*
 * Declares the enumerations TalkMail uses for account types, read and receipt behaviour, repeat
 * schedules, sort orders, sound events and styles, and update choices.
 */
namespace TalkMail;

public enum AccountKind { Google, Imap, Microsoft }

public enum MarkReadMode { WhenOpened, WhenSelected, Never }

public enum ReceiptMode { Never, Ask, Always }

public enum Repeat { None, Daily, Weekdays, Weekly, Monthly, Yearly }

public enum SortBy { Date, Sender, Subject, Unread, Size }

public enum SoundEvent { NewMail, CheckStarted, CheckFinished, MessageSent, MailError, Reminder, FolderMail }

public enum SoundStyle { TalkMail, Windows, Custom }

public enum UpdateChoice { Install, Later, Skip }
