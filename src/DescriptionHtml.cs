/*
 * Converts element notes markup to Textile and back using regular expressions. FromNotesHtml first
 * collapses ul and ol blocks into "* " and "# " lines. It then maps b, i, u, font color and a tags
 * to Textile marks and finally decodes &lt; &gt; &amp;. ToNotesHtml escapes those three characters
 * first, turns the marks back into tags and rebuilds the list blocks line by line with CRLF line
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IntegRedmineProject {
	/// <summary>
	/// Turns the element's notes markup (the host's HTML subset) into Textile, Redmine's default
	/// formatting, and back.
	/// </summary>
	class DescriptionHtml {
		internal static string FromNotesHtml(string notes) {
			if (notes == null) {
				return "";
			}
			string s = notes.Replace("\r\n", "\n");
			// Lists go first. Only li contents survive, each on its own line, and whitespace
			// around the block is dropped, so "<ul><li>a</li><li>b</li></ul>" becomes "* a\n* b".
			s = Regex.Replace(s, "<(ul|ol)>\\s*(.*?)\\s*</\\1>", delegate(Match list) {
				string marker = list.Groups[1].Value == "ul" ? "* " : "# ";
				List<string> items = new List<string>();
				foreach (Match item in Regex.Matches(list.Groups[2].Value, "<li>(.*?)</li>", RegexOptions.Singleline)) {
					items.Add(marker + item.Groups[1].Value);
				}
				return string.Join("\n", items.ToArray());
			}, RegexOptions.Singleline);
			// Lazy matches keep each pair separate, so "The <b>first</b> element." becomes "The
			// *first* element.".
			s = Regex.Replace(s, "<b>(.*?)</b>", "*$1*", RegexOptions.Singleline);
			s = Regex.Replace(s, "<i>(.*?)</i>", "_$1_", RegexOptions.Singleline);
			s = Regex.Replace(s, "<u>(.*?)</u>", "+$1+", RegexOptions.Singleline);
			s = Regex.Replace(s, "<font color=\"(.*?)\">(.*?)</font>", "%{color:$1}$2%", RegexOptions.Singleline);
			s = Regex.Replace(s, "<a href=\"(.*?)\">(.*?)</a>", "\"$2\":$1", RegexOptions.Singleline);
			// Entities are decoded after the tag patterns, so an escaped tag in the text is never
			// taken for markup. &amp; goes last, so "&amp;lt;" ends as "&lt;" and not "<".
			return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
		}

		/// <summary>
		/// Escapes &amp; &lt; &gt; as ElementAdapter's Notes does, then turns the Textile marks and
		/// list lines into the markup. Line ends become CRLF.
		/// </summary>
		internal static string ToNotesHtml(string textile) {
			if (textile == null) {
				return "";
			}
			// Escaping before any tag is added keeps text such as "a < b" from reading as markup.
			// & is replaced first so the new entities are not escaped twice.
			string s = textile.Replace("\r\n", "\n").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
			s = Regex.Replace(s, "\"([^\"\n]+)\":(\\S+)", "<a href=\"$2\">$1</a>");
			s = Regex.Replace(s, "%\\{color:([^}]*)\\}(.*?)%", "<font color=\"$1\">$2</font>");
			// The lookarounds need a non-word character or the text edge on both sides, and the
			// content must start with a non-space. So "*bold*" converts, while "2*3*4" and a "*
			// item" list line do not.
			s = Regex.Replace(s, "(?<!\\w)\\*(\\S[^*\n]*?)\\*(?!\\w)", "<b>$1</b>");
			s = Regex.Replace(s, "(?<!\\w)_(\\S[^_\n]*?)_(?!\\w)", "<i>$1</i>");
			s = Regex.Replace(s, "(?<!\\w)\\+(\\S[^+\n]*?)\\+(?!\\w)", "<u>$1</u>");
			List<string> lines = new List<string>();
			string open = null;
			// open holds the list type of the previous line, and a change of type closes the old
			// block before opening the new one. For "* a", "# b", "c" the result is <ul>,
			// <li>a</li>, </ul>, <ol>, <li>b</li>, </ol>, c.
			foreach (string line in s.Split('\n')) {
				string list = null;
				if (line.StartsWith("* ")) {
					list = "ul";
				} else if (line.StartsWith("# ")) {
					list = "ol";
				}
				if (list != open) {
					if (open != null) {
						lines.Add("</" + open + ">");
					}
					if (list != null) {
						lines.Add("<" + list + ">");
					}
					open = list;
				}
				lines.Add(list == null ? line : "<li>" + line.Substring(2) + "</li>");
			}
			if (open != null) {
				lines.Add("</" + open + ">");
			}
			return string.Join("\r\n", lines.ToArray());
		}
	}
}
