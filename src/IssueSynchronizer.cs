/*
 * Holds the parsed mapping rules and runs them between a Redmine issue and an element adapter.
 * LoadRules fills Rules, and the other methods pick rules by direction, style and kind and move
 * the values. ToLeft rules go from issue to element, ToRight rules go from element to issue, and
 * Both rules serve either way. Values bound for one target are joined before each target is
 * written once. Attachments and resources use their own rule filters.
 */
using System;
using System.Collections.Generic;

namespace IntegRedmineProject {
	partial class IssueSynchronizer {
		protected List<ConnectionRule> Rules;

		/// <summary>
		/// Splitting on both \r and \n with empty entries removed keeps blank lines out, and
		/// comment lines are dropped by IsParsed. A malformed line throws inside ConvertAll before
		/// Rules is assigned, so the previous rules stay. Otherwise the result is true.
		/// </summary>
		internal bool LoadRules(string s) {
			string[] lines = s.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
			List<string> ls = new List<string>();
			ls.AddRange(lines);

			Rules = ls.ConvertAll(delegate(string ss) {
				return new ConnectionRule(ss);
			});
			Rules.RemoveAll(delegate(ConnectionRule rule) {
				return !rule.IsParsed();
			});

			return true;
		}

		/// <summary>
		/// Comments and blank lines are gone after LoadRules, so this returns only the rules, each
		/// in ToLine form followed by CRLF.
		/// </summary>
		internal string ToText() {
			string s = "";

			Rules.ForEach(delegate(ConnectionRule rule) {
				s += rule.ToLine() + "\r\n";
			});

			return s;
		}

		/// <summary>
		/// Unlike FindRules, Element style is not a wildcard here and kind is ignored: the rule's
		/// own direction and style must both be listed.
		/// </summary>
		internal bool HasMatchingRule(List<LinkDirection> directions, List<LinkStyle> styles) {
			LinkCriteria criteria = new LinkCriteria();
			criteria.Directions = directions;
			criteria.Styles = styles;
			return Rules.FindIndex(criteria.Matches) >= 0;
		}

		/// <summary>
		/// Several rules for one element field are joined in rule order with no separator. Rules
		/// Notes&lt;-Subject then Notes&lt;-Description set Notes to the subject followed by the
		/// description. A null value, as CustomFieldIfExists gives for an absent field, adds
		/// nothing. The result is true when any ApplyField call reports an added connector.
		/// </summary>
		internal bool ProcessIssue(RedmineIssue issue, ElementAdapter element, LinkStyle style, List<FieldKind> kinds) {
			List<ConnectionRule> matches = FindRules(LinkDirection.ToLeft, style, kinds);
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (ConnectionRule rule in matches) {
				string v = "";
				if (rule.GetTargetQuoting() == QuoteMode.Quoted) {
					v = rule.GetTargetName();
				} else {
					v = issue.GetField(rule.GetTargetName());
				}
				if (v != null) {
					string k = rule.GetFieldName();
					if (values.ContainsKey(k)) {
						values[k] += v;
					} else {
						values[k] = v;
					}
				}
			}

			bool b = false;
			foreach (KeyValuePair<string, string> item in values) {
				if (element.ApplyField(item.Key, item.Value)) {
					b = true;
				}
			}
			return b;
		}

		/// <summary>
		/// Applies element-to-issue rules as ProcessIssue applies issue-to-element ones: a quoted
		/// element name is a literal, values for one target are joined in rule order, and each
		/// target is set once.
		/// </summary>
		internal void ProcessElement(ElementAdapter element, RedmineIssue issue, LinkStyle style, List<FieldKind> kinds) {
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (ConnectionRule rule in FindRules(LinkDirection.ToRight, style, kinds)) {
				string v = rule.GetFieldName();
				if (rule.GetFieldQuoting() == QuoteMode.Unquoted) {
					v = element.GetField(v);
				}
				if (v != null) {
					string k = rule.GetTargetName();
					if (values.ContainsKey(k)) {
						values[k] += v;
					} else {
						values[k] = v;
					}
				}
			}
			foreach (KeyValuePair<string, string> item in values) {
				issue.SetField(item.Key, item.Value);
			}
		}

		/// <summary>
		/// Rules of the given direction or Both, whose style is Element or the given style and
		/// whose kind is listed.
		/// </summary>
		List<ConnectionRule> FindRules(LinkDirection direction, LinkStyle style, List<FieldKind> kinds) {
			return Rules.FindAll(delegate(ConnectionRule rule) {
				if (rule.GetDirection() == direction || rule.GetDirection() == LinkDirection.Both) {
					LinkStyle ruleStyle = rule.GetStyle();
					if (ruleStyle == LinkStyle.Element || ruleStyle == style) {
						return kinds.Contains(rule.GetKind());
					}
				}

				return false;
			});
		}

		internal void PushAttachments(ElementAdapter element, RedmineIssue issue) {
			// All attachments are collected before any is written. Each matching rule calls
			// GetAttachments again, so two rules on one field export twice.
			List<ConnectionRule> matches = Rules.FindAll(DelegateCache.Instance.IsAttachmentRule);
			List<AttachmentData> attachments = new List<AttachmentData>();
			foreach (ConnectionRule rule in matches) {
				// RuleHolder binds the rule to Prepare so that ForEach can mark each attachment to
				// replace or to add.
				RuleHolder holder = new RuleHolder();
				holder.rule = rule;
				List<AttachmentData> attaches = element.GetAttachments(holder.rule.GetFieldName());
				if (attaches != null) {
					attaches.ForEach(holder.Prepare);
					attachments.AddRange(attaches);
				}
			}
			attachments.ForEach(delegate(AttachmentData attach) {
				issue.WriteAttachment(attach);
			});
		}

		internal void PushResources(RedmineIssue issue, ElementAdapter element) {
			// Any issue-to-element Resource rule triggers one assignment. When no one is assigned,
			// BuildAssignment gives null and ApplyResource does nothing.
			if (Rules.FindAll(delegate(ConnectionRule rule) {
				return (rule.GetDirection() == LinkDirection.ToLeft || rule.GetDirection() == LinkDirection.Both) &&
					rule.GetKind() == FieldKind.Resource;
			}).Count != 0) {
				ResourceAssignment assignment = issue.BuildAssignment();
				element.ApplyResource(assignment);
			}
		}

		private sealed partial class DelegateCache {
			public static readonly DelegateCache Instance = new DelegateCache();

			internal bool IsAttachmentRule(ConnectionRule rule) {
				return (rule.GetDirection() == LinkDirection.ToRight || rule.GetDirection() == LinkDirection.Both) &&
					rule.GetKind() == FieldKind.Attachment;
			}
		}

		private sealed partial class LinkCriteria {
			public List<LinkDirection> Directions;
			public List<LinkStyle> Styles;

			internal bool Matches(ConnectionRule rule) {
				return Directions.Contains(rule.GetDirection()) && Styles.Contains(rule.GetStyle());
			}
		}

		private sealed partial class RuleHolder {
			public ConnectionRule rule;

			/// <summary>
			/// The target "Attachments" overwrites a same-named attachment; "Attachments(...)"
			/// always adds another.
			/// </summary>
			internal void Prepare(AttachmentData attachment) {
				attachment.replaceExisting = rule.GetTargetName() == "Attachments";
			}
		}
	}
}
