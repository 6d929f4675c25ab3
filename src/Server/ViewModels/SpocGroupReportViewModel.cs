/*
 * Migration counts for a single group within a report.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class SpocGroupReportViewModel
	{
		public int SpocGroupId { get; set; }
		public string SpocGroupName { get; set; }
		public int Migrated { get; set; }
		public int Failed { get; set; }
		public int Succeed { get; set; }
		public int Total { get; set; }

		public SpocGroupReportViewModel(SpocGroup spocGroup)
		{
			// Only the id and name are set here; the four counts start at zero for the caller to
			// fill in.
			SpocGroupId = spocGroup.Id;
			SpocGroupName = spocGroup.Name;
		}

		public SpocGroupReportViewModel() { }
	}
}
