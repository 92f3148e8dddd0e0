/*
 * Record holding a draft's server connection, folder, optional UID, and local folder and file.
 */
using MailKit;

namespace TalkMail;

public record DraftSource(MailConnection Conn, string FolderFullName, UniqueId? Uid, string LocalFolder, string LocalFile);
