using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using Microsoft.Toolkit.Uwp.Notifications;
using MimeKit;

namespace TalkMail;

public partial class MainForm {
    /// <summary>Add to the count of new mail that rules have filed in a folder.</summary>
    private void NoteFiled( string code, int count ) {
        // A zero or negative count, or an empty folder code, adds nothing.
        if ( count <= 0 || code.Length == 0 ) { return; }
        lock ( _filedLock ) {
            // While _filedNew is null nothing is counted, and filings made then are dropped.
            if ( _filedNew == null ) { return; }
            _filedNew[ code ] = _filedNew.GetValueOrDefault( code ) + count;
        }
    }

    /// <summary>The folders that rules have filed new mail in, each with its name and count.</summary>
    private List<( string Code, string Name, int Count )> FiledFolders() {
        List<KeyValuePair<string, int>> ? filed;
        // Copied under the lock so that the folder lookups below run without holding it.
        lock ( _filedLock ) { filed = _filedNew?.ToList() ?? []; }
        List<( string Code, string Name, int Count )> result = [];
        foreach ( (string code, int count) in filed ) {
            FolderTag? folder = FolderByCode( code );
            // Folder codes that no longer resolve are dropped, and so are the Inbox and Trash, so
            // only mail filed elsewhere is reported.
            if ( folder != null && !IsInbox( folder ) && !IsTrash( folder ) ) {
                result.Add( (code, FolderName( folder ), count) );
            }
        }
        return result;
    }

    private void AnnounceNewMail( string text, List<( string Code, string Name, int Count )> filed ) {
        ScreenReader.Speak( this, text );
        if ( filed.Count > 0 ) { ShowFolderMailToast( filed ); }
    }

    /// <summary>Show the text in a toast that waits on the screen.</summary>
    private void ShowSpeechToast( string text ) {
        if ( IsDisposed ) { return; }
        try {
            HookToasts();
            new ToastContentBuilder()
                .AddArgument( "action", "show" )
                .AddText( "TalkMail" )
                .AddText( text )
                .Show( t => { t.Tag = "speech"; t.Group = "talkmail"; t.ExpirationTime = DateTimeOffset.Now.AddMinutes( 2 ); } );
        } catch ( Exception ex ) { Log.Error( ex ); }
    }

    /// <summary>
    /// filed must not be empty. The toast names every folder, but clicking it opens only the first
    /// one.
    /// </summary>
    private void ShowFolderMailToast( List<( string Code, string Name, int Count )> filed ) {
        try {
            HookToasts();
            string title = "New mail in " + string.Join( ", ", filed.Select( f => f.Name ) );
            string body = string.Join( ", ", filed.Select( f => Plural( f.Count, "message" ) + " in " + f.Name ) );
            new ToastContentBuilder()
                .AddArgument( "action", "folder" )
                .AddArgument( "folder", filed[ 0 ].Code )
                .AddText( title )
                .AddText( body )
                .Show();
        } catch ( Exception ex ) { Log.Error( ex ); }
    }

    /// <summary>Open one of the folders a rule filed its mail in.</summary>
    private void OpenFolderFromToast( string code ) {
        // The toast can be clicked after the form has closed.
        if ( IsDisposed ) { return; }
        ShowFromTray();
        FolderTag? folder = FolderByCode( code );
        // If the folder has gone since the toast was shown, the window still opens but nothing is
        // selected.
        if ( folder != null && NodeFor( folder ) is TreeNode node ) {
            _tree.SelectedNode = node;
            _list.Focus();
        }
    }

    /// <summary>The "new messages" line for one account's Inbox: the count exactly, and the account, when there's more than one.</summary>
    private string InboxNews( int count, MailConnection conn ) =>
        Plural( count, "new message" ) + " in Inbox" + ( _connections.Count > 1 ? " (" + conn.Account.Name + ")" : "" );

    /// <summary>Say and show what went wrong.</summary>
    private void ReportProblems( List<string> problems, bool manual ) {
        SetStatus( "Couldn't check " + string.Join( "; ", problems ) );
        // Automatic checks only set the status line; the sound and speech are only for a check the
        // user asked for.
        if ( !manual ) { return; }
        Sounds.Play( SoundEvent.MailError, _settings );
        ScreenReader.Speak( this, "There was a problem: " + string.Join( "; ", problems ) );
    }

    /// <summary>Find new mail and load the folder on screen again.</summary>
    private async Task RefreshAsync() {
        await CheckMailAsync( true, true, true );
        // A remote Inbox isn't loaded again here; every other folder, and a local Inbox, is.
        if ( _current is FolderTag folder && ( !IsInbox( folder ) || folder.IsLocal ) ) {
            await LoadFolderAsync( folder );
        }
    }
}
