/*
 * Checks the user's message rules, both at startup and on request. It uses RuleDoctor for problems
 * in the rules themselves and FindMisfiledAsync for recent mail sitting in rule folders that the
 * rules don't match. At startup only one step is taken: a one-time repair, or else a clean-up once
 * per program version that fixes everything without asking, or else the ordinary check. The
 * ordinary check lists its problems in a dialog, runs the fixes the user picks, and stores the
 * keys of the rest in KeptRuleProblems, so the next startup check doesn't list those again.
 */
namespace TalkMail;

public partial class MainForm {
    /// <summary>Look for message rules and ignored or watched conversations that aren't taking effect; if there are any, show them.</summary>
    private async Task CheckRules( bool atStart ) {
        // Codes that name no known folder are shown as "an unknown folder".
        Func<string, string> folderName = code => FolderByCode( code ) is FolderTag f ? FolderName( f ) : "an unknown folder";
        // Each startup branch returns, so one startup runs at most one of repair, clean-up or the
        // check.
        if ( atStart && !_settings.RulesRepaired ) {
            await RepairRulesAsync();
            return;
        }
        if ( atStart && _settings.RuleCleanupVersion != RuleCleanupRelease ) {
            await CleanUpRulesAsync( folderName );      //  Once after each version: the known bad rules, then the mail they misfiled.
            return;
        }
        if ( !atStart ) { SetStatus( "Checking your message rules..." ); }
        List<RuleDoctor.Problem> problems = RuleDoctor.Find( _settings, folderName );
        // Looks back 14 days. If the folders can't be read, that is logged and the check goes on
        // with the rule problems alone.
        try { problems.AddRange( await FindMisfiledAsync( folderName, 14 ) ); } catch ( Exception ex ) { Log.Info( "Couldn't look in the rules' folders: " + ex.Message ); }
        if ( !atStart) { SetStatus( "Ready" ); }
        // At startup, problems the user chose to keep before are hidden; a check the user asks for
        // shows them all.
        if ( atStart ) { problems = problems.Where( p => !_settings.KeptRuleProblems.Contains( p.Key ) ).ToList(); }
        // A startup check with nothing to report stays silent; only a check the user asked for
        // says all is well.
        if ( problems.Count == 0 ) {
            if ( !atStart ) {
                MessageBox.Show( this, "Your message rules and blocked senders look fine. None of them catch nearly all of your mail, and the mail in your rules' folders matches the rules.",
                    "Check My Rules for Problems" );
            }
            return;
        }
        foreach ( RuleDoctor.Problem p in problems ) { Log.Info( "Rule problem found: " + p.Text ); }
        using RuleDoctorDialog dlg = new( problems );
        dlg.ShowDialog( this );
        int fixedCount = 0;
        // Fixes run in the dialog's order, and one that fails is shown as an error without
        // stopping the others.
        foreach ( RuleDoctor.Problem p in dlg.ToFix ) {
            try {
                await p.Fix();
                fixedCount++;
                Log.Info( "Rule problem fixed: " + p.Key );
            } catch ( Exception ex ) { ShowError( ex ); }
        }
        // When any misfiled-mail fix was picked, the open folder is loaded again so the moved
        // messages show.
        if ( dlg.ToFix.Any( p => p.Key.StartsWith( "misfiled|", StringComparison.Ordinal ) ) ) { await OpenSelectedFolderAsync(); }
        _settings.KeptRuleProblems.RemoveAll( k => dlg.ToFix.Any( p => p.Key == k ) );
        // With problems A, B and C and only B picked, B leaves the kept list while A and C join
        // it, and keys already on it aren't added twice.
        _settings.KeptRuleProblems.AddRange( problems.Except( dlg.ToFix ).Select( p => p.Key ).Except( _settings.KeptRuleProblems ) );
        _settings.Save();
        // Only the fixes that worked are counted; a failed one was shown as an error.
        if ( fixedCount > 0 ) {
            ScreenReader.Speak( this, fixedCount == 1
                ? "Fixed 1 problem. New mail will stay in your Inbox."
                : $"Fixed {fixedCount} problems. New mail will stay in your Inbox.", true );
        }
    }

    /// <summary>The program's major and minor version, for the rule clean-up that's done once per version.</summary>
    private static string RuleCleanupRelease => $"{Updater.Current.Major}.{Updater.Current.Minor}";

    /// <summary>Once per version: fix the rules' problems and move back what they misfiled, then say what was done.</summary>
    private async Task CleanUpRulesAsync( Func<string, string> folderName ) {
        _settings.RuleCleanupVersion = RuleCleanupRelease;          //  Once, even with nothing to do.
        _settings.Save();
        // The version is stored first, so a user with no rules and no blocked senders is still
        // marked as done.
        if ( _settings.Rules.Count == 0 && _settings.BlockedSenders.Count == 0 ) { return; }
        SetStatus( "Checking your message rules and folders..." );
        List<string> done = [];
        // Each problem is fixed without asking, and its text is changed from the fix it offers to
        // what was done; text without those phrases stays as it was.
        foreach ( RuleDoctor.Problem p in RuleDoctor.Find( _settings, folderName ) ) {
            try {
                await p.Fix();
                done.Add( p.Text
                    .Replace( "Fix: turn this rule off (it's kept, so you can correct it in Tools, Message Rules).",
                              "TalkMail turned this rule off; turn it back on or correct it in Tools, Message Rules." )
                    .Replace( "Fix: take it off the list.", "TalkMail took it off the list." ) );
            } catch ( Exception ex ) { Log.Error( ex ); }
        }
        // Saves again because the fixes may have changed the settings.
        _settings.Save();
        try {
            foreach ( RuleDoctor.Problem p in await FindMisfiledAsync( folderName, 30 ) ) {         //  The whole of the past month, not just the fortnight.
                try {
                    await p.Fix();
                    // The wording is changed to match the 30-day search.
                    done.Add( p.Text.Replace( " from the last two weeks", " from the last 30 days" )
                        .Replace( "Fix: move them back to the Inbox.", "TalkMail moved them back to the Inbox." )
                        .Replace( "Fix: move it back to the Inbox.", "TalkMail moved it back to the Inbox." ) );
                } catch ( Exception ex ) { Log.Error( ex ); }
            }
        } catch ( Exception ex ) { Log.Info( "Couldn't look in the rules' folders: " + ex.Message ); }
        // Adds whatever RefileInboxAsync reports it did.
        done.AddRange( await RefileInboxAsync() );
        SetStatus( "Ready" );
        foreach ( string d in done ) { Log.Info( "Rule clean-up: " + d ); }
        // When nothing was done, no message is shown.
        if ( done.Count == 0 ) { return; }
        MessageBox.Show( this, "TalkMail checked your message rules and folders, and fixed what it found:\r\n\r\n- " + string.Join( "\r\n\r\n- ", done ) + "\r\n\r\n" +
            "Mail that no rule is meant to catch now stays in your Inbox. Check again any time with Tools, Message Rules, Check My Rules for Problems.",
            "Your message rules were fixed - TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Information );
        // A failure to reopen the folder is logged and not shown.
        try { await OpenSelectedFolderAsync(); }
        catch ( Exception ex ) { Log.Error( ex ); }
    }

}
