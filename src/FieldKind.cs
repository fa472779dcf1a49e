/*
 * Field kinds; AddIn passes lists of them to choose what each job maps.
 */
namespace IntegRedmineProject {
	enum FieldKind {
		Element, Name, Attachment, Relation, Parent, Resource
	}
}
