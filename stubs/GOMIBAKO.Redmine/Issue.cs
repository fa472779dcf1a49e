// Replacement of the Redmine client library the add-in imports: an issue read from and written to
// a running Redmine over its REST API (XML), with its custom fields, relations and attachments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;

namespace GOMIBAKO.Redmine {
	public class Issue {
		int id;
		string status;
		double spentHours;
		List<Relation> relations = new List<Relation>();
		List<Attachment> attachments = new List<Attachment>();
		// Custom field ids by name, and values by id.
		Dictionary<string, string> customFieldIds = new Dictionary<string, string>();
		Dictionary<string, string> customFieldValues = new Dictionary<string, string>();

		public int ID {
			get { return id; }
		}
		public int ParentID { get; set; }
		/// <summary>
		/// The project's identifier when set by the add-in, its numeric id when read from Redmine.
		/// </summary>
		public string Project { get; set; }
		public string Subject { get; set; }
		public string Description { get; set; }
		public string Assignee { get; set; }
		public string StartDate { get; set; }
		public string DueDate { get; set; }
		public string FixedVersion { get; set; }
		public string EstimatedHours { get; set; }
		public string Status {
			get { return status; }
		}
		public int DoneRatio { get; set; }
		public double EstimatedHoursNumber {
			get {
				double hours = 0;
				double.TryParse(EstimatedHours, NumberStyles.Float, CultureInfo.InvariantCulture, out hours);
				return hours;
			}
		}
		public double SpentHoursNumber {
			get { return spentHours; }
		}

		public void Get(int id) {
			XmlNode issue = RedmineClient.Send(HttpMethod.Get, "issues/" + id + ".xml?include=relations,attachments", null).SelectSingleNode("issue");
			this.id = int.Parse(Text(issue, "id"));
			ParentID = Text(issue, "parent/@id") == null ? 0 : int.Parse(Text(issue, "parent/@id"));
			Project = Text(issue, "project/@id");
			Subject = Text(issue, "subject");
			Description = Text(issue, "description");
			status = Text(issue, "status/@name");
			Assignee = Text(issue, "assigned_to/@name");
			StartDate = Text(issue, "start_date");
			DueDate = Text(issue, "due_date");
			FixedVersion = Text(issue, "fixed_version/@name");
			EstimatedHours = Text(issue, "estimated_hours");
			DoneRatio = int.Parse(Text(issue, "done_ratio"));
			spentHours = double.Parse(Text(issue, "spent_hours") ?? "0", CultureInfo.InvariantCulture);
			customFieldIds.Clear();
			customFieldValues.Clear();
			foreach (XmlNode field in issue.SelectNodes("custom_fields/custom_field")) {
				customFieldIds[Text(field, "@name")] = Text(field, "@id");
				customFieldValues[Text(field, "@id")] = field.InnerText;
			}
			relations.Clear();
			foreach (XmlNode node in issue.SelectNodes("relations/relation")) {
				Relation relation = new Relation();
				relation.IssueID = int.Parse(Text(node, "@issue_id"));
				relation.IssueToID = int.Parse(Text(node, "@issue_to_id"));
				relations.Add(relation);
			}
			attachments.Clear();
			foreach (XmlNode node in issue.SelectNodes("attachments/attachment")) {
				Attachment attachment = new Attachment();
				attachment.id = int.Parse(Text(node, "id"));
				attachment.Filename = Text(node, "filename");
				attachment.Description = Text(node, "description");
				attachment.ContentType = Text(node, "content_type");
				attachments.Add(attachment);
			}
		}

		/// <summary>
		/// After the POST the issue is read again, so it holds what Redmine answered.
		/// </summary>
		public void Create() {
			Get(int.Parse(Text(Send(HttpMethod.Post, "issues.xml"), "issue/id")));
		}

		public void Update() {
			Send(HttpMethod.Put, "issues/" + id + ".xml");
			Get(id);
		}

		public string GetCustomFieldValue(string name) {
			string fieldId;
			string value = null;
			if (customFieldIds.TryGetValue(name, out fieldId)) {
				customFieldValues.TryGetValue(fieldId, out value);
			}
			return value;
		}

		public void SetCustomFieldValue(string name, string value) {
			if (!SetCustomFieldValueIfExists(name, value)) {
				throw new Exception("Redmine has no custom field " + name);
			}
		}

		/// <summary>
		/// The field is looked up among the issue's own, else among all of Redmine's.
		/// </summary>
		public bool SetCustomFieldValueIfExists(string name, string value) {
			string fieldId;
			if (!customFieldIds.TryGetValue(name, out fieldId)) {
				fieldId = FindId("custom_fields.xml", "//custom_field", name);
				if (fieldId == null) {
					return false;
				}
				customFieldIds[name] = fieldId;
			}
			customFieldValues[fieldId] = value;
			return true;
		}

		public List<Relation> GetRelations() {
			return relations;
		}

		public List<Attachment> GetAttachments() {
			return attachments;
		}

		/// <summary>
		/// Sends the issue; names become the ids Redmine wants. Attachments holding data are
		/// uploaded, and one that was already on the issue is deleted afterwards, so the upload
		/// replaces it.
		/// </summary>
		XmlDocument Send(HttpMethod method, string path) {
			XmlDocument doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("issue"));
			Add(root, "project_id", Project);
			Add(root, "subject", Subject);
			Add(root, "description", Description);
			Add(root, "start_date", StartDate);
			Add(root, "due_date", DueDate);
			Add(root, "estimated_hours", EstimatedHours);
			Add(root, "done_ratio", DoneRatio.ToString());
			if (ParentID != 0) {
				Add(root, "parent_issue_id", ParentID.ToString());
			}
			if (!string.IsNullOrEmpty(Assignee)) {
				Add(root, "assigned_to_id", RequireId("projects/" + Project + "/memberships.xml", "//membership/user", Assignee));
			}
			if (!string.IsNullOrEmpty(FixedVersion)) {
				Add(root, "fixed_version_id", RequireId("projects/" + Project + "/versions.xml", "//version", FixedVersion));
			}
			XmlElement fields = Add(root, "custom_fields", "");
			fields.SetAttribute("type", "array");
			foreach (KeyValuePair<string, string> item in customFieldValues) {
				XmlElement field = Add(fields, "custom_field", "");
				field.SetAttribute("id", item.Key);
				Add(field, "value", item.Value);
			}
			XmlElement uploads = Add(root, "uploads", "");
			uploads.SetAttribute("type", "array");
			List<Attachment> replaced = new List<Attachment>();
			foreach (Attachment attachment in attachments) {
				if (attachment.data != null) {
					ByteArrayContent content = new ByteArrayContent(attachment.data);
					content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
					attachment.token = Text(RedmineClient.Send(HttpMethod.Post, "uploads.xml?filename=" + Uri.EscapeDataString(attachment.Filename), content), "upload/token");
					XmlElement upload = Add(uploads, "upload", "");
					Add(upload, "token", attachment.token);
					Add(upload, "filename", attachment.Filename);
					Add(upload, "description", attachment.Description);
					Add(upload, "content_type", attachment.ContentType);
					if (attachment.id != 0) {
						replaced.Add(attachment);
					}
				}
			}
			XmlDocument answer = RedmineClient.Send(method, path, new StringContent(doc.OuterXml, Encoding.UTF8, "application/xml"));
			foreach (Attachment attachment in replaced) {
				RedmineClient.Send(HttpMethod.Delete, "attachments/" + attachment.id + ".xml", null);
			}
			return answer;
		}

		static XmlElement Add(XmlElement parent, string name, string value) {
			XmlElement element = null;
			if (value != null) {
				element = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
				element.InnerText = value;
			}
			return element;
		}

		/// <summary>
		/// The node's text, or null where Redmine leaves it out or empty.
		/// </summary>
		static string Text(XmlNode node, string xpath) {
			XmlNode found = node.SelectSingleNode(xpath);
			if (found == null || found.InnerText.Length == 0) {
				return null;
			}
			return found.InnerText;
		}

		/// <summary>
		/// The id of the item named so in a Redmine list, or null.
		/// </summary>
		static string FindId(string path, string xpath, string name) {
			foreach (XmlNode node in RedmineClient.Send(HttpMethod.Get, path, null).SelectNodes(xpath)) {
				if (Text(node, "name|@name") == name) {
					return Text(node, "id|@id");
				}
			}
			return null;
		}

		static string RequireId(string path, string xpath, string name) {
			string found = FindId(path, xpath, name);
			if (found == null) {
				throw new Exception(string.Format("Redmine has no {0} in {1}", name, path));
			}
			return found;
		}
	}

	public class Relation {
		public int IssueID;
		public int IssueToID;
	}

	public class Attachment {
		internal int id;
		public string Filename;
		public string Description;
		public string ContentType;
		public string token;
		public byte[] data;
	}
}
