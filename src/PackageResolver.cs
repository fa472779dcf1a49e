namespace IntegRedmineProject {
	/// <summary>
	/// Reads the fields of an element's package, tagged values from the package's own element.
	/// </summary>
	class PackageResolver {
		ElementAdapter packageElement;

		internal PackageResolver(EA.Repository repository, int packageId) {
			packageElement = new ElementAdapter(repository, repository.GetPackageByID(packageId).Element, new RepositoryHelper());
		}

		/// <summary>
		/// The name holds its own argument, such as "TaggedValue(RedmineProject)", so the property
		/// is null.
		/// </summary>
		internal string Resolve(string name, string property) {
			return packageElement.GetField(name);
		}
	}
}
