/*
 * Reads and writes fields of one repository element for the rule engine. GetField returns a value
 * by field name and ApplyField stores one. ApplyResource fills a resource entry, and
 * GetAttachments exports diagrams or the linked document to temp files. Field names may carry an
 * argument as Name("arg"), which selects a tagged value, a connector type or a regex whose first
 * group trims the value. Parent and relationship values are Redmine issue ids, translated to
 * element ids through a map built from every element's RedmineID tagged value. The package
 * resolver is created on first use and kept for the adapter's lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace IntegRedmineProject {
	class ElementAdapter {
		internal EA.Repository repository;
		internal EA.Element element;
		internal RepositoryHelper helper;
		internal PackageResolver packageResolver;

		/// <summary>
		/// The tagged value collection is refreshed once up front; the TaggedValue lookups below do
		/// not refresh it again.
		/// </summary>
		internal ElementAdapter(EA.Repository repository, EA.Element element, RepositoryHelper helper) {
			this.repository = repository;
			this.element = element;
			element.TaggedValues.Refresh();
			this.helper = helper;
		}

		/// <summary>
		/// Returns true only when the Relationships case adds a connector, even when other cases
		/// change the element. Only the tagged value, ParentID and connector cases call Update
		/// here.
		/// </summary>
		internal bool ApplyField(string name, string value) {
			bool changed = false;
			// TaggedValue("Owner") splits into the name TaggedValue and the property Owner, with
			// the optional quotes dropped. A name without parentheses keeps property null.
			Match m = Regex.Match(name, "^([a-zA-Z]+)\\(\"?(.+?)\"?\\)$", RegexOptions.Singleline);
			string property = null;
			if (m.Success) {
				name = m.Groups[1].Value;
				property = m.Groups[2].Value;
			}

			switch (name) {
				case "TaggedValue": {
					EA.TaggedValue tv = (EA.TaggedValue)element.TaggedValues.GetByName(property);
					if (tv == null) {
						tv = (EA.TaggedValue)element.TaggedValues.AddNew(property, "TaggedValue");
					}
					// An existing memo tag keeps its "<memo>" marker and takes the text in Notes.
					if (tv.Value == "<memo>") {
						tv.Notes = value;
					} else {
						tv.Value = value;
					}
					tv.Update();
					break;
				}
				case "TaggedValueMemo": {
					EA.TaggedValue tv = (EA.TaggedValue)element.TaggedValues.GetByName(property);
					if (tv == null) {
						tv = (EA.TaggedValue)element.TaggedValues.AddNew(property, "TaggedValue");
					}
					tv.Value = "<memo>";
					tv.Notes = value;
					tv.Update();
					break;
				}
				// value is a Redmine parent id, and 0 leaves the parent as it is. A non-numeric
				// value makes int.Parse throw.
				case "ParentID": {
					int parentId = int.Parse(value);
					if (parentId != 0) {
						Dictionary<int, int> ids = GetRedmineIdMap();
						if (ids.ContainsKey(parentId)) {
							element.ParentID = ids[parentId];
							element.Update();
						} else {
							string redmineId = "";
							element.TaggedValues.Refresh();
							EA.TaggedValue tv = (EA.TaggedValue)element.TaggedValues.GetByName("RedmineID");
							if (tv != null) {
								redmineId = tv.Value;
							}
							RepositoryHelper.WriteOutput(repository, string.Format(Resource1.ERROR_PARENT_NOT_FOUND, parentId, redmineId));
						}
					}
					break;
				}
				case "Relationships": {
					// The list is split, deduplicated and sorted, so "12,15,12," gives 12 and 15.
					// Because each id appears once, a target is connected only once, even though
					// linked is not extended below.
					string[] values = value.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
					List<int> issueIds = new List<int>();
					for (int i = 0; i < values.Length; i++) {
						int issueId = int.Parse(values[i]);
						if (!issueIds.Contains(issueId)) {
							issueIds.Add(issueId);
						}
					}
					issueIds.Sort();
					if (issueIds.Count != 0) {
						Dictionary<int, int> ids = GetRedmineIdMap();
						List<int> linked = new List<int>();
						// linked collects the elements already connected in either direction, so
						// an existing connector of any type blocks a new one.
						element.Connectors.Refresh();
						for (int i = 0; i < element.Connectors.Count; i++) {
							EA.Connector connector = (EA.Connector)element.Connectors.GetAt((short)i);
							if (connector.ClientID == element.ElementID && !linked.Contains(connector.SupplierID)) {
								linked.Add(connector.SupplierID);
							}
							if (connector.SupplierID == element.ElementID && !linked.Contains(connector.ClientID)) {
								linked.Add(connector.ClientID);
							}
						}
						for (int i = 0; i < issueIds.Count; i++) {
							if (ids.ContainsKey(issueIds[i])) {
								int targetId = ids[issueIds[i]];
								if (!linked.Contains(targetId)) {
									EA.Connector connector = (EA.Connector)element.Connectors.AddNew("", property);
									// property is the connector type. Association gets no
									// direction, and other types point from this element to the
									// target.
									if (property == "Association") {
										connector.Direction = "Unspecified";
									} else {
										connector.Direction = "Source -> Destination";
									}
									connector.ClientID = element.ElementID;
									connector.SupplierID = targetId;
									connector.Update();
									repository.AdviseConnectorChange(connector.ConnectorID);
									changed = true;
								}
							}
						}
					}
					break;
				}
				case "Keywords":
					element.Tag = value;
					break;
				case "Notes": {
					string notes = value;
					// & is escaped first so that the entities made by the next two lines are not
					// escaped again: "a<b & c" becomes "a&lt;b &amp; c".
					if (notes != null) {
						notes = notes.Replace("&", "&amp;");
						notes = notes.Replace("<", "&lt;");
						notes = notes.Replace(">", "&gt;");
					}
					element.Notes = notes;
					break;
				}
				case "Notes_HTML":
					element.Notes = value;
					break;
				default:
					try {
						// Any other name is set as a property by reflection, and any failure
						// becomes one error naming the attribute. StereoType also updates
						// StereotypeEx.
						element.GetType().InvokeMember(name, BindingFlags.SetProperty, null, element, new object[] {value});
					} catch {
						throw new Exception(string.Format(Resource1.ERROR_EA_ATTR_FAILED, name));
					}
					if (name == "StereoType") {
						element.StereotypeEx = value;
					}
					break;
			}

			return changed;
		}

		/// <summary>
		/// A null assignment does nothing. The resource with the same Role is updated, or a new one
		/// with Time 0 is added, so repeated runs keep one entry per role.
		/// </summary>
		internal void ApplyResource(ResourceAssignment assignment) {
			if (assignment != null) {
				EA.Resource resource = null;
				element.Resources.Refresh();
				for (short i = 0; i < element.Resources.Count; i++) {
					resource = (EA.Resource)element.Resources.GetAt(i);
					if (resource.Role == assignment.Role) {
						break;
					}
					// Reset on each miss, so resource is null after the loop when no role matched.
					resource = null;
				}
				if (resource == null) {
					resource = (EA.Resource)element.Resources.AddNew("", "Resource");
					resource.Time = 0;
				}
				resource.Role = assignment.Role;
				resource.Name = assignment.Assignee;
				resource.DateStart = assignment.StartDate;
				resource.DateEnd = assignment.DueDate;
				resource.PercentComplete = assignment.PercentDone;
				resource.ExpectedHours = assignment.EstimatedHours;
				resource.ActualHours = assignment.SpentHours;
				resource.Update();
			}
		}

		internal string GetField(string name) {
			Match m = Regex.Match(name, "^([a-zA-Z]+)\\(\"?(.+?)\"?\\)$", RegexOptions.Singleline);
			string property = null;
			if (m.Success) {
				name = m.Groups[1].Value;
				property = m.Groups[2].Value;
			}

			// A Package:: name never matches the pattern above, because ':' is not a letter. So
			// property is null here, and the text after the 9-character prefix goes to the
			// resolver as written.
			if (name.StartsWith("Package::")) {
				name = name.Substring(9);
				if (packageResolver == null) {
					packageResolver = new PackageResolver(repository, element.PackageID);
				}
				return packageResolver.Resolve(name, property);
			}

			string value = "";
			switch (name) {
				case "TaggedValue":
				// Both names read alike: memo tags return Notes, other tags return Value, and a
				// missing tag returns "". The argument is the tag name, so the early return skips
				// the pattern step below.
				case "TaggedValueMemo": {
					EA.TaggedValue tv = (EA.TaggedValue)element.TaggedValues.GetByName(property);
					if (tv != null) {
						if (tv.Value == "<memo>") {
							value = tv.Notes;
						} else {
							value = tv.Value;
						}
					}
					return value;
				}
				case "ParentID":
					// Only a parent that is a target element with a non-empty RedmineID tag yields
					// a value, and a non-numeric tag gives "0". Otherwise the result is "".
					if (element.ParentID != 0) {
						EA.Element parent = repository.GetElementByID(element.ParentID);
						if (helper.IsTargetElement(parent)) {
							int parentId = 0;
							EA.TaggedValue tv = (EA.TaggedValue)parent.TaggedValues.GetByName("RedmineID");
							if (tv != null && tv.Value.Length != 0) {
								int.TryParse(tv.Value, out parentId);
								return parentId.ToString();
							}
						}
					}
					break;
				case "RelationshipIDsString": {
					// The argument is prefix/type: RelationshipIDsString("Related:/Dependency")
					// lists only Dependency connectors, and with no '/' every connector counts.
					// Connected elements with RedmineID 7 and 9 give "Related:#7\r\n#9\r\n"; none
					// gives "".
					string[] parts = property.Split(new char[] {'/'});
					string ids = "";
					element.Connectors.Refresh();
					for (short i = 0; i < element.Connectors.Count; i++) {
						EA.Connector connector = (EA.Connector)element.Connectors.GetAt(i);
						if (parts.Length < 2 || connector.Type == parts[1]) {
							int otherId = connector.ClientID;
							if (otherId == element.ElementID) {
								otherId = connector.SupplierID;
							}
							EA.Element other = repository.GetElementByID(otherId);
							if (other != null) {
								other.TaggedValues.Refresh();
								EA.TaggedValue tv = (EA.TaggedValue)other.TaggedValues.GetByName("RedmineID");
								if (tv != null) {
									ids = ids + "#" + tv.Value + "\r\n";
								}
							}
						}
					}
					if (ids.Length != 0) {
						value = parts[0].Trim('"') + ids;
					}
					return value;
				}
				case "Keywords":
					value = element.Tag;
					break;
				case "Notes":
					value = element.Notes;
					// Reverses the escaping in ApplyField. &amp; goes last so that a stored
					// "&amp;lt;" comes back as the literal "&lt;".
					value = value.Replace("&lt;", "<");
					value = value.Replace("&gt;", ">");
					value = value.Replace("&amp;", "&");
					break;
				case "Notes_HTML":
					value = element.Notes;
					break;
				default:
					try {
						value = element.GetType().InvokeMember(name, BindingFlags.GetProperty, null, element, null).ToString();
					} catch {
						throw new Exception(string.Format(Resource1.ERROR_EA_ATTRIB_NOT_FOUND, name));
					}
					break;
			}

			// For the remaining names the argument is a regex whose group 1 replaces the value. No
			// match keeps the whole value, and a pattern without a group gives "". Example:
			// Notes("Summary: (.*)") on "Summary: x" gives "x".
			if (property != null) {
				Match m2 = Regex.Match(value, property, RegexOptions.Singleline);
				if (m2.Success) {
					value = m2.Groups[1].Value;
				}
			}
			return value;
		}

		/// <summary>
		/// Returns null when the name is neither of these two or there is nothing to export. Each
		/// entry owns a temp file that WriteAttachment reads and deletes.
		/// </summary>
		internal List<AttachmentData> GetAttachments(string name) {
			switch (name) {
				case "ChildDiagramsImageFile": {
					List<AttachmentData> list = new List<AttachmentData>();
					EA.Project project = repository.GetProjectInterface();
					element.Diagrams.Refresh();
					for (short i = 0; i < element.Diagrams.Count; i++) {
						AttachmentData data = new AttachmentData();
						// The temp path gets a .png extension. The file GetTempFileName created under its
						// original name is removed.
						string tempName = Path.GetTempFileName();
						data.TempPath = Path.ChangeExtension(tempName, "png");
						File.Delete(tempName);
						data.ContentType = "image/png";
						EA.Diagram diagram = (EA.Diagram)element.Diagrams.GetAt(i);
						// The tab is closed after the export only if IsTabOpen gave 0 before it,
						// so a diagram that was already open stays open.
						int tabOpen = repository.IsTabOpen(diagram.Name);
						project.PutDiagramImageToFile(diagram.DiagramGUID, data.TempPath, 1);
						if (tabOpen == 0) {
							repository.RemoveTab(diagram.Name);
						}
						data.FileName = diagram.Name + ".png";
						data.Description = diagram.Notes;
						list.Add(data);
					}
					if (list.Count != 0) {
						return list;
					}
					break;
				}
				case "LinkedDocumentFile":
					// An element with no linked document yields null rather than an empty list.
					if (element.GetLinkedDocument().Length != 0) {
						AttachmentData data = new AttachmentData();
						string tempName = Path.GetTempFileName();
						data.TempPath = Path.ChangeExtension(tempName, "rtf");
						File.Delete(tempName);
						data.ContentType = "application/rtf";
						if (element.SaveLinkedDocument(data.TempPath)) {
							data.FileName = Resource1.LINKED_DOCUMENT_FILE_NAME;
							data.Description = "";
						}
						List<AttachmentData> list = new List<AttachmentData>();
						list.Add(data);
						return list;
					}
					break;
			}
			return null;
		}

		/// <summary>
		/// Maps Redmine id to element id by querying the whole repository on every call. Rows with
		/// a missing, zero or non-numeric side are skipped, and when two elements share a RedmineID
		/// the later row wins.
		/// </summary>
		private Dictionary<int, int> GetRedmineIdMap() {
			string xml = repository.SQLQuery("select t_object.Object_ID, [Value] from t_object, t_objectproperties where t_object.Object_ID = t_objectproperties.Object_ID and t_objectproperties.Property = 'RedmineID'");
			XmlDocument doc = new XmlDocument();
			// No external resources are resolved while the query result is loaded.
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			XmlNodeList rows = doc.SelectNodes("//Row");
			Dictionary<int, int> ids = new Dictionary<int, int>();
			foreach (XmlNode row in rows) {
				XmlNode objectNode = RepositoryHelper.GetChildNode(row, "Object_ID");
				XmlNode valueNode = RepositoryHelper.GetChildNode(row, "value");
				if (objectNode != null && valueNode != null) {
					int redmineId = 0;
					int objectId = 0;
					int.TryParse(valueNode.Value, out redmineId);
					int.TryParse(objectNode.Value, out objectId);
					if (redmineId != 0 && objectId != 0) {
						ids[redmineId] = objectId;
					}
				}
			}
			return ids;
		}
	}
}
