using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;

namespace Server.Entities
{
    /// <summary>
    /// Normalizes the dates read from the database to UTC; EntityContext applies it to every DateTime and DateTime? property.
    /// </summary>
    public class MigrationEntityMaterializerSource : ValueConverter<DateTime, DateTime>
    {
        /// <summary>
        /// Writes pass values through unchanged, kind included. Only reads are relabelled, so a
        /// local 09:00 that is saved is read back as 09:00 UTC.
        /// </summary>
        public MigrationEntityMaterializerSource()
            : base(value => value, value => DateTimeMapper.Normalize(value))
        {
        }
    }
}
