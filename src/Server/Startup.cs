/*
 * Registers the application's services for dependency injection and builds the HTTP request
 * pipeline. ConfigureServices reads the device API settings that Program placed into host
 * configuration and wraps them in one DeviceApiConfiguration singleton. Configure applies pending
 * Entity Framework migrations before adding any middleware, so a failed migration stops startup
 * instead of letting the server run on an outdated schema.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Server.BusinessLogic;
using Server.Configuration;
using Server.Middleware;
using Microsoft.EntityFrameworkCore;
using Server.Entities;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Server.BusinessLogic.Interfaces;
using Server.BusinessLogic.Csv;
using Newtonsoft.Json.Serialization;

namespace Server
{
	public class Startup
	{
		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		// This method gets called by the runtime. Use this method to add services to the container.
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDeviceApiCommunicatorFactory, DeviceApiCommunicatorFactory>();
			services.AddSingleton<ISqtsApiCommunicatorFactory, SqtsApiCommunicatorFactory>();
			services.AddSingleton<ICertificateValidatorFactory, CertificateValidatorFactory>();
			services.AddSingleton<IMigratorFactory, MigratorFactory>();
			services.AddSingleton<IMigrationManager, MigrationManager>();
			services.AddSingleton<ICertificateManager, CertificateManager>();
			services.AddSingleton<ISessionBuilder, SessionBuilder>();
			services.AddSingleton<IDbFilenameProvider, DbFilenameProvider>();
			services.AddSingleton<ITerminalServerStatusChecker, TerminalServerStatusChecker>();
			// The factory runs once, when the singleton is first resolved. A missing integer
			// setting reads as 0, and the timeout is taken as whole seconds, so 30 becomes a
			// 30-second TimeSpan.
			services.AddSingleton<IDeviceApiConfiguration, DeviceApiConfiguration>(service =>
				new DeviceApiConfiguration(
					Configuration.GetValue<string>(CommandLineOptions.DeviceApiDomainOption),
					Configuration.GetValue<int>(CommandLineOptions.DeviceApiPortOption),
					TimeSpan.FromSeconds(Configuration.GetValue<int>(CommandLineOptions.RequestTimeoutOption)),
					Configuration.GetValue<int>(CommandLineOptions.DeviceListPageSizeOption)));
			// Exposes the static Serilog logger configured in Program.Main as an injectable
			// ILogger.
			services.AddSingleton<ILogger>(Log.Logger);
			// Registered with the default scoped lifetime, so each request gets its own context.
			services.AddDbContext<EntityContext>();

			services.AddSingleton<IDataExporter, DataExporter>();
			services.AddSingleton<ICsvFactory, CsvFactory>();

			// Endpoint routing is turned off because the pipeline uses UseMvc.
			// DefaultContractResolver keeps JSON names exactly as the C# properties are declared,
			// such as SessionId, rather than camel-casing them.
			services.AddMvc(options => options.EnableEndpointRouting = false).AddNewtonsoftJson(options => { options.SerializerSettings.ContractResolver = new DefaultContractResolver(); });
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IHostingEnvironment env, EntityContext ec)
		{
			try
			{
				// Migrate applies any pending migrations and creates the database if it does not
				// exist.
				ec.Database.Migrate();
			}
			catch (Exception e)
			{
				Log.Logger.Error(e, "Failed to migrate database");
				// Rethrowing after logging lets the failure propagate out of startup.
				throw;
			}

			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}
			else
			{
				// User agent checking is applied only outside Development, and the expected user
				// agent string is passed to the middleware's constructor.
				app.UseMiddleware<UserAgentValidationMiddleware>(Configuration.GetValue<string>(CommandLineOptions.UserAgentOption));
			}

			app.UseStaticFiles();
			app.UseMvc();
		}
	}
}
