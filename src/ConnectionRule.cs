/*
 * Parses one mapping-file line into an element field, a link arrow and a Redmine field, and writes
 * it back in a canonical form. The constructor does all of the parsing. It sets ready only for
 * real rules, so blank and '#' lines stay unparsed and ToLine returns "" for them. The arrow sets
 * both the direction and the link style. The two names set the kind, and callers read all of these
 * through the getters to filter rules.
 */
using System;
using System.Text.RegularExpressions;

namespace IntegRedmineProject {
	partial class ConnectionRule {
		bool ready = false;
		LinkDirection relType = LinkDirection.None;
		LinkStyle linkStyle;
		string elementName;
		string redmineName;
		FieldKind elementType = FieldKind.Element;
		QuoteMode elementNameType = QuoteMode.Unquoted;
		QuoteMode redmineNameType = QuoteMode.Unquoted;

		/// <summary>
		/// A malformed line throws, so one bad rule aborts the whole load. Comment and blank lines
		/// return early with ready still false.
		/// </summary>
		internal ConnectionRule(string line) {
			line = line.Trim();
			// Empty Line Check
			if (line.Length == 0) {
				return;
			}
			// Comment Line Check
			if (line[0] == '#') {
				return;
			}
			// End-of-line comment truncated
			line = Regex.Replace(line, "(,\\s*#.*)$", "");

            // Group 1 is lazy, so the line splits at the leftmost arrow. At any one position the
            // longer arrows are tried first, so "<->" wins over "<-". The commas around the arrow
            // are optional, so "a->b" and "a,->,b" parse the same.
            Match m = Regex.Match(line, "^(.+?),?(<->|<-|->|<=>|<=|=>|<\\+>|<\\+|\\+>),?(.+?)$");
			if (!m.Success) {
				throw new Exception(Resource1.ERROR_INVALID_RULE_FORMAT);
			}

			string elementText = m.Groups[1].Value.Trim();
			string arrow = m.Groups[2].Value;
			string redmineText = m.Groups[3].Value.Trim();

			// '<', '>' or both give the direction, and '-', '=' and '+' give the Element,
			// Connector and ConnectorEnd styles.
			switch (arrow) {
				case "<->":
					relType = LinkDirection.Both;
					linkStyle = LinkStyle.Element;
					break;
				case "<-":
					relType = LinkDirection.ToLeft;
					linkStyle = LinkStyle.Element;
					break;
				case "->":
					relType = LinkDirection.ToRight;
					linkStyle = LinkStyle.Element;
					break;

				case "<=>":
					relType = LinkDirection.Both;
					linkStyle = LinkStyle.Connector;
					break;
				case "<=":
					relType = LinkDirection.ToLeft;
					linkStyle = LinkStyle.Connector;
					break;
				case "=>":
					relType = LinkDirection.ToRight;
					linkStyle = LinkStyle.Connector;
					break;

				case "<+>":
					relType = LinkDirection.Both;
					linkStyle = LinkStyle.ConnectorEnd;
					break;
				case "<+":
					relType = LinkDirection.ToLeft;
					linkStyle = LinkStyle.ConnectorEnd;
					break;
				case "+>":
					relType = LinkDirection.ToRight;
					linkStyle = LinkStyle.ConnectorEnd;
					break;
			}

			if (relType == LinkDirection.None) {
				return;
			}

			// Names may hold regex escapes, which are undone here and redone by ToLine. A leading
			// quote marks a literal, and Trim removes every leading and trailing quote.
			elementName = Regex.Unescape(elementText);
			if (elementName[0] == '"') {
				elementNameType = QuoteMode.Quoted;
				elementName = elementName.Trim('"');
			}
			// Later checks override earlier ones, and the Redmine-side checks below override all
			// of these, so "Name,->,Attachments" ends with kind Attachment.
			if (elementName.StartsWith("Name")) {
				elementType = FieldKind.Name;
			}
			if (elementName == "ChildDiagramsImageFile") {
				elementType = FieldKind.Attachment;
			}
			if (elementName == "LinkedDocumentFile") {
				elementType = FieldKind.Attachment;
			}
			if (elementName.StartsWith("Relationships")) {
				elementType = FieldKind.Relation;
			}
			if (elementName.StartsWith("ParentID")) {
				elementType = FieldKind.Parent;
			}
			if (elementName == "ResourceAllocation") {
				elementType = FieldKind.Resource;
			}

			redmineName = Regex.Unescape(redmineText);
			if (redmineName[0] == '"') {
				redmineNameType = QuoteMode.Quoted;
				redmineName = redmineName.Trim('"');
			}
			if (redmineName == "Attachments") {
				elementType = FieldKind.Attachment;
			}
			if (redmineName.StartsWith("Attachments(")) {
				elementType = FieldKind.Attachment;
			}
			if (redmineName == "Assignee_and_Date") {
				elementType = FieldKind.Resource;
			}

			ready = true;
		}

		/// <summary>
		/// Rebuilds the line with commas around the arrow. A quoted Status, Connector style,
		/// ToRight, to unquoted Tracker gives "Status",=&gt;,Tracker. Regex.Escape also escapes
		/// spaces, as in "Due\ date", and the constructor's Unescape reverses that.
		/// </summary>
		internal string ToLine() {
			if (ready) {
				string s = "";
				if (elementNameType == QuoteMode.Quoted) {
					s += string.Format("\"{0}\"", Regex.Escape(elementName));
				} else {
					s += Regex.Escape(elementName);
				}

				s += ",";

				if (relType == LinkDirection.None) {
					s += "NON";
				} else {
					switch (relType) {
						case LinkDirection.Both:
							s += "<";
							break;
						case LinkDirection.ToLeft:
							s += "<";
							break;
					}
					switch (linkStyle) {
						case LinkStyle.Element:
							s += "-";
							break;
						case LinkStyle.Connector:
							s += "=";
							break;
						case LinkStyle.ConnectorEnd:
							s += "+";
							break;
					}
					switch (relType) {
						case LinkDirection.Both:
							s += ">";
							break;
						case LinkDirection.ToRight:
							s += ">";
							break;
					}
				}

				s += ",";
				if (redmineNameType == QuoteMode.Quoted) {
					s += string.Format("\"{0}\"", Regex.Escape(redmineName));
				} else {
					s += Regex.Escape(redmineName);
				}
				return s;
            }

            return "";
		}

		internal bool IsParsed() {
			return ready;
		}

		internal string GetFieldName() {
			return elementName;
		}

		internal QuoteMode GetFieldQuoting() {
			return elementNameType;
		}

		internal string GetTargetName() {
			return redmineName;
		}

		internal QuoteMode GetTargetQuoting() {
			return redmineNameType;
		}

		internal LinkDirection GetDirection() {
			return relType;
		}

		internal LinkStyle GetStyle() {
			return linkStyle;
		}

		internal FieldKind GetKind() {
			return elementType;
		}
	}
}
