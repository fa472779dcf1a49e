/*
 * Drives AddIn through the entry points the host calls, against the in-memory EA repository and a
 * Redmine reached over HTTP. Each test therefore needs that server and a Mapping.txt beside the
 * assembly. The constructor saves Mapping.txt and Dispose writes it back, because two tests
 * overwrite it and xUnit makes a new instance for each test. The fixture builds one package, whose
 * own element carries RedmineProject "demo", and selects it, so clicks act on its tagged elements.
 */
using System;
using System.IO;
using Xunit;

namespace IntegRedmineProject {
	/// <summary>
	/// The add-in as the host drives it, on the EA stand-in and the running Redmine.
	/// </summary>
	public class AddInTests : IDisposable {
		string mappingPath = Path.Combine(Path.GetDirectoryName(typeof(AddIn).Assembly.Location), "Mapping.txt");
		string mapping;
		EA.Repository repository = new EA.Repository();
		EA.Package package;
		AddIn addIn = new AddIn();

		public AddInTests() {
			mapping = File.ReadAllText(mappingPath);
			package = (EA.Package)repository.Models.AddNew("Model", "Package");
			((EA.TaggedValue)package.Element.TaggedValues.AddNew("RedmineProject", "")).Value = "demo";
			// With the package selected, a click acts on every element added through AddElement,
			// since each one has a RedmineID tag.
			repository.SetContextObject(package);
		}

		public void Dispose() {
			File.WriteAllText(mappingPath, mapping);
		}

		EA.Element AddElement(string name, string redmineId) {
			EA.Element element = (EA.Element)package.Elements.AddNew(name, "Class");
			((EA.TaggedValue)element.TaggedValues.AddNew("RedmineID", "")).Value = redmineId;
			return element;
		}

		/// <summary>
		/// Throws when the tag was never added, because GetByName then gives null.
		/// </summary>
		string Tag(EA.Element element, string name) {
			return ((EA.TaggedValue)element.TaggedValues.GetByName(name)).Value;
		}

		/// <summary>
		/// This starts from enabled, so an item AddIn does not handle reads as enabled.
		/// </summary>
		bool Enabled(string item) {
			bool enabled = true;
			bool isChecked = false;
			addIn.EA_GetMenuState(repository, "TreeView", "-Redmine", item, ref enabled, ref isChecked);
			return enabled;
		}

		[Fact]
		public void MenuFollowsTheMappingFile() {
			addIn.EA_Connect(repository);
			Assert.Equal("-Redmine", addIn.EA_GetMenuItems(repository, "TreeView", ""));
			Assert.Equal(new string[] {"Import from Redmine", "Export to Redmine", "Convert Mapping File"}, addIn.EA_GetMenuItems(repository, "TreeView", "-Redmine"));
			Assert.True(Enabled("Import from Redmine"));
			Assert.True(Enabled("Export to Redmine"));

			// The second line is no rule, so EA_Connect must report the format error and leave the
			// new AddIn without rules, which disables export.
			File.WriteAllText(mappingPath, "Name,->,Subject\r\nno rule");
			AddIn broken = new AddIn();
			Assert.Contains(Resource1.ERROR_INVALID_RULE_FORMAT, Output.Of(delegate() {
				broken.EA_Connect(repository);
			}));
			addIn = broken;
			Assert.False(Enabled("Export to Redmine"));
		}

		[Fact]
		public void ExportCreatesThenUpdates() {
			// Both elements start with an empty RedmineID, so both are created, first before
			// second in package order. Second's issue must end up with first's issue as its
			// parent.
			EA.Element first = AddElement("First", "");
			first.Notes = "<b>bold</b> notes";
			first.Diagrams.AddNew("Overview", "Logical");
			first.SetLinkedDocument("{\\rtf1 linked}");
			EA.Element second = AddElement("Second", "");
			second.ParentID = first.ElementID;
			addIn.EA_Connect(repository);
			addIn.EA_MenuClick(repository, "TreeView", "-Redmine", "Export to Redmine");

			GOMIBAKO.Redmine.Issue issue = new GOMIBAKO.Redmine.Issue();
			issue.Get(int.Parse(Tag(second, "RedmineID")));
			Assert.Equal(int.Parse(Tag(first, "RedmineID")), issue.ParentID);
			Assert.Equal("New", Tag(second, "Status"));

			first.Name = "First renamed";
			// Selecting only first, which now has a RedmineID, sends this export down the update
			// path.
			repository.SetContextObject(first);
			addIn.EA_MenuClick(repository, "TreeView", "-Redmine", "Export to Redmine");
			issue.Get(int.Parse(Tag(first, "RedmineID")));
			Assert.Equal("First renamed", issue.Subject);
			// The <b> in the notes comes back as Textile. Two attachments are expected, with the
			// element holding one diagram and one linked document.
			Assert.Equal("*bold* notes", issue.Description);
			Assert.Equal(2, issue.GetAttachments().Count);
		}

		[Fact]
		public void ImportGoesOnAfterAFailure() {
			// The issue is made directly in Redmine with an assignee, so the import has a name, a
			// status and a resource to bring into the element.
			RedmineIssue issue = new RedmineIssue();
			issue.SetField("Project", "demo");
			issue.SetField("Subject", "From Redmine");
			issue.SetField("Assignee", "Redmine Admin");
			issue.Create();
			// This element points at an id taken not to exist, so its import fails and must be
			// named in the output while the next element still imports.
			AddElement("Missing", "999999");
			EA.Element element = AddElement("Old name", issue.Id.ToString());
			addIn.EA_Connect(repository);
			string output = Output.Of(delegate() {
				addIn.EA_MenuClick(repository, "TreeView", "-Redmine", "Import from Redmine");
			});
			Assert.Contains("Missing: Redmine", output);
			Assert.Equal("From Redmine", element.Name);
			Assert.Equal("New", Tag(element, "Status"));
			Assert.Equal("Redmine Admin", ((EA.Resource)element.Resources.GetAt(0)).Name);
		}

		[Fact]
		public void ConvertRewritesTheMappingFile() {
			// Old-format file with a comment line. Conversion must drop the comment, turn Notes
			// into Notes_HTML and end each line with CRLF, and the new rules must enable import
			// without EA_Connect.
			File.WriteAllText(mappingPath, "# old\r\nNotes,<->,Description_HTML\r\nName,<->,Subject");
			addIn.EA_MenuClick(repository, "TreeView", "-Redmine", "Convert Mapping File");
			Assert.Equal("Notes_HTML,<->,Description_HTML\r\nName,<->,Subject\r\n", File.ReadAllText(mappingPath));
			Assert.True(Enabled("Import from Redmine"));
		}
	}
}
