/*
 * Checks the mapping rules without EA or Redmine. The tests cover loading and writing back rule
 * text, upgrading old rule sets, classifying a rule's kind from its field names, matching rules by
 * direction and link style, and converting descriptions between EA notes HTML and Redmine textile.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegRedmineProject {
	public class MappingTests {
		[Fact]
		public void RulesLoadAndWriteBack() {
			IssueSynchronizer synchronizer = new IssueSynchronizer();
			string rules = "Name,<->,Subject\r\nA,<-,B\r\nA,->,B\r\nA,<=>,B\r\nA,<=,B\r\nA,=>,B\r\nA,<+>,B\r\nA,<+,B\r\nA,+>,B\r\n\"fixed text\",->,Subject\r\n";
			synchronizer.LoadRules("# comment\r\n\r\n" + rules);
			// Comment and blank lines are dropped on load. ToText writes the remaining rules back
			// with the space inside the quoted literal escaped as "fixed\ text".
			Assert.Equal(rules.Replace("fixed text", "fixed\\ text"), synchronizer.ToText());

			// A line without an arrow throws ERROR_INVALID_RULE_FORMAT. The earlier rules survive,
			// so a failed load leaves the loaded set as it was.
			Exception ex = Assert.Throws<Exception>(delegate() {
				synchronizer.LoadRules("Name,<->,Subject\r\nno arrow here");
			});
			Assert.Equal(Resource1.ERROR_INVALID_RULE_FORMAT, ex.Message);
			Assert.Equal(rules.Replace("fixed text", "fixed\\ text"), synchronizer.ToText());
		}

		[Fact]
		public void ConverterUpgradesOnlyTheNotesRule() {
			// Only a bare Notes on the EA side becomes Notes_HTML. The quoted "Notes" is a literal
			// and stays, and the \n separators come back as \r\n.
			Assert.Equal("Notes_HTML,<->,Description_HTML\r\n\"Notes\",<->,Description_HTML\r\nName,<->,Subject", MappingFileConverter.TransformRuleSetFromOld("Notes,<->,Description_HTML\n\"Notes\",<->,Description_HTML\nName,<->,Subject"));
		}

		[Theory]
		[InlineData("Name,<->,Subject", "Name")]
		[InlineData("Keywords,<->,Subject", "Element")]
		[InlineData("LinkedDocumentFile,->,X", "Attachment")]
		[InlineData("Relationships(Association),<-,RelatedIssueIDs", "Relation")]
		[InlineData("ParentID,<->,ParentID", "Parent")]
		[InlineData("ResourceAllocation,<-,X", "Resource")]
		[InlineData("Name,->,Attachments(extra)", "Attachment")]
		[InlineData("Name,<-,Assignee_and_Date", "Resource")]
		public void RuleKinds(string line, string kind) {
			// Either side can decide the kind. Keywords counts as an Element field, while
			// Attachments(extra) or Assignee_and_Date on the Redmine side make an Attachment or
			// Resource rule even with Name on the EA side.
			Assert.Equal(kind, new ConnectionRule(line).GetKind().ToString());
		}

		[Fact]
		public void MatchingRuleNeedsDirectionAndStyle() {
			IssueSynchronizer synchronizer = new IssueSynchronizer();
			synchronizer.LoadRules("A,<-,B\r\nC,+>,D");
			List<LinkStyle> element = new List<LinkStyle>(new LinkStyle[] {LinkStyle.Element});
			List<LinkDirection> toRight = new List<LinkDirection>(new LinkDirection[] {LinkDirection.ToRight});
			// "<-" matches ToLeft with Element style but not ToRight. "+>" matches ToRight only
			// with ConnectorEnd.
			Assert.True(synchronizer.HasMatchingRule(new List<LinkDirection>(new LinkDirection[] {LinkDirection.ToLeft}), element));
			Assert.False(synchronizer.HasMatchingRule(toRight, element));
			Assert.True(synchronizer.HasMatchingRule(toRight, new List<LinkStyle>(new LinkStyle[] {LinkStyle.ConnectorEnd})));
		}

		[Fact]
		public void DescriptionHtmlBothWays() {
			string notes = "<b>Bold</b>, <i>it</i>, <u>under</u>, <font color=\"#ff0000\">red</font> &lt;a&gt; &amp; <a href=\"http://x.test/a_b\">link</a>\r\n<ul>\r\n<li>one <b>1</b></li>\r\n<li>two</li>\r\n</ul>\r\n<ol>\r\n<li>first</li>\r\n</ol>\r\nend";
			string textile = "*Bold*, _it_, +under+, %{color:#ff0000}red% <a> & \"link\":http://x.test/a_b\n* one *1*\n* two\n# first\nend";
			// Bold, italic, underline, colour, links and both list types map to textile, and
			// entities are decoded to plain < > &. ToNotesHtml reverses this exactly, \r\n breaks
			// included, and turns null into "".
			Assert.Equal(textile, DescriptionHtml.FromNotesHtml(notes));
			Assert.Equal(notes, DescriptionHtml.ToNotesHtml(textile));
			Assert.Equal("", DescriptionHtml.ToNotesHtml(null));
		}
	}
}
