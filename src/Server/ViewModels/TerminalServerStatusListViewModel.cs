/*
 * Groups terminal server status results under the session id they belong to.
 */
using System.Collections.Generic;

namespace Server.ViewModels
{
	public class TerminalServerStatusListViewModel
	{
		public int SessionId { get; set; }
		public List<TerminalServerStatusViewModel> TerminalServerStatuses { get; set; }

		public TerminalServerStatusListViewModel()
		{
		}
	}
}
