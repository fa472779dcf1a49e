using System;
using System.Xml;

namespace IntegRedmineProject {
	class RepositoryHelper {
		/// <summary>
		/// A target element carries a RedmineID tagged value, which may still be empty.
		/// </summary>
		internal bool IsTargetElement(EA.Element element) {
			element.TaggedValues.Refresh();
			return element.TaggedValues.GetByName("RedmineID") != null;
		}

		internal static void WriteOutput(EA.Repository repository, string message) {
			repository.WriteOutput("System", message, 0);
		}

		/// <summary>
		/// The text node inside row's child element of that name, the name compared ignoring case,
		/// or null.
		/// </summary>
		internal static XmlNode GetChildNode(XmlNode row, string name) {
			foreach (XmlNode child in row.ChildNodes) {
				if (string.Compare(child.Name, name, StringComparison.OrdinalIgnoreCase) == 0) {
					return child.FirstChild;
				}
			}
			return null;
		}
	}
}
