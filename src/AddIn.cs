/*
 * Answers the host's calls for a Redmine submenu with three items: import, export and mapping-file
 * conversion. EA_Connect loads rules from Mapping.txt into an IssueSynchronizer. If loading
 * throws, the error goes to the output and the field keeps its earlier value, which is null on a
 * first connect, so import and export then report disabled. EA_MenuClick collects the selected
 * element, or every element of the selected package that has a RedmineID tag. It then runs Import
 * or Export on each element in its own try block, so one failure does not stop the rest.
 * Conversion rewrites Mapping.txt and swaps in the rules it just loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace IntegRedmineProject {
	/// <summary>
	/// The class the host calls: the Redmine menu and its three jobs.
	/// </summary>
	public class AddIn {
		/// <summary>
		/// The leading dash makes this a submenu header for the host. EA_GetMenuItems returns it
		/// for the top level, and returns the three items when the host calls back with this name.
		/// </summary>
		const string MenuHeader = "-Redmine";
		const string MenuImport = "Import from Redmine";
		const string MenuExport = "Export to Redmine";
		const string MenuConvert = "Convert Mapping File";
		IssueSynchronizer synchronizer;
		RepositoryHelper helper = new RepositoryHelper();

		/// <summary>
		/// Mapping.txt beside the add-in's assembly.
		/// </summary>
		string MappingPath {
			get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Mapping.txt"); }
		}

		public string EA_Connect(EA.Repository repository) {
			try {
				// Rules load into a local first, so a file that fails to load leaves the earlier
				// synchronizer in place rather than a half-filled one.
				IssueSynchronizer loaded = new IssueSynchronizer();
				loaded.LoadRules(File.ReadAllText(MappingPath));
				synchronizer = loaded;
			} catch (Exception ex) {
				RepositoryHelper.WriteOutput(repository, ex.Message);
			}
			return "";
		}

		public object EA_GetMenuItems(EA.Repository repository, string location, string menuName) {
			if (menuName == "") {
				return MenuHeader;
			}
			if (menuName == MenuHeader) {
				return new string[] {MenuImport, MenuExport, MenuConvert};
			}
			// Any other menu name gets an empty string, so the host shows no further items.
			return "";
		}

		public void EA_GetMenuState(EA.Repository repository, string location, string menuName, string itemName, ref bool isEnabled, ref bool isChecked) {
			List<LinkStyle> styles = new List<LinkStyle>(new LinkStyle[] {LinkStyle.Element, LinkStyle.Connector, LinkStyle.ConnectorEnd});
			// Import needs a rule whose direction is ToLeft or Both, and Export needs ToRight or
			// Both, among the three link styles. Convert Mapping File is not touched here and
			// keeps whatever isEnabled the host passed in.
			if (itemName == MenuImport) {
				isEnabled = synchronizer != null && synchronizer.HasMatchingRule(new List<LinkDirection>(new LinkDirection[] {LinkDirection.ToLeft, LinkDirection.Both}), styles);
			} else if (itemName == MenuExport) {
				isEnabled = synchronizer != null && synchronizer.HasMatchingRule(new List<LinkDirection>(new LinkDirection[] {LinkDirection.ToRight, LinkDirection.Both}), styles);
			}
		}

		/// <summary>
		/// Acts on the selected element, or on each target element of the selected package. An
		/// element that fails is reported and the next one goes on.
		/// </summary>
		public void EA_MenuClick(EA.Repository repository, string location, string menuName, string itemName) {
			// Conversion depends on neither the selection nor loaded rules, so it returns before
			// any element list is built.
			if (itemName == MenuConvert) {
				ConvertMapping(repository);
				return;
			}
			List<EA.Element> elements = new List<EA.Element>();
			object selected = repository.GetContextObject();
			// A selected element is acted on even without a RedmineID tag. Only a package's
			// members are filtered through IsTargetElement. Any other selection leaves the list
			// empty and nothing happens.
			if (selected is EA.Element) {
				elements.Add((EA.Element)selected);
			} else if (selected is EA.Package) {
				EA.Collection packageElements = ((EA.Package)selected).Elements;
				for (short i = 0; i < packageElements.Count; i++) {
					EA.Element element = (EA.Element)packageElements.GetAt(i);
					if (helper.IsTargetElement(element)) {
						elements.Add(element);
					}
				}
			}
			// An exception is written out prefixed with the element's name and the loop moves on;
			// the tests check this with an issue id that does not exist.
			foreach (EA.Element element in elements) {
				try {
					if (itemName == MenuImport) {
						Import(repository, element);
					} else if (itemName == MenuExport) {
						Export(repository, element);
					}
				} catch (Exception ex) {
					RepositoryHelper.WriteOutput(repository, string.Format("{0}: {1}", element.Name, ex.Message));
				}
			}
		}

		void Import(EA.Repository repository, EA.Element element) {
			ElementAdapter adapter = new ElementAdapter(repository, element, helper);
			string redmineId = adapter.GetField("TaggedValue(RedmineID)");
			// An empty RedmineID means the element has no issue yet, so there is nothing to read.
			if (redmineId.Length == 0) {
				RepositoryHelper.WriteOutput(repository, string.Format("{0}: no RedmineID, skipped.", element.Name));
				return;
			}
			RedmineIssue issue = new RedmineIssue();
			// A RedmineID that is not a number makes int.Parse throw, and EA_MenuClick reports
			// that for this element.
			issue.Load(int.Parse(redmineId));
			// The element is always updated. The host is asked to refresh it only when
			// ProcessIssue reports a change.
			bool changed = synchronizer.ProcessIssue(issue, adapter, LinkStyle.ConnectorEnd, ImportKinds());
			synchronizer.PushResources(issue, adapter);
			element.Update();
			if (changed) {
				repository.AdviseElementChange(element.ElementID);
			}
		}

		/// <summary>
		/// Creates the issue when the element has no RedmineID and reads back what Redmine gave,
		/// else updates it.
		/// </summary>
		void Export(EA.Repository repository, EA.Element element) {
			ElementAdapter adapter = new ElementAdapter(repository, element, helper);
			string redmineId = adapter.GetField("TaggedValue(RedmineID)");
			// Export maps element, name and parent fields but not relations, which only
			// ImportKinds adds.
			List<FieldKind> kinds = new List<FieldKind>(new FieldKind[] {FieldKind.Element, FieldKind.Name, FieldKind.Parent});
			RedmineIssue issue = new RedmineIssue();
			// New issue: the mapped fields go across with LinkStyle.Connector, the issue is
			// created and its id is stored in RedmineID. The issue is then read back into the
			// element, so values Redmine fills in, such as the status the tests check, reach the
			// element.
			if (redmineId.Length == 0) {
				synchronizer.ProcessElement(adapter, issue, LinkStyle.Connector, kinds);
				synchronizer.PushAttachments(adapter, issue);
				issue.Create();
				adapter.ApplyField("TaggedValue(RedmineID)", issue.Id.ToString());
				synchronizer.ProcessIssue(issue, adapter, LinkStyle.Connector, ImportKinds());
			} else {
				issue.Load(int.Parse(redmineId));
				synchronizer.ProcessElement(adapter, issue, LinkStyle.ConnectorEnd, kinds);
				synchronizer.PushAttachments(adapter, issue);
				issue.Save();
			}
			element.Update();
		}

		/// <summary>
		/// Export's kinds plus Relation, built as a new list on each call.
		/// </summary>
		static List<FieldKind> ImportKinds() {
			return new List<FieldKind>(new FieldKind[] {FieldKind.Element, FieldKind.Name, FieldKind.Parent, FieldKind.Relation});
		}

		void ConvertMapping(EA.Repository repository) {
			try {
				IssueSynchronizer converted = new IssueSynchronizer();
				// The old text is converted and loaded before anything is written. If that fails,
				// Mapping.txt and the current rules stay as they were. The file gets ToText of the
				// loaded rules, not the converted text itself.
				converted.LoadRules(MappingFileConverter.TransformRuleSetFromOld(File.ReadAllText(MappingPath)));
				File.WriteAllText(MappingPath, converted.ToText());
				synchronizer = converted;
				RepositoryHelper.WriteOutput(repository, "Mapping file converted: " + MappingPath);
			} catch (Exception ex) {
				RepositoryHelper.WriteOutput(repository, ex.Message);
			}
		}
	}
}
