/*
 * Runs against a live Redmine server. It creates issues in the demo project and reads them back
 * through RedmineIssue and through GOMIBAKO.Redmine.Issue. Fields are set by rule name before
 * Create, and later changes are sent with Save.
 */
using System;
using System.IO;
using Xunit;

namespace IntegRedmineProject {
	/// <summary>
	/// Against the Redmine that redmine/start.sh runs (REDMINE_URL, REDMINE_API_KEY).
	/// </summary>
	public class RedmineIssueTests {
		[Fact]
		public void CreateLoadAndReadBack() {
			RedmineIssue issue = new RedmineIssue();
			issue.SetField("Project", "demo");
			issue.SetField("Subject", "Issue 42 of the test");
			issue.SetField("Description_HTML", "<b>Bold</b> &amp; more");
			issue.SetField("CustomField(Effort)", "3d");
			issue.SetField("TargetVersion", "1.0");
			issue.SetField("Assignee", "Redmine Admin");
			issue.Create();

			RedmineIssue loaded = new RedmineIssue();
			loaded.Load(issue.Id);
			Assert.Equal("Issue 42 of the test", loaded.Subject);
			// A regex in parentheses after the field name returns its captured group, so "Issue 42
			// of the test" yields "42".
			Assert.Equal("42", loaded.GetField("Subject(Issue (\\d+))"));
			Assert.Equal("<b>Bold</b> &amp; more", loaded.GetField("Description_HTML"));
			Assert.Equal("3d", loaded.GetField("CustomField(Effort)"));
			// A custom field the issue lacks gives null instead of a value.
			Assert.Null(loaded.GetField("CustomFieldIfExists(Missing)"));
			Assert.Equal("1.0", loaded.GetField("TargetVersion"));
			Assert.Equal("New", loaded.GetField("Status"));
			// The start date is expected to be today, although none was set before Create.
			ResourceAssignment assignment = loaded.BuildAssignment();
			Assert.Equal("Redmine Admin", assignment.Assignee);
			Assert.Equal(DateTime.Today, assignment.StartDate);
		}

		[Fact]
		public void UnknownFieldsAreReported() {
			RedmineIssue issue = new RedmineIssue();
			// SetField and GetField report an unknown name with different messages, each formatted
			// with that name.
			Assert.Equal(string.Format(Resource1.ERROR_REMINE_ATTR_FAILED, "Nothing"), Assert.Throws<Exception>(delegate() {
				issue.SetField("Nothing", "x");
			}).Message);
			Assert.Equal(string.Format(Resource1.ERROR_REMINE_ATTRIB_NOT_FOUND, "Nothing"), Assert.Throws<Exception>(delegate() {
				issue.GetField("Nothing");
			}).Message);
		}

		[Fact]
		public void SameNamedAttachmentIsOverwritten() {
			RedmineIssue issue = new RedmineIssue();
			issue.SetField("Project", "demo");
			issue.SetField("Subject", "Attachments");
			issue.Create();
			// Both passes upload note.txt with replaceExisting, each from a fresh temp file. The
			// second save replaces the first upload, leaving a single stored attachment.
			for (int i = 0; i < 2; i++) {
				AttachmentData data = new AttachmentData();
				data.FileName = "note.txt";
				data.ContentType = "text/plain";
				data.replaceExisting = true;
				data.TempPath = Path.GetTempFileName();
				File.WriteAllText(data.TempPath, "version " + i);
				issue.WriteAttachment(data);
				issue.Save();
			}
			GOMIBAKO.Redmine.Issue stored = new GOMIBAKO.Redmine.Issue();
			stored.Get(issue.Id);
			Assert.Single(stored.GetAttachments());
		}
	}
}
