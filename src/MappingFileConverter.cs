/*
 * Upgrades an old mapping text line by line. A parsed rule from unquoted Notes to unquoted
 * Description_HTML has every "Notes" in its line changed to "Notes_HTML". All other lines,
 * comments included, are kept verbatim and rejoined with CRLF.
 */
using System;
using System.Collections.Generic;

namespace IntegRedmineProject {
	class MappingFileConverter {
		internal static string TransformRuleSetFromOld(string text) {
			Queue<string> ls = new Queue<string>(text.Split(new string[] {"\n", "\r\n"}, StringSplitOptions.None));
			List<string> out_ls = new List<string>();

			while (ls.Count != 0) {
				string org_text = ls.Dequeue();

				ConnectionRule rl = new ConnectionRule(org_text);
				if (rl.IsParsed() && rl.GetFieldQuoting() == QuoteMode.Unquoted && rl.GetFieldName() == "Notes" && rl.GetTargetQuoting() == QuoteMode.Unquoted && rl.GetTargetName() == "Description_HTML") {
					org_text = org_text.Replace("Notes", "Notes_HTML");
				}
				out_ls.Add(org_text);
			}

			return string.Join("\r\n", out_ls.ToArray());
		}
	}
}
