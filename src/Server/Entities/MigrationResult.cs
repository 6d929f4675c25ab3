/*
 * Migration states whose Description texts become the Status column of the migration CSV report.
 */
using System.ComponentModel;

namespace Server.Entities
{
	public enum MigrationResult
	{
		[Description("Not started")]
		NotStarted = 0,
		[Description("Waiting")]
		Waiting = 1,
		[Description("In progress")]
		InProgress = 2,
		[Description("Success")]
		Success = 3,
		[Description("Failed")]
		Failed = 4
	}
}
