/*
 * Converts terminal server entities into a list of view models.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class TerminalServerListViewModel
	{
		public List<TerminalServerViewModel> TerminalServers { get; set; }

		public TerminalServerListViewModel() { }

		public TerminalServerListViewModel(IEnumerable<TerminalServer> terminalServers)
		{
			// A null source yields an empty list instead of null.
			TerminalServers = terminalServers?.Select(ts => new TerminalServerViewModel(ts)).ToList() ??
				new List<TerminalServerViewModel>();
		}
	}
}
