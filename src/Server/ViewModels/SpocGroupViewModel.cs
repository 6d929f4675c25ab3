/*
 * Copies a group's id and name; the only constructor requires a source group.
 */
using Server.Entities;

namespace Server.ViewModels
{
	public class SpocGroupViewModel
	{
		public int Id { get; set; }
		public string Name { get; set; }

		public SpocGroupViewModel(SpocGroup spocGroup)
		{
			Name = spocGroup.Name;
			Id = spocGroup.Id;
		}
	}
}
