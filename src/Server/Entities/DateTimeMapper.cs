/*
 * Relabels a DateTime as UTC without shifting its clock value, so 10:00 local becomes 10:00 UTC; a
 * null nullable value passes through unchanged.
 */
using System;

namespace Server.Entities
{
    public static class DateTimeMapper
    {
        public static DateTime Normalize(DateTime value)
        {
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        public static DateTime? Normalize(DateTime? value)
        {
            if (value.HasValue)
                return DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            else
                return value;
        }
    }
}
