/*
 * Starts a built program under dotnet as a child process in the test output folder, gathers its
 * standard output and error into one buffer, and lets tests talk to it over HTTP. RestService
 * writes a temporary settings file from JSON fragments and passes it with -s, and FreeUrl supplies
 * a loopback URL. SendAsync retries failed connections while the process still runs, for up to 60
 * seconds, so callers need not wait for startup themselves. Dispose kills the process and its
 * children if it has not exited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Xunit;

namespace Melmedex.Tools.RestService.Tests
{
    /// <summary>
    /// A program of this build (RestService or WebHostExample) run as its own process from the test folder.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// API entries without the enclosing brackets, so callers can append more with a leading
        /// comma and RestService wraps the whole in [ ]; the $type names the ApiSettings subclass
        /// the first entry reads into.
        /// </summary>
        public const string Apis = """
            { "$type": "Melmedex.Tools.RestServiceConfig.ServiceConfigApiSettings, Melmedex.Tools.RestServiceConfig",
              "Name": "ServiceConfiguration", "Assembly": "Melmedex.Tools.RestServiceConfig" },
            { "Name": "Error", "Assembly": "Melmedex.Tools.RestService" }
            """;

        private readonly Process _process = new Process();
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// A public field, so a test can replace it before its first request, as
        /// HttpsAnswersCarryHsts does to accept a self-signed certificate.
        /// </summary>
        public HttpClient Client = new HttpClient();

        public ProgramRun(string program, IEnumerable<string> args, params (string Name, string Value)[] environment)
        {
            // The working directory is the test folder, so relative paths such as missing.json are
            // looked up there.
            _process.StartInfo = new ProcessStartInfo("dotnet", new[] { program + ".dll" }.Concat(args))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            foreach (var variable in environment)
            {
                _process.StartInfo.Environment[variable.Name] = variable.Value;
            }
            // Both handlers run on other threads and share one buffer, hence the lock; the two
            // streams interleave in arrival order.
            _process.OutputDataReceived += (o, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (o, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Runs RestService with a settings file of the given Url, APIs and services.
        /// </summary>
        public static ProgramRun RestService(string url, string apis, string services = "", string[] args = null, params (string, string)[] environment)
        {
            var settings = Path.GetTempFileName();
            // The $$ raw string keeps single braces as literal JSON and interpolates only {{url}};
            // values go in unescaped, so each must already be valid JSON text.
            File.WriteAllText(settings, $$"""{ "Url": "{{url}}", "ApiSettings": [ {{apis}} ], "Services": [ {{services}} ] }""");
            return new ProgramRun("RestService", new[] { "-s", settings }.Concat(args ?? new string[0]), environment);
        }

        /// <summary>
        /// The port was free when probed, but nothing holds it until the program binds it.
        /// </summary>
        public static string FreeUrl(string scheme = "http") => $"{scheme}://localhost:{GatewayService.FreeTcpPort()}";

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public int WaitForExit()
        {
            // Fails with the captured output as the message after 60 seconds; the parameterless
            // wait that follows lets the redirected streams drain so Output is complete.
            Assert.True(_process.WaitForExit(60000), Output);
            _process.WaitForExit();
            return _process.ExitCode;
        }

        /// <summary>
        /// Sends the request once the program serves.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> request)
        {
            // The request factory runs on each attempt because a sent HttpRequestMessage cannot be
            // sent again; attempts are 200 ms apart.
            for (var started = DateTime.Now; ; await Task.Delay(200))
            {
                try
                {
                    // Any answer returns at once, error statuses included; only connection
                    // failures inside the filter below retry, and any other exception propagates.
                    return await Client.SendAsync(request());
                }
                catch (HttpRequestException) when (!_process.HasExited && DateTime.Now - started < TimeSpan.FromSeconds(60))
                {
                }
            }
        }

        public Task<HttpResponseMessage> GetAsync(string url) => SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url));

        public async Task<string> GetStringAsync(string url) => await (await GetAsync(url)).Content.ReadAsStringAsync();

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Kill(true) also ends child processes the program started.
                _process.Kill(true);
                _process.WaitForExit();
            }
        }
    }
}
