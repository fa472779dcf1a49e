// The host's part and no more: builds a small model in the EA stand-in, connects the add-in,
// clicks its menu items on the package and prints what the elements hold.
using System;
using IntegRedmineProject;

class Program {
	/// <summary>
	/// Each element gets an empty RedmineID tagged value, which is what makes it a target when the
	/// menu acts on the whole package.
	/// </summary>
	static EA.Element AddElement(EA.Package package, string name, string notes) {
		EA.Element element = (EA.Element)package.Elements.AddNew(name, "Requirement");
		element.Notes = notes;
		element.TaggedValues.AddNew("RedmineID", "TaggedValue");
		return element;
	}

	static void Main() {
		EA.Repository repository = new EA.Repository();
		// The RedmineProject tagged value goes on the package's own element, where package-level
		// tagged values are read from.
		EA.Package package = (EA.Package)repository.Models.AddNew("Example", "Package");
		((EA.TaggedValue)package.Element.TaggedValues.AddNew("RedmineProject", "TaggedValue")).Value = "demo";
		EA.Element first = AddElement(package, "First requirement", "The <b>first</b> element.");
		first.Diagrams.AddNew("Overview", "Logical");
		first.SetLinkedDocument("{\\rtf1 Linked document of the first requirement.}");
		EA.Element second = AddElement(package, "Second requirement", "Nested under the first.");
		second.ParentID = first.ElementID;

		AddIn addIn = new AddIn();
		addIn.EA_Connect(repository);
		// With the package selected, each click acts on every element in it that has a RedmineID
		// tag, here both.
		repository.SetContextObject(package);
		// An empty menu name yields the header string, and passing that back yields the item
		// names.
		string menu = (string)addIn.EA_GetMenuItems(repository, "TreeView", "");
		foreach (string item in (string[])addIn.EA_GetMenuItems(repository, "TreeView", menu)) {
			bool isEnabled = true;
			bool isChecked = false;
			addIn.EA_GetMenuState(repository, "TreeView", menu, item, ref isEnabled, ref isChecked);
			Console.WriteLine("{0}: {1}", item, isEnabled ? "enabled" : "disabled");
		}
		// Import skips elements whose RedmineID is still empty, so Export runs first to create the
		// issues and fill the ids.
		addIn.EA_MenuClick(repository, "TreeView", menu, "Export to Redmine");
		addIn.EA_MenuClick(repository, "TreeView", menu, "Import from Redmine");

		foreach (EA.Element element in new EA.Element[] {first, second}) {
			Console.WriteLine("{0}: RedmineID {1}, Status {2}, parent element {3}, notes \"{4}\"", element.Name,
				((EA.TaggedValue)element.TaggedValues.GetByName("RedmineID")).Value,
				((EA.TaggedValue)element.TaggedValues.GetByName("Status")).Value, element.ParentID, element.Notes);
		}
	}
}
