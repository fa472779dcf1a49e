/*
 * Carries one issue's assignee, dates and hours; Role picks the matching element resource.
 */
using System;

namespace IntegRedmineProject {
	class ResourceAssignment {
		internal string Assignee;
		internal DateTime StartDate;
		internal DateTime DueDate;
		internal int PercentDone;
		internal int EstimatedHours;
		internal int SpentHours;
		internal string Role = "Redmine";
	}
}
