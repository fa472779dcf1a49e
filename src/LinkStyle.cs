/*
 * Link styles AddIn passes when matching rules and processing elements or issues.
 */
namespace IntegRedmineProject {
	enum LinkStyle {
		Element, Connector, ConnectorEnd
	}
}
