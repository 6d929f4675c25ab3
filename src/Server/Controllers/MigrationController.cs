/*
 * Starts migrations for a posted list of device migrations. It checks the credentials and the
 * list, then loads the matching device migrations with their source and target terminal servers
 * and their session. It hands these and the credentials to the migration manager for queuing.
 * Missing credentials, no matching migrations or any migration without a target server produce a
 * bad-request result, and other exceptions produce an error result.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Server.BusinessLogic;
using Server.Entities;
using Server.ViewModels;

namespace Server.Controllers
{
    [Route("api/[controller]")]
    public class MigrationController : BaseController
    {
        private readonly EntityContext entityContext;

        private readonly IMigrationManager migrationManager;

        private readonly ILogger log;

        public MigrationController(EntityContext entityContext, IMigrationManager migrationManager, ILogger logger)
        {
            log = logger.ForContext<MigrationController>();
            this.entityContext = entityContext;
            this.migrationManager = migrationManager;
        }

        [HttpPost]
        public IActionResult Post([FromBody] MigrationListViewModel migrationListViewModel)
        {
            try
            {
                if (migrationListViewModel == null
                    || string.IsNullOrEmpty(migrationListViewModel.Username)
                    || string.IsNullOrEmpty(migrationListViewModel.Password)
                    || !migrationListViewModel.MigrationList.Any())
                {
                    log.Error("Migration list view model is null or empty");
                    return BadRequestResult("Input object is not valid.");
                }

                // Ids from the list are matched against stored migrations. Ids with no match are
                // dropped without notice, and only an empty result is rejected below.
                var deviceMigrationEntities = entityContext
                    .DeviceMigrations
                    .Include(dm => dm.SourceTerminalServer)
                    .Include(dm => dm.TargetTerminalServer)
                    .Include(dm => dm.Session)
                    .Where(dm => migrationListViewModel.MigrationList.Select(ml => ml.Id).Contains(dm.Id))
                    .ToList();

                if (!deviceMigrationEntities.Any())
                {
                    log.Error("No applicable device migrations found");
                    return BadRequestResult("There is no migration to assign target TS.");
                }

                // Queuing is all-or-nothing: a single selected migration without a target server
                // rejects the whole request.
                if (deviceMigrationEntities.Any(dm => dm.TargetTerminalServer == null))
                {
                    log.Error("There are device migrations without terminal server set");
                    return BadRequestResult("All migrations should have target TS filled.");
                }

                migrationManager.EnqueueMigrations(deviceMigrationEntities, migrationListViewModel.Username, migrationListViewModel.Password);
                return Ok();
            }
            catch (Exception e)
            {
                log.Error(e, "Error while starting new migration");
                return ErrorResult(e.Message);
            }
        }
    }
}
