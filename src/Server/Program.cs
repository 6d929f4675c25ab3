/*
 * Sets up Serilog logging to a daily rolling file, then builds and runs an ASP.NET Core Kestrel
 * web host. The host's content root, listening port and device API settings come from command-line
 * options. Main configures the static logger before calling BuildWebHost, so the debug messages
 * written while the host is built reach the file. Any exception escaping build or run goes to
 * standard error and is logged as fatal, after which Main logs the stop and returns.
 */
using System;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Server.BusinessLogic;
using Serilog;
using Server.Configuration;

namespace Server
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// {Date} is filled in by the rolling file sink, giving one log file per day in the app
			// data folder.
			var filename = System.IO.Path.Combine(Globals.AppDataFolder, @"app-{Date}.Log");
			// Debug and above is recorded, except for sources under the Microsoft namespace, which
			// are held to Information and above.
			Log.Logger = new LoggerConfiguration()
				.MinimumLevel.Debug()
				.MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
				.Enrich.FromLogContext()
				.WriteTo.RollingFile(filename,
					outputTemplate: "{Timestamp:HH:mm:ss.fff zzz} [{Level}][{SourceContext:l}] {Message}{NewLine}{Exception}")
				.CreateLogger();

			Log.Information("Starting application");

			try
			{
				BuildWebHost(args).Run();
			}
			catch (Exception e)
			{
				// Standard error gets only the message; the full exception with its stack trace
				// goes to the log file.
				Console.Error.WriteLine(e.Message);
				Serilog.Log.Fatal(e, "Fatal error while running application");
			}

			Log.Information("Application stopped");
		}

		public static IWebHost BuildWebHost(string[] args)
		{
			var options = new CommandLineOptions(args);
			Log.Debug("Building web host");
			var currentDir = System.IO.Directory.GetCurrentDirectory();
			var contentRoot = options.GetOptionValue(CommandLineOptions.ContentRootOption, currentDir);
			Log.Debug("Default content root is [{ContentRoot}]", currentDir);
			// The requested content root is used only if it differs from the working directory and
			// names an existing directory; otherwise the working directory stays the root, and no
			// error is raised.
			if (contentRoot != currentDir && System.IO.Directory.Exists(contentRoot))
			{
				currentDir = contentRoot;
				Log.Debug("Setting content root to [{ContentRoot}]", currentDir);
			}

			// Each UseSetting copies a command-line value into host configuration under the same
			// key, which is where Startup reads it back through IConfiguration. The URL binds to
			// localhost only, on the port given by the port option.
			var webHost = WebHost.CreateDefaultBuilder().UseContentRoot(currentDir)
				.UseKestrel()
				.UseStartup<Startup>()
				.UseSetting(CommandLineOptions.UserAgentOption, options.GetOptionValue(CommandLineOptions.UserAgentOption))
				.UseSetting(CommandLineOptions.DeviceApiDomainOption, options.GetOptionValue(CommandLineOptions.DeviceApiDomainOption))
				.UseSetting(CommandLineOptions.DeviceApiPortOption, options.GetOptionValue(CommandLineOptions.DeviceApiPortOption))
				.UseSetting(CommandLineOptions.RequestTimeoutOption, options.GetOptionValue(CommandLineOptions.RequestTimeoutOption))
				.UseSetting(CommandLineOptions.DeviceListPageSizeOption, options.GetOptionValue(CommandLineOptions.DeviceListPageSizeOption))
				.UseUrls(new string[] { $"http://localhost:{options.GetOptionValue(CommandLineOptions.PortOption)}" })
				.UseSerilog()
				.Build();

			Log.Debug("Web host built");
			return webHost;
		}
	}
}
