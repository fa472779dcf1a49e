// Stand-in for the EA host's automation interface (the host program is not rebuilt): a package,
// its own element (which holds its tagged values) and the elements it holds.
namespace EA {
	public class Package {
		public int PackageID { get; private set; }
		public string Name { get; set; }
		public Element Element { get; private set; }
		public Collection Elements;

		internal Package(Repository repository, string name) {
			PackageID = repository.NextId();
			Name = name;
			Element = new Element(repository, 0, name);
			repository.AllPackages.Add(this);
			Elements = new Collection(delegate(string elementName, string type) {
				return new Element(repository, PackageID, elementName);
			});
		}
	}
}
