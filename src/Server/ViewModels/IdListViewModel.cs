/*
 * Carries a list of integer record ids in a single body.
 */
using System.Collections.Generic;
using Server.Entities;

namespace Server.ViewModels
{
	public class IdListViewModel
	{
		public List<int> Ids { get; set; }
		public IdListViewModel() { }
	}
}
