/*
 * Checks how a MailRule decides a match, both against a full MimeMessage and against a MailKit
 * Envelope built from the same headers. The integer argument is compared with LargerThanKB as a
 * size in bytes.
 */
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

public class MailRuleTests
{
	[Fact]
	public void RuleMatchesOnItsWords()
	{
		var m = new MimeMessage { Subject = "Invoice for March", Body = new TextPart("plain") { Text = "Pay soon" } };
		m.From.Add(new MailboxAddress("Ann Smith", "ann@shop.example"));
		m.To.Add(MailboxAddress.Parse("me@example.com"));
		var env = new MailKit.Envelope { Subject = m.Subject };
		env.From.AddRange(m.From);
		env.To.AddRange(m.To);

		// Word lists split on semicolons and commas, and empty entries are ignored. Case does not
		// matter, so "SHOP.example" still finds the sender's domain and "invoice" finds the
		// subject.
		var rule = new MailRule { FromContains = "nobody@x.example;; SHOP.example ,", SubjectContains = "receipt, invoice" };
		Assert.True(rule.Matches(m, "a1", 1000));
		Assert.True(rule.MatchesEnvelope(env, 1000, "a1"));
		rule.SubjectContains = "receipt";
		Assert.False(rule.Matches(m, "a1", 1000));
		Assert.False(rule.MatchesEnvelope(env, 1000, "a1"));
		// With MatchAny set, the matching sender alone is enough, even though the subject word now
		// fails.
		rule.MatchAny = true;
		Assert.True(rule.Matches(m, "a1", 1000));
		rule.AccountId = "a2";
		Assert.False(rule.Matches(m, "a1", 1000));
		Assert.False(new MailRule { AllMessages = true, AccountId = "a2" }.Matches(m, "a1", 0));
		Assert.True(new MailRule { AllMessages = true }.Matches(m, "a1", 0));
		// A list made only of separators yields no words, so it matches nothing rather than
		// everything.
		Assert.False(new MailRule { FromContains = " ; , " }.Matches(m, "a1", 0));
		// 2 KB is 2048 bytes and the size must exceed it: 2049 matches and 2048 does not.
		Assert.Equal((true, false), (new MailRule { LargerThanKB = 2 }.Matches(m, "", 2049), new MailRule { LargerThanKB = 2 }.Matches(m, "", 2048)));
		Assert.True(new MailRule { BodyContains = "soon" }.Matches(m, "", 0));
		// An envelope carries no body, so a body condition gives null instead of true or false.
		Assert.Null(new MailRule { BodyContains = "soon" }.MatchesEnvelope(env, 0, ""));
	}
}
