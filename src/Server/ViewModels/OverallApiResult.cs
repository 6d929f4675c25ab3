/*
 * A success flag plus a list of error messages for API responses.
 */
using System.Collections.Generic;

namespace Server.ViewModels
{
	public class OverallApiResult
	{
		public bool Success { get; set; }
		public List<string> Errors { get; set; }
	}
}
