/*
 * Starts the web host either from the command line or from another caller. The synchronous Main
 * creates a cancellation source, and the async Main attaches the process-exit, unhandled-exception
 * and assembly-resolve handlers. It then picks the settings and environment files from environment
 * variables and arguments, loads the environment file, and either checks dependencies or loads
 * WebHostSettings, creates its services and calls Run. Run takes every registered service through
 * BeforeCreateHost, BeforeBuildHost, BeforeRun and AfterRun around building and running the host.
 * CreateWebHostBuilder applies URL, certificate and console-logging overrides from environment
 * variables and hands the API settings to Startup through static properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Melmedex.HPC.LogUtilities;
using Melmedex.Tools.Common;
using Melmedex.Tools.RestServiceConfig;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using EnvironmentName = Melmedex.Tools.Common.EnvironmentName;
using Monitor = Melmedex.Monitoring.Core.Monitor;

namespace Melmedex.Tools.RestService
{
    public class Program
    {
        /// <summary>
        /// Shared with code that needs to stop the host. Both Main(string[]) and the Run overload
        /// without a token replace it with a new source, and ShutdownSourceAvailable records that a
        /// source has been created.
        /// </summary>
        public static CancellationTokenSource ShutdownTokenSource;
        public static bool ShutdownSourceAvailable = false;

        /// <summary>
        /// RESTSERVICE_SETTINGS overrides this default first, then the -s argument overrides it, so
        /// the argument wins when both are given.
        /// </summary>
        public static string SettingsFile { get; set; } = "service_settings.json";
        /// <summary>
        /// Stays null unless -env or RESTSERVICE_ENVIRONMENT sets it. The environment variable is
        /// applied after the arguments are parsed, so it takes priority over -env.
        /// </summary>
        public static string EnvironmentFile { get; set; }

        /// <summary>
        /// Holds the host most recently built by Run, so code outside the host can reach it.
        /// </summary>
        public static IWebHost Host { get; set; }

        // starting point for command line
        public static void Main(string[] args)
        {
            ShutdownTokenSource = new CancellationTokenSource();
            ShutdownSourceAvailable = true;

            // Blocks the synchronous entry point until the async overload completes, which happens
            // once the host stops or the token is cancelled.
            Main(args, ShutdownTokenSource.Token).GetAwaiter().GetResult();
        }

        public static async Task Main(string[] args, CancellationToken cancelToken, bool strictAssemblyResolution = false)
        {
            bool runConfigurationFound = false;
            bool checkDeps = false;

            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Attaches exactly one resolver per call. Both resolvers receive a FileInfo for this
            // program's assembly file, and strictAssemblyResolution selects the current-directory
            // resolver instead of the local one.
            if (strictAssemblyResolution)
            {
                AppDomain.CurrentDomain.AssemblyResolve += (o, e) => LoadAssembly.CurrentDomain_CurrentDirAssemblyResolver(o, e,
                    new FileInfo(typeof(Program).GetTypeInfo().Assembly.Location));
            }
            else
            {
                AppDomain.CurrentDomain.AssemblyResolve += (o, e) => LoadAssembly.CurrentDomain_LocalAssemblyResolver(o, e,
                    new FileInfo(typeof(Program).GetTypeInfo().Assembly.Location));
            }

            // log the current directory
            LogService.Info("CurrentDirectory: {0}", Environment.CurrentDirectory);
            // check for run configuration passed from Environment variable
            string runConfigurationFile = Environment.GetEnvironmentVariable("RESTSERVICE_SETTINGS");
            if (!string.IsNullOrWhiteSpace(runConfigurationFile))
            {
                SettingsFile = runConfigurationFile;
                runConfigurationFound = true;
            }

            var filteredArgs = new List<string>();
            // Recognised switches are consumed here and every other argument is passed on to the
            // web host builder. -s and -env read the following argument by advancing i, so when
            // either switch comes last the indexing throws IndexOutOfRangeException.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--check-deps")
                {
                    checkDeps = true;
                }
                else if (args[i] == "-debug")
                {
                    // Pauses startup before the remaining arguments are parsed.
                    Thread.Sleep(10000);
                }
                else if (args[i] == "-s")
                {
                    // Example: the arguments "-s", "a.json", "x" set SettingsFile to a.json and
                    // leave filteredArgs as ["x"].
                    SettingsFile = args[++i];
                    // if it was already set by the Environment
                    // Variable Let the user know which run config
                    // to use
                    if (runConfigurationFound)
                    {
                        LogService.Info("The settings file was already set by the environment variable. It is now set by the argument.");
                        // Logs the value from the environment variable that is being replaced, not
                        // the new value taken from the argument.
                        LogService.Info("Settings file value : " + runConfigurationFile);
                    }
                    continue;
                }
                else if (args[i] == "-env")
                {
                    EnvironmentFile = args[++i];
                }
                else
                {
                    filteredArgs.Add(args[i]);
                }
            }

            // environment might already be set by configuration - so override if necessary
            var envSettingsOverride = Environment.GetEnvironmentVariable("RESTSERVICE_ENVIRONMENT");
            if (!string.IsNullOrWhiteSpace(envSettingsOverride))
            {
                EnvironmentFile = envSettingsOverride;
            }

            // Looks up the environment file with allowNonExistent and throwException both false,
            // unlike the settings file lookup below, which uses the helper's defaults.
            var environmentSettingsPath =
                ProgramHelper.FindFilePathIfNotRooted(EnvironmentFile, "Environment file", allowNonExistent: false, throwException: false);
            LogService.Info("Environment File: {0}", environmentSettingsPath);
            // environment variables are processed for later usage in configuration
            ProgramHelper.ReadInEnvironmentFromFile(environmentSettingsPath);

            var settingsPath = ProgramHelper.FindFilePathIfNotRooted(SettingsFile, "Settings file");
            LogService.Info("Settings File: {0}", settingsPath);

            // With --check-deps, the settings file is only checked by BaseSettings.CheckFromFile;
            // no services are created and no host is built.
            if (checkDeps)
            {
                BaseSettings.CheckFromFile(settingsPath);
            }
            else
            {
                var settings = BaseSettings.FromFile<WebHostSettings>(settingsPath);

                // read in service configurations
                await settings.CreateServicesIfNeededAsync();

                // Passes the caller's token rather than ShutdownTokenSource, so cancelling that
                // token stops the host. The recognised switches have already been removed from
                // filteredArgs.
                await Run(filteredArgs.ToArray(), settings.Url, settings.ApiSettings, settings.RunHost, cancelToken);

                // Runs only after Run returns, which for a running host means after it has
                // stopped, and empties the shared service collection.
                ServiceCollection.Instance.Clear();
            }
        }

        /// <summary>
        /// Overload for callers that have no token of their own, such as WebHostCommand. It creates
        /// a fresh ShutdownTokenSource, replacing any earlier one, and that source's token is what
        /// stops the host.
        /// </summary>
        public static async Task Run(string[] args, string url, List<ApiSettings> apiSettingsList, bool runHost = true)
        {
            ShutdownTokenSource = new CancellationTokenSource();
            ShutdownSourceAvailable = true;
            await Run(args, url, apiSettingsList, runHost, ShutdownTokenSource.Token);
        }

        /// <summary>
        /// Calls the hooks of every registered service in a fixed order. BeforeCreateHost gets the
        /// arguments, BeforeBuildHost gets the builder and BeforeRun gets the built host. AfterRun
        /// is called once the host has stopped or, when runHost is false, straight after BeforeRun.
        /// </summary>
        public static async Task Run(string[] args, string url, List<ApiSettings> apiSettingsList, bool runHost, CancellationToken cancelToken)
        {
            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                service.BeforeCreateHost(args);
            }

            // build the web host
            var hostBuilder = CreateWebHostBuilder(args, url, apiSettingsList);

            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                service.BeforeBuildHost(hostBuilder);
            }

            var host = hostBuilder.Build();
            Host = host;

            // Stored before any BeforeRun hook is called, so the provider is already saved when
            // those hooks run.
            ServiceProviderFactory.SaveServiceProvider(host.Services);

            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                LogService.Info($"Before run action for: {service.GetType().FullName}");
                service.BeforeRun(host);
            }

            // turn off caching now
            LogService.DisableCache();

            // With runHost false, the host is built and prepared but never started, and AfterRun
            // follows at once.
            if (runHost)
            {
                LogService.Info("Starting Uri Host");
                await host.RunAsync(cancelToken);
            }
            foreach (var service in ServiceCollection.Instance.GetAllServices())
            {
                service.AfterRun(host);
            }
        }

        /// <summary>
        /// Writes the message and stack trace to the info log, along with those of a single level
        /// of inner exception. It then publishes the exception under "Exceptions" and blocks until
        /// the publish finishes. When the exception object is not an Exception, only the heading
        /// line is written.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogService.Info("Unhandled Exception");
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                LogService.Info(ex.Message);
                LogService.Info(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    LogService.Info("---------INNER EXCEPTION-------");
                    LogService.Info(ex.InnerException.Message);
                    LogService.Info(ex.InnerException.StackTrace);
                }

                Monitor.InstancePublishGlobalMessageAsync("Exceptions", ex).Wait();
            }
        }

        /// <summary>
        /// On process exit, casts the monitor instance to Service and disposes it when the result
        /// is not null.
        /// </summary>
        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            LogService.Info("Exit.");
            ((Service)Monitor.Instance)?.Dispose();
        }

        /// <summary>
        /// The URL comes from RESTSERVICE_URI if that is set, otherwise from the url argument. When
        /// both are absent, UseUrls is not called and no URL is set here.
        /// </summary>
        public static IWebHostBuilder CreateWebHostBuilder(string[] args, string url, List<ApiSettings> apiSettingsList)
        {
            // urlOverride takes final priority
            var launchUrl = url;
            var urlSourceOverride = Environment.GetEnvironmentVariable("RESTSERVICE_URI");
            if (!string.IsNullOrWhiteSpace(urlSourceOverride))
            {
                launchUrl = Environment.GetEnvironmentVariable("RESTSERVICE_URI");
                LogService.Info("Overriding URI with: " + launchUrl);
            }
            else if (launchUrl != null)
            {
                LogService.Info("Hosting on URI: " + launchUrl);
            }

            // Certificate settings come only from RESTSERVICE_CERTIFICATE and
            // RESTSERVICE_CERTIFICATE_PASSWORD, which WebHostCommand sets from its options. The
            // password is read only when a certificate file is given. An empty certificateFile
            // means no HTTPS listener is configured below.
            string certificateFile = "";
            string certificatePassword = "";

            var certificateFileOverride = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE");
            if (!string.IsNullOrWhiteSpace(certificateFileOverride))
            {
                certificateFile = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE");
                LogService.Info("Using Certificate: " + certificateFile);

                var certificatePasswordOverride = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD");
                if (!string.IsNullOrWhiteSpace(certificatePasswordOverride))
                {
                    certificatePassword = Environment.GetEnvironmentVariable("RESTSERVICE_CERTIFICATE_PASSWORD");
                    LogService.Info("Found Certificate Password.");
                }
            }

            // CreateWebHostBuilder requires static variables before it's called.
            Startup.BaseUrl = url;
            // Startup's constructor reads ApiSettingsList and ConfigureServices reads BaseUrl.
            // BaseUrl receives the url argument, not the RESTSERVICE_URI override held in
            // launchUrl.
            Startup.ApiSettingsList = apiSettingsList;

            var start = WebHost.CreateDefaultBuilder(args);

            if (launchUrl != null)
            {
                start.UseUrls(launchUrl);
            }

            bool useConsoleLog = false;

            var useConsoleLogValue = Environment.GetEnvironmentVariable("USE_CONSOLE_LOGGING");
            // Any value that contains "true", ignoring case, turns console logging on, so both
            // "TRUE" and "true1" count.
            if (!String.IsNullOrWhiteSpace(useConsoleLogValue) && useConsoleLogValue.Contains("true", StringComparison.InvariantCultureIgnoreCase))
            {
                useConsoleLog = true;
            }

            return start
                .UseKestrel(options => {
                    // With a certificate, Kestrel listens with HTTPS on the host and port of
                    // launchUrl, so launchUrl must not be null here. "localhost" in any letter
                    // case maps to the loopback address. Any other host must be an IP address,
                    // because IPAddress.Parse throws on a host name.
                    if (!string.IsNullOrWhiteSpace(certificateFile))
                    {
                        var uri = new Uri(launchUrl);
                        IPAddress ipAddress = IPAddress.Loopback;
                        if (uri.Host.ToUpperInvariant() != "LOCALHOST")
                        {
                            ipAddress = IPAddress.Parse(uri.Host);
                        }

                        options.Listen(ipAddress, uri.Port, listenOptions =>
                        {
                            listenOptions.UseHttps(certificateFile, certificatePassword);
                        });
                    } 
                })
                .UseIISIntegration()
                .UseStartup<Startup>()
                .ConfigureLogging(logging =>
                {
                    // Removes the default logging providers, so only the providers added below
                    // receive output.
                    logging.ClearProviders();

                    var envService = ServiceCollection.Instance.GetService<EnvironmentInfoService>();

                    // The debug provider is added only in Production and Staging.
                    switch(envService.EnvironmentName)
                    {
                        case EnvironmentName.Production:
                        case EnvironmentName.Staging:
                            logging.AddDebug();
                            break;
                    }

                    if (useConsoleLog)
                    {
                        logging.AddConsole().SetMinimumLevel(envService.MicrosoftLogLevel);
                    }

                    // Applies the minimum level from EnvironmentInfoService to every provider,
                    // console included.
                    logging.SetMinimumLevel(envService.MicrosoftLogLevel);
                    LogService.Info("Microsoft Minimum Log level set to: " + envService.MicrosoftLogLevel);
                });
        }
    }
}
