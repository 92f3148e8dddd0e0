using System.Windows.Forms;

namespace TalkMail
{
   /// <summary>Dialog for adding a contact with a real email address.</summary>
   public class NewContactDialog : FieldDialog
   {
      private readonly TextBox _name = new();
      private readonly TextBox _email = new();

      /// <summary>The typed display name, trimmed.</summary>
      public string ContactName => _name.Text.Trim();

      /// <summary>The typed email address, trimmed.</summary>
      public string ContactEmail => _email.Text.Trim();

      public NewContactDialog() : base("New contact")
      {
         AddField("&Name:", _name);
         AddField("&Email address:", _email);
         AddButtons("&Add contact");
      }

      protected override void OnFormClosing(FormClosingEventArgs e)
      {
         // Only an OK close is checked, so Cancel or the close box always gets through. The extra
         // '@' test rejects text that MailboxAddress.TryParse accepts without an '@' in it.
         if (DialogResult == DialogResult.OK &&
            (!MimeKit.MailboxAddress.TryParse(ContactEmail, out _) || !ContactEmail.Contains('@')))
         {
            // Cancelling the close keeps the dialog open with what the user typed, and Fail moves
            // focus back to the address box.
            e.Cancel = true;
            Fail(_email, "Please type an email address, like jane@example.com.");
            return;
         }

         base.OnFormClosing(e);
      }
   }
}
