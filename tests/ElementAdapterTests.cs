/*
 * Tests ElementAdapter against an in-memory EA repository. Each test makes elements through the
 * Adapter helper, writes fields by their mapping-rule names with ApplyField, and checks them
 * through GetField or directly on the EA element. xUnit builds a new instance for each test, so
 * every test starts with its own empty repository and package. The Output helper captures standard
 * output so that errors the adapter prints, rather than throws, can be asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IntegRedmineProject {
	public class ElementAdapterTests {
		EA.Repository repository = new EA.Repository();
		EA.Package package;

		public ElementAdapterTests() {
			package = (EA.Package)repository.Models.AddNew("Model", "Package");
		}

		/// <summary>
		/// Names the element "E" plus the id (so "3" gives "E3") and tags it with RedmineID. The
		/// relationship and parent tests look elements up by that id.
		/// </summary>
		ElementAdapter Adapter(string redmineId) {
			EA.Element element = (EA.Element)package.Elements.AddNew("E" + redmineId, "Class");
			ElementAdapter adapter = new ElementAdapter(repository, element, new RepositoryHelper());
			adapter.ApplyField("TaggedValue(RedmineID)", redmineId);
			return adapter;
		}

		[Fact]
		public void TaggedValuesAndNotes() {
			ElementAdapter adapter = Adapter("1");
			// After a memo write, a plain TaggedValue write to the same tag still leaves Value as
			// "<memo>", yet GetField returns the new text. So the text is kept apart from Value.
			adapter.ApplyField("TaggedValueMemo(Long)", "memo text");
			adapter.ApplyField("TaggedValue(Long)", "new text");
			EA.TaggedValue tv = (EA.TaggedValue)adapter.element.TaggedValues.GetByName("Long");
			Assert.Equal("<memo>", tv.Value);
			Assert.Equal("new text", adapter.GetField("TaggedValue(Long)"));
			Assert.Equal("1", adapter.GetField("TaggedValue(RedmineID)"));
			// Quotes around the tag name are stripped, so "\"Long\"" addresses the same tag as
			// Long.
			adapter.ApplyField("TaggedValue(\"Long\")", "quoted");
			Assert.Equal("quoted", adapter.GetField("TaggedValue(Long)"));

			// Notes are stored HTML-escaped (a<b>&c becomes a&lt;b&gt;&amp;c), and GetField
			// unescapes them again.
			adapter.ApplyField("Notes", "a<b>&c");
			Assert.Equal("a&lt;b&gt;&amp;c", adapter.element.Notes);
			Assert.Equal("a<b>&c", adapter.GetField("Notes"));
		}

		[Fact]
		public void RelationshipsAreLinkedOnce() {
			ElementAdapter adapter = Adapter("5");
			ElementAdapter other = Adapter("7");
			// "7,7,9," repeats 7, names an id with no element and ends with a comma. True reports
			// a change. Repeating the link from either side returns false and adds nothing, so
			// element 7 ends with exactly one connector.
			Assert.True(adapter.ApplyField("Relationships(Association)", "7,7,9,"));
			Assert.False(adapter.ApplyField("Relationships(Association)", "7,"));
			Assert.False(other.ApplyField("Relationships(Association)", "5,"));
			// Reloads the collection so Count also sees the connector that was added through the
			// other adapter.
			other.element.Connectors.Refresh();
			Assert.Equal(1, other.element.Connectors.Count);
		}

		[Fact]
		public void ParentFoundOrReported() {
			ElementAdapter parent = Adapter("11");
			ElementAdapter child = Adapter("12");
			// ParentID takes a Redmine id and resolves it to the EA ElementID of the element
			// tagged with it. GetField maps it back to the Redmine id.
			child.ApplyField("ParentID", "11");
			Assert.Equal(parent.element.ElementID, child.element.ParentID);
			Assert.Equal("11", child.GetField("ParentID"));

			// An unknown parent is not thrown but printed as ERROR_PARENT_NOT_FOUND, with the
			// missing id 99 and the child's id 12.
			string output = Output.Of(delegate() {
				child.ApplyField("ParentID", "99");
			});
			Assert.Contains(string.Format(Resource1.ERROR_PARENT_NOT_FOUND, 99, 12), output);
		}

		[Fact]
		public void ExportRulesJoinLiteralsAndFieldsOfTheirStyle() {
			IssueSynchronizer synchronizer = new IssueSynchronizer();
			synchronizer.LoadRules("\"Req \",->,Subject\r\nName,<->,Subject\r\nKeywords,=>,Description\r\nName,<-,Description");
			RedmineIssue issue = new RedmineIssue();
			ElementAdapter adapter = Adapter("3");
			adapter.ApplyField("Keywords", "kw");
			// Subject becomes "Req E3": the literal and the Name rule both feed Subject and are
			// joined in rule order. Description stays empty, so neither the => Keywords rule nor
			// the <- rule writes it for this style and these kinds.
			synchronizer.ProcessElement(adapter, issue, LinkStyle.ConnectorEnd, new List<FieldKind>(new FieldKind[] {FieldKind.Element, FieldKind.Name}));
			Assert.Equal("Req E3", issue.GetField("Subject"));
			Assert.Equal("", issue.GetField("Description"));
		}

		[Fact]
		public void ResourceRowIsReused() {
			ElementAdapter adapter = Adapter("1");
			ResourceAssignment assignment = new ResourceAssignment();
			assignment.Assignee = "Ann";
			assignment.PercentDone = 40;
			// Applying twice, with only the assignee changed, updates the single resource row
			// instead of adding one. PercentDone lands in PercentComplete.
			adapter.ApplyResource(assignment);
			assignment.Assignee = "Bob";
			adapter.ApplyResource(assignment);
			Assert.Equal(1, adapter.element.Resources.Count);
			EA.Resource resource = (EA.Resource)adapter.element.Resources.GetAt(0);
			Assert.Equal("Bob", resource.Name);
			Assert.Equal(40, resource.PercentComplete);
		}
	}
}

namespace IntegRedmineProject {
	/// <summary>
	/// What the EA stand-in's output window (standard output) shows while the action runs.
	/// </summary>
	static class Output {
		/// <summary>
		/// The finally block restores Console.Out even when the action throws. The captured text is
		/// returned only when the action completes.
		/// </summary>
		internal static string Of(Action action) {
			TextWriter original = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try {
				action();
			} finally {
				Console.SetOut(original);
			}
			return output.ToString();
		}
	}
}
