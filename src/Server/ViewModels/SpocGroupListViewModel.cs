/*
 * Converts groups to group view models. There is no parameterless constructor, and a null sequence
 * throws.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Entities;

namespace Server.ViewModels
{
	public class SpocGroupListViewModel
	{
		public List<SpocGroupViewModel> SpocGroups { get; set; }

		public SpocGroupListViewModel(IEnumerable<SpocGroup> spocGroups)
		{
			SpocGroups = spocGroups.Select(sg => new SpocGroupViewModel(sg)).ToList();
		}
	}
}
