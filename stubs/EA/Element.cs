// Stand-in for the EA host's automation interface (the host program is not rebuilt): an element
// and the items it holds. The properties are the ones mapping rules reach by name.
using System;
using System.IO;

namespace EA {
	public class Element {
		string linkedDocument = "";
		public int ElementID { get; private set; }
		public int PackageID { get; set; }
		public int ParentID { get; set; }
		public string Name { get; set; }
		public string Notes { get; set; }
		public string Tag { get; set; }
		public string StereoType { get; set; }
		public string StereotypeEx { get; set; }
		public Collection TaggedValues;
		public Collection Connectors;
		public Collection Resources;
		public Collection Diagrams;

		internal Element(Repository repository, int packageId, string name) {
			ElementID = repository.NextId();
			PackageID = packageId;
			Name = name;
			Notes = "";
			Tag = "";
			StereoType = "";
			StereotypeEx = "";
			repository.AllElements.Add(this);
			TaggedValues = new Collection(delegate(string tagName, string type) {
				TaggedValue tv = new TaggedValue();
				tv.Name = tagName;
				return tv;
			});
			Connectors = new Collection(delegate(string connectorName, string type) {
				Connector connector = new Connector();
				connector.ConnectorID = repository.NextId();
				connector.Type = type;
				repository.AllConnectors.Add(connector);
				return connector;
			});
			// The element's connectors are those with this element at either end.
			Connectors.Refresher = delegate() {
				Connectors.Items.Clear();
				foreach (Connector connector in repository.AllConnectors) {
					if (connector.ClientID == ElementID || connector.SupplierID == ElementID) {
						Connectors.Items.Add(connector);
					}
				}
			};
			Resources = new Collection(delegate(string resourceName, string type) {
				Resource resource = new Resource();
				resource.Name = resourceName;
				return resource;
			});
			Diagrams = new Collection(delegate(string diagramName, string type) {
				Diagram diagram = new Diagram();
				diagram.Name = diagramName;
				diagram.DiagramGUID = Guid.NewGuid().ToString("B");
				return diagram;
			});
		}

		/// <summary>
		/// This does nothing here, so changes live only in memory. In EA, Update saves the
		/// element's changes to the repository and returns a bool.
		/// </summary>
		public void Update() {
		}

		/// <summary>
		/// The host's part gives the element a linked document (RTF text).
		/// </summary>
		public void SetLinkedDocument(string rtf) {
			linkedDocument = rtf;
		}

		public string GetLinkedDocument() {
			return linkedDocument;
		}

		public bool SaveLinkedDocument(string fileName) {
			File.WriteAllText(fileName, linkedDocument);
			return true;
		}
	}

	public class TaggedValue {
		public string Name { get; set; }
		public string Value { get; set; } = "";
		public string Notes { get; set; } = "";

		/// <summary>
		/// Also empty here, whereas in EA it saves the tagged value and returns a bool.
		/// </summary>
		public void Update() {
		}
	}

	public class Connector {
		public int ConnectorID { get; internal set; }
		public int ClientID { get; set; }
		public int SupplierID { get; set; }
		public string Type { get; set; }
		public string Direction { get; set; }

		public void Update() {
		}
	}

	public class Resource {
		public string Name { get; set; }
		public string Role { get; set; }
		public DateTime DateStart { get; set; }
		public DateTime DateEnd { get; set; }
		public int PercentComplete { get; set; }
		public int ExpectedHours { get; set; }
		public int ActualHours { get; set; }
		public int Time { get; set; }

		public void Update() {
		}
	}

	public class Diagram {
		public string Name { get; set; }
		public string Notes { get; set; } = "";
		public string DiagramGUID { get; set; }
	}
}
