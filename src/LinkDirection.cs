/*
 * Rule directions; AddIn enables import on ToLeft/Both, export on ToRight/Both.
 */
namespace IntegRedmineProject {
	enum LinkDirection {
		None, Both, ToLeft, ToRight
	}
}
