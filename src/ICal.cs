using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace TalkMail;

/// <summary>iCalendar text (RFC 5545): writing content lines and reading a calendar into components.</summary>
public static class ICal
{
	/// <summary>Content lines joined by CRLF. Lines longer than 75 octets are folded with CRLF and a space.</summary>
	public class Writer
	{
		private readonly StringBuilder _b = new();

		public Writer Line(string line)
		{
			int n = 0;
			foreach (char c in line)
			{
				// UTF-8 octets. A surrogate pair counts 4 on its first half, so a fold never splits it.
				int len = c < 0x80 ? 1 : c < 0x800 ? 2 : char.IsLowSurrogate(c) ? 0 : char.IsHighSurrogate(c) ? 4 : 3;
				if (n + len > 75) { _b.Append("\r\n "); n = 1; }
				_b.Append(c);
				n += len;
			}
			_b.Append("\r\n");
			return this;
		}

		/// <summary>A TEXT property: backslash, semicolon, comma and line breaks escaped.</summary>
		public Writer Text(string name, string value) => Line(name + ":" + value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n"));

		public override string ToString() => _b.ToString();
	}

	/// <summary>A quoted parameter value. DQUOTE can't appear inside one, so any are dropped.</summary>
	public static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

	public static string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

	public static string DateOnly(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

	private static readonly Regex LineRx = new(@"^(?<n>[A-Za-z0-9-]+)(?:;(?<k>[A-Za-z0-9-]+)=(?<v>(?:""[^""]*""|[^"";:])*))*:(?<value>.*)$");

	/// <summary>
	/// The first top-level component (the VCALENDAR) with its nested components, or null if there is
	/// none. Names are upper-cased; values and parameter values are kept as written, quotes included.
	/// </summary>
	public static ICalComponent? Parse(string text)
	{
		ICalComponent? root = null;
		var open = new Stack<ICalComponent>();
		foreach (var line in Regex.Replace(text, @"\r?\n[ \t]", "").Split('\n'))
		{
			var m = LineRx.Match(line.TrimEnd('\r'));
			if (!m.Success) continue;
			var p = new ICalProp { Name = m.Groups["n"].Value.ToUpperInvariant(), Value = m.Groups["value"].Value };
			for (int i = 0; i < m.Groups["k"].Captures.Count; i++) p.Params[m.Groups["k"].Captures[i].Value.ToUpperInvariant()] = m.Groups["v"].Captures[i].Value;
			if (p.Name == "BEGIN")
			{
				var c = new ICalComponent { Name = p.Value.Trim().ToUpperInvariant() };
				if (open.Count > 0) open.Peek().Children.Add(c); else root ??= c;
				open.Push(c);
			}
			else if (p.Name == "END") { if (open.Count > 0) open.Pop(); }
			else if (open.Count > 0) open.Peek().Props.Add(p);
		}
		return root;
	}

	/// <summary>
	/// A DATE (allDay true), a UTC time, or a local time in its TZID zone, given as local time. A TZID
	/// this machine doesn't know, or none, reads as local time. Null for no property or no date.
	/// </summary>
	public static DateTime? ReadDate(ICalProp? p, out bool allDay)
	{
		string v = p?.Value.Trim() ?? "";
		allDay = v.Length == 8;
		var inv = CultureInfo.InvariantCulture;
		if (allDay) return DateTime.TryParseExact(v, "yyyyMMdd", inv, DateTimeStyles.None, out var d) ? d : null;
		if (v.EndsWith("Z")) return DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss'Z'", inv, DateTimeStyles.AssumeUniversal, out var u) ? u : null;
		if (!DateTime.TryParseExact(v, "yyyyMMdd'T'HHmmss", inv, DateTimeStyles.None, out var t)) return null;
		try { if (p!.Param("TZID") is { } id) return TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById(id.Trim('"')), TimeZoneInfo.Local); }
		catch (Exception) { }
		return t;
	}
}

/// <summary>A component such as VCALENDAR, VEVENT or VTIMEZONE: its properties and the components inside it.</summary>
public class ICalComponent
{
	public string Name { get; set; } = "";
	public List<ICalProp> Props { get; } = new();
	public List<ICalComponent> Children { get; } = new();

	public ICalProp? Prop(string name) => Props.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
	public IEnumerable<ICalProp> All(string name) => Props.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

	/// <summary>The first such property's value as text, escapes undone.</summary>
	public string? Get(string name) => Prop(name) is { } p ? Regex.Replace(p.Value, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? Environment.NewLine : m.Groups[1].Value) : null;
}

/// <summary>One content line: NAME;PARAM=value:VALUE. Value and parameter values are raw (escaped, quoted) text.</summary>
public class ICalProp
{
	public string Name { get; set; } = "";
	public string Value { get; set; } = "";
	public Dictionary<string, string> Params { get; } = new(StringComparer.OrdinalIgnoreCase);

	public string? Param(string name) => Params.TryGetValue(name, out var v) ? v : null;
}
