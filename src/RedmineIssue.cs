/*
 * Wraps one Redmine issue object and exposes its fields to the rule engine by name. SetField and
 * GetField share the Name("arg") syntax with the element side. Custom fields, parent, target
 * version and the HTML description are handled by hand, and any other name is a public property
 * found by reflection. BuildAssignment turns the assignee, dates and hours into a
 * ResourceAssignment. WriteAttachment loads an exported temp file into the issue's attachment
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using GOMIBAKO.Redmine;

namespace IntegRedmineProject {
	class RedmineIssue {
		Issue issue;
		// RedmineID
		internal int Id {
			get { return issue.ID; }
		}

		// Subject
		internal string Subject {
			get { return issue.Subject; }
		}

		// Constructor
		internal RedmineIssue() {
			issue = new Issue ();
		}

		// Create
		internal void Create() {
			issue.Create ();
		}

		// Read
		internal void Load(int id) {
			issue.Get (id);
		}

		// Update
		internal void Save() {
			issue.Update ();
		}

		/// <summary>
		/// A non-numeric ParentID is ignored and leaves the parent unchanged. Any other name must
		/// be a writable public property that accepts a string; a missing or read-only one throws.
		/// </summary>
		internal void SetField(string name, string value) {
			Match m = Regex.Match (name, "^([a-zA-Z]+)\\(\"?(.+?)\"?\\)$", RegexOptions.Singleline);
			string property = null;
			if (m.Success) {
				name = m.Groups [1].Value;
				property = m.Groups [2].Value;
			}
			int intValue;
			switch (name) {
				case "CustomFieldIfExists":
					issue.SetCustomFieldValueIfExists (property, value);
					return;
				case "CustomField":
					issue.SetCustomFieldValue (property, value);
					return;
				case "ParentID":
					intValue = 0;
					if (int.TryParse (value, out intValue)) {
						issue.ParentID = intValue;
					}
					return;

				// special transformations
				case "TargetVersion":
					issue.FixedVersion = value;
					return;
				case "Description_HTML":
					issue.Description = DescriptionHtml.FromNotesHtml(value);
					return;
			}

			// other property
			System.Reflection.PropertyInfo pi = issue.GetType ().GetProperty (name);
			if (pi == null) {
				throw new Exception (string.Format (Resource1.ERROR_REMINE_ATTR_FAILED, name));
			}
			if (!pi.CanWrite) {
				throw new Exception (string.Format (Resource1.ERROR_REMINE_ATTR_FAILED, name));
			}
			try {
				pi.SetValue (issue, value, null);
			} catch (Exception ex) {
				// Reflection wraps an exception from the setter, so its inner message is rethrown
				// to show the real cause.
				if (ex.InnerException != null) {
					// disclose InnerException
					throw new Exception (ex.InnerException.Message);
				}
				throw ex;
			}
		}

		/// <summary>
		/// CustomFieldIfExists returns the raw value, which may be null, while CustomField turns
		/// null into "". Both return before the pattern step, as RelatedIssueIDs and
		/// Description_HTML do.
		/// </summary>
		internal string GetField(string name) {
			Match m = Regex.Match (name, "^([a-zA-Z]+)\\(\"?(.+?)\"?\\)$", RegexOptions.Singleline);
			string property = null;
			if (m.Success) {
				name = m.Groups [1].Value;
				property = m.Groups [2].Value;
			}

			string strValue = "";
			switch (name) {
				case "CustomFieldIfExists":
					return issue.GetCustomFieldValue (property);
				case "CustomField":
					string cfv = issue.GetCustomFieldValue (property);
					if (cfv != null) {
						strValue = cfv;
					}
					return strValue;

				// special transformations
				case "RelatedIssueIDs":
					List<string> relations = new List<string> ();
					foreach (Relation r in issue.GetRelations()) {
						// Each relation's other end is taken: for issue 5, relations 5→8 and 3→5
						// give "8,3,". The string always ends with a comma, so no relations give
						// ",", and ApplyField's split drops the empty entries.
						int issueID = (r.IssueID == Id) ? r.IssueToID : r.IssueID;
						relations.Add (issueID.ToString ());
					}
					return string.Join(",", relations.ToArray()) + ",";
				case "Description_HTML":
					return DescriptionHtml.ToNotesHtml(issue.Description);
				case "TargetVersion":
					strValue = issue.FixedVersion;
					break;
				default:
					// other property
					System.Reflection.PropertyInfo pi = issue.GetType ().GetProperty (name);
					if (pi == null) {
						throw new Exception (string.Format (Resource1.ERROR_REMINE_ATTRIB_NOT_FOUND, name));
					}

					object val = pi.GetValue (issue, null);
					if (val != null) {
						strValue = val.ToString ();
					}
					break;
			}

			// Group 1 of the pattern replaces the value, as on the element side, and no match
			// keeps the value whole.
			if (property != null) {
				// strip through property pattern
				Match m2 = Regex.Match (strValue, property, RegexOptions.Singleline);
				if (m2.Success) {
					strValue = m2.Groups [1].Value;
				}
			}
			return strValue;
		}

		/// <summary>
		/// Returns null when no one is assigned. An absent or unparsable date stays
		/// DateTime.MinValue, and hours are truncated, so 2.75 becomes 2.
		/// </summary>
		internal ResourceAssignment BuildAssignment() {
			ResourceAssignment assignment = null;
			if (issue.Assignee != null) {
				assignment = new ResourceAssignment ();
				assignment.Assignee = issue.Assignee;
				if (issue.StartDate != null) {
					DateTime startDate = new DateTime (0L);
					DateTime.TryParse (issue.StartDate, out startDate);
					assignment.StartDate = startDate;
				}
				if (issue.DueDate != null) {
					DateTime dueDate = new DateTime (0L);
					DateTime.TryParse (issue.DueDate, out dueDate);
					assignment.DueDate = dueDate;
				}
				assignment.PercentDone = issue.DoneRatio;
				assignment.EstimatedHours = (int)issue.EstimatedHoursNumber;
				assignment.SpentHours = (int)issue.SpentHoursNumber;
			}
			return assignment;
		}

		/// <summary>
		/// The temp file is read whole into the attachment and then deleted, so each AttachmentData
		/// can be written only once.
		/// </summary>
		internal void WriteAttachment(AttachmentData data) {
			Attachment attachment = null;
			List<Attachment> attachments = issue.GetAttachments ();
			// In replace mode an existing attachment with the same file name is reused. Otherwise a
			// new attachment is always added.
			if (data.replaceExisting) {
				foreach (Attachment existing in attachments) {
					if (existing.Filename.CompareTo (data.FileName) == 0) {
						attachment = existing;
						attachment.token = "";
						break;
					}
				}
			}
			if (attachment == null) {
				attachment = new Attachment ();
				attachments.Add (attachment);
				attachment.Filename = data.FileName;
			}
			attachment.Description = data.Description;
			attachment.ContentType = data.ContentType;
			using (FileStream fs = new FileStream (data.TempPath, FileMode.Open)) {
				attachment.data = new byte[fs.Length];
				fs.Read (attachment.data, 0, attachment.data.Length);
			}
			File.Delete (data.TempPath);
		}
	}
}
