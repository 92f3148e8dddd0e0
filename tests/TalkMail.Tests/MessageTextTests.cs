/*
 * Pins down the exact text MessageText produces: HTML flattened to plain text, reply and forward
 * quoting, subject prefixes, conversation keys, link detection at a column, and the HTML page
 * built for viewing. Expected strings use CRLF line ends throughout, so any change to line breaks
 * or spacing in these helpers fails here.
 */
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

public class MessageTextTests
{
	/// <summary>
	/// An empty To or Cc leaves that header out, which the Cc checks below rely on.
	/// </summary>
	private static MimeMessage Mail(string from, string to, string cc, string subject, string body)
	{
		var m = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
		m.From.Add(MailboxAddress.Parse(from));
		if (to.Length > 0) m.To.Add(MailboxAddress.Parse(to));
		if (cc.Length > 0) m.Cc.Add(MailboxAddress.Parse(cc));
		return m;
	}

	[Fact]
	public void HtmlBecomesReadableText()
	{
		string html = "<html><head><title>Title</title><style>p{color:red}</style></head><body><script>alert(1)</script><!-- note -->"
			+ "<p>Hello&nbsp;&amp;   welcome<br>second line</p><p><a href=\"https://x.example/a\">Offer</a> <a href=\"mailto:bob@example.com\">Bob</a> "
			+ "<a href=\"https://y.example/\"></a> <a href='https://z.example/'>https://z.example/</a></p>"
			+ "<ol type=\"a\" start=\"2\"><li>one<li value=\"5\">two<li>three</ol><ol type=\"I\" start=\"4\"><li>four</li></ol><p>&lt;b&gt;</p>"
			+ "<ol><li>one<ul><li>dot</ul><li>two</ol></body></html>";
		// Head, script and comments vanish, and &nbsp; plus runs of spaces collapse to one space.
		// A link shows its URL in brackets after its text, a mailto link shows only its text, an
		// empty link shows its URL, and a link whose text is its URL is not repeated. Lists honour
		// type, start and li value, and numbering continues after a value (5 is e, then f). A
		// nested ul item is indented with a dash, and &lt;b&gt; ends up as literal text.
		Assert.Equal("Hello & welcome\r\nsecond line\r\n\r\nOffer (https://x.example/a) Bob https://y.example/ https://z.example/\r\n\r\n"
			+ "b. one\r\ne. two\r\nf. three\r\n\r\nIV. four\r\n\r\n<b>\r\n\r\n1. one\r\n  - dot\r\n\r\n2. two", MessageText.HtmlToText(html));
		var m = new MimeMessage { Body = new BodyBuilder { HtmlBody = "<p>html</p>", TextBody = "plain\nbody\n\n" }.ToMessageBody() };
		// When both parts exist the plain one is used, with LF turned into CRLF and trailing blank
		// lines trimmed.
		Assert.Equal("plain\r\nbody", MessageText.Body(m));
	}

	[Fact]
	public void ReplyAndForwardText()
	{
		var m = Mail("Ann <ann@example.com>", "bob@example.com", "", "Lunch", "Hi\n> > earlier\nBye");
		string quoted = MessageText.Quote(m, marks: true);
		// The Sent line carries the current date, so only the text around it is compared.
		Assert.StartsWith("\r\n\r\n----- Original Message -----\r\nFrom: Ann <ann@example.com>\r\nTo: bob@example.com\r\nSent: ", quoted);
		// Every quoted line gets one more > in front, including lines already quoted.
		Assert.EndsWith("Subject: Lunch\r\n\r\n> Hi\r\n> > > earlier\r\n> Bye\r\n", quoted);
		Assert.DoesNotContain("Cc:", quoted);
		// Without marks, lines are copied as they are, and their existing > marks are removed.
		Assert.EndsWith("\r\n\r\nHi\r\nearlier\r\nBye\r\n", MessageText.Quote(m, marks: false));
		var f = MessageText.ForwardHeader(Mail("ann@example.com", "", "Cy <cy@example.com>", "Plan", "Text"));
		Assert.Contains("From: ann@example.com\r\nCc: Cy <cy@example.com>\r\nSent: ", f);
		Assert.EndsWith("Subject: Plan\r\n\r\nText\r\n", f);
		// An existing prefix is kept in its own case rather than doubled, and an empty subject
		// gives the bare prefix.
		Assert.Equal(("Re: Lunch", "RE: Lunch", "Fwd:"), (MessageText.WithPrefix("Re:", "Lunch"), MessageText.WithPrefix("Re:", "RE: Lunch"), MessageText.WithPrefix("Fwd:", "")));
		// Prefixes are stripped repeatedly, including a counted one like Fwd[2]: and one with no
		// space after it. The rest is then trimmed and lowercased.
		Assert.Equal("lunch", MessageText.ConversationKey("Re: Fwd[2]: AW:Lunch "));
	}

	[Fact]
	public void LinkAtPicksTheLinkUnderTheColumn()
	{
		string line = "Mail bob@example.com or see https://x.example/a?u=ann@example.com now.";
		int url = line.IndexOf("https"), inner = line.IndexOf("ann@"), end = line.IndexOf(" now");
		// Column 6 falls inside the bare address, which becomes a mailto link.
		Assert.Equal("mailto:bob@example.com", MessageText.LinkAt(line, 6));
		Assert.Equal("https://x.example/a?u=ann@example.com", MessageText.LinkAt(line, url));
		// An @ inside a URL belongs to the URL, not to a separate address.
		Assert.Equal("https://x.example/a?u=ann@example.com", MessageText.LinkAt(line, inner));
		Assert.Equal("https://x.example/a?u=ann@example.com", MessageText.LinkAt(line, end));
		Assert.Equal("mailto:bob@example.com", MessageText.LinkAt(line, line.Length - 1));
		// Trailing sentence punctuation is left off the link, and column 0 still finds the only
		// link in the line.
		Assert.Equal("https://x.example/b", MessageText.LinkAt("See https://x.example/b.", 0));
		Assert.Null(MessageText.LinkAt("no links here", 3));
	}

	[Fact]
	public void WebPageLeavesOutWebPicturesAndWritesTheFontSizeAsCss()
	{
		var v = new MessageView("Ann", "ann@example.com", "", "", "", "Pictures", new(), "")
			{ Html = "<p>Hi</p><img src=\"https://pics.example/a.png\" srcset=\"https://pics.example/a2.png 2x\" alt=\"a\">" };
		var culture = Thread.CurrentThread.CurrentCulture;
		// German culture writes 10.5 as 10,5, while CSS needs a dot. The test therefore switches
		// the culture and restores it in finally.
		Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
		try
		{
			string page = MessageText.ForWebPage(v, showRecipients: false, pictures: false, fontSize: 10.5f);
			// With pictures off, remote image URLs are left out of the page, including those given
			// in srcset.
			Assert.DoesNotContain("pics.example", page);
			Assert.Contains("font-size:10.5pt;", page);
			Assert.Contains("font-size:10.5pt;", MessageText.TextAsWebPage("Hi", 10.5f));
		}
		finally { Thread.CurrentThread.CurrentCulture = culture; }
	}
}
