/*
 * Two states, Unquoted and Quoted; Unquoted is zero, the default.
 */
namespace IntegRedmineProject {
	enum QuoteMode {
		Unquoted, Quoted
	}
}
