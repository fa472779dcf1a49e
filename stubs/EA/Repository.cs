// Stand-in for the EA host's automation interface (the host program is not rebuilt): a plain
// in-memory repository, which the host's part fills and selects in.
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace EA {
	public class Repository {
		internal List<Element> AllElements = new List<Element>();
		internal List<Package> AllPackages = new List<Package>();
		internal List<Connector> AllConnectors = new List<Connector>();
		int lastId;
		object contextObject;
		public Collection Models;

		public Repository() {
			Models = new Collection(delegate(string name, string type) {
				return new Package(this, name);
			});
		}

		internal int NextId() {
			return ++lastId;
		}

		/// <summary>
		/// The host's part selects an element or a package, as a user would in the project browser.
		/// </summary>
		public void SetContextObject(object selected) {
			contextObject = selected;
		}

		public object GetContextObject() {
			return contextObject;
		}

		public Element GetElementByID(int id) {
			return AllElements.Find(delegate(Element element) {
				return element.ElementID == id;
			});
		}

		public Package GetPackageByID(int id) {
			return AllPackages.Find(delegate(Package package) {
				return package.PackageID == id;
			});
		}

		/// <summary>
		/// No SQL engine: answers the add-in's one query, each object's value of the tagged value
		/// named by the query's quoted literal, in the host's XML.
		/// </summary>
		public string SQLQuery(string sql) {
			string property = Regex.Match(sql, "'([^']*)'").Groups[1].Value;
			StringBuilder rows = new StringBuilder();
			foreach (Element element in AllElements) {
				TaggedValue tv = (TaggedValue)element.TaggedValues.GetByName(property);
				if (tv != null) {
					rows.AppendFormat("<Row><Object_ID>{0}</Object_ID><Value>{1}</Value></Row>", element.ElementID, SecurityElement.Escape(tv.Value));
				}
			}
			return "<EADATA><Dataset_0><Data>" + rows + "</Data></Dataset_0></EADATA>";
		}

		public void WriteOutput(string tab, string text, int id) {
			Console.WriteLine(text);
		}

		public Project GetProjectInterface() {
			return new Project();
		}

		public int IsTabOpen(string name) {
			return 0;
		}

		public void RemoveTab(string name) {
		}

		public void AdviseConnectorChange(int connectorId) {
		}

		public void AdviseElementChange(int elementId) {
		}
	}

	public class Project {
		/// <summary>
		/// The renderer's stand-in: writes a blank 1x1 PNG.
		/// </summary>
		public bool PutDiagramImageToFile(string diagramGuid, string fileName, int type) {
			System.IO.File.WriteAllBytes(fileName, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg=="));
			return true;
		}
	}
}
