/*
 * Migration counts for the whole run, namely migrated, failed, succeeded and total, with a
 * breakdown in per-group reports.
 */
using System.Collections.Generic;

namespace Server.ViewModels
{
	public class OverallReportViewModel
	{
		public int Migrated { get; set; }
		public int Failed { get; set; }
		public int Succeed { get; set; }
		public int Total { get; set; }
		public List<SpocGroupReportViewModel> SpocGroupReportList { get; set; }
	}
}
