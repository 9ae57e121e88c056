/*
 * End-to-end tests that run RestService and WebHostExample as processes through ProgramRun and
 * check their HTTP answers and output. DevelopmentHost is a class fixture: xUnit creates it once
 * for DevelopmentHostTests, so every test there shares one running program and only reads from it,
 * which keeps them independent of order. Each ProgramTests test starts its own program with the
 * settings its case needs: Staging, HTTPS, the dependency check, a missing settings file, an
 * unknown service type, and both modes of the example program.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmedex.Tools.RestService.Tests
{
    /// <summary>
    /// An API of the user's own, served where its assembly lies beside the program.
    /// </summary>
    [Route("[controller]")]
    public class EchoController : Controller
    {
        /// <summary>
        /// Returns the body as bound, so a test reads back what the host's input formatters made of
        /// the request.
        /// </summary>
        [HttpPost]
        public Item Post([FromBody] Item item) => item;

        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }
    }

    /// <summary>
    /// RestService in Development with the user's API, the stand-in services, a CORS origin and an -env file.
    /// </summary>
    public sealed class DevelopmentHost : IDisposable
    {
        public readonly string Url = ProgramRun.FreeUrl();
        public readonly ProgramRun Program;

        public DevelopmentHost()
        {
            var environmentFile = Path.GetTempFileName();
            // One NAME=VALUE line, the form ProgramHelper.ReadInEnvironmentFromFile reads;
            // EnvironmentFileTurnsOnConsoleLogging checks the effect.
            File.WriteAllText(environmentFile, "USE_CONSOLE_LOGGING=true\n");
            // Echo is appended after the shared entries with a leading comma; its assembly is this
            // test assembly, which lies in the folder the program runs from.
            Program = ProgramRun.RestService(Url, ProgramRun.Apis + """, { "Name": "Echo", "Assembly": "RestService.Tests" }""",
                """
                { "$type": "Melmedex.Monitoring.Core.MonitorSettings, Melmedex.Stubs" },
                { "$type": "Melmedex.Identity.Core.IdentityProviderServiceSettings, Melmedex.Stubs" },
                { "$type": "Melmedex.Tools.Common.ExternalUrisServiceSettings, Melmedex.Tools.Common", "AllowedCorsOrigins": [ "http://allowed.example" ] }
                """, new[] { "-env", environmentFile });
        }

        public void Dispose() => Program.Dispose();
    }

    public class DevelopmentHostTests : IClassFixture<DevelopmentHost>
    {
        private readonly DevelopmentHost _host;

        public DevelopmentHostTests(DevelopmentHost host)
        {
            _host = host;
        }

        private Task<HttpResponseMessage> GetAsync(string path) => _host.Program.GetAsync(_host.Url + path);

        private Task<string> GetStringAsync(string path) => _host.Program.GetStringAsync(_host.Url + path);

        [Fact]
        public async Task VersionListsEachApiAndService()
        {
            var version = await GetStringAsync("/version");

            Assert.StartsWith("Service Version: ", version);
            // Each pattern needs a newline before and after the line, so an API line must be
            // neither first nor last.
            Assert.Matches(@"\nServiceConfiguration: \S+ \(.+\)\n", version);
            Assert.Matches(@"\nEcho: \S+ \(.+\)\n", version);
            // Only the text after the Internal Services heading is searched, so API lines cannot
            // match; a missing heading makes IndexOf give -1 and Substring throw.
            var services = version.Substring(version.IndexOf("Internal Services:"));
            // EnvironmentInfoService is expected although the settings do not list it.
            foreach (var service in new[] { "Monitor", "IdentityProviderService", "ExternalUrisService", "EnvironmentInfoService" })
            {
                Assert.Contains("\n" + service + " (", services);
            }
        }

        [Fact]
        public async Task ServiceConfigurationListsEachApiEndpoint()
        {
            var apis = JArray.Parse(await GetStringAsync("/ServiceConfiguration"));

            // Expects settings order and camelCase property names in the JSON.
            Assert.Equal(new[] { "ServiceConfiguration", "Error", "Echo" }, apis.Select(api => (string)api["apiName"]));
            // The third entry's endpoint is the host Url plus "/Echo/".
            Assert.Equal(_host.Url + "/Echo/", (string)apis[2]["endPoint"]);
        }

        [Fact]
        public async Task UserApiReadsBsonBody()
        {
            var body = new MemoryStream();
            new JsonSerializer().Serialize(new BsonDataWriter(body), new EchoController.Item { Name = "bson", Count = 3 });

            // Every retry wraps the same BSON bytes in new content.
            var answer = await _host.Program.SendAsync(() => new HttpRequestMessage(HttpMethod.Post, _host.Url + "/Echo")
            {
                Content = new ByteArrayContent(body.ToArray()) { Headers = { { "Content-Type", "application/bson" } } },
            });

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var item = JObject.Parse(await answer.Content.ReadAsStringAsync());
            // The answer comes back as JSON with camelCase names although the request was BSON.
            Assert.Equal("bson", (string)item["name"]);
            Assert.Equal(3, (int)item["count"]);
        }

        [Fact]
        public async Task UserApiReadsJsonBodyWithoutClientTypeNames()
        {
            var answer = await _host.Program.SendAsync(() => new HttpRequestMessage(HttpMethod.Post, _host.Url + "/Echo")
            {
                Content = new StringContent("""{ "$type": "Other.Item, Other", "name": "json", "count": 4 }""", null, "application/json"),
            });

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Equal("json", (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["name"]);
        }

        [Fact]
        public async Task CorsAllowsOnlyListedOrigins()
        {
            async Task<string> AllowedOrigin(string origin)
            {
                var answer = await _host.Program.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, _host.Url + "/version")
                {
                    Headers = { { "Origin", origin } },
                });
                // Null when the header is absent; Single fails the test if the header repeats.
                return answer.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
            }

            Assert.Equal("http://allowed.example", await AllowedOrigin("http://allowed.example"));
            // An unlisted origin only lacks the header; the status is not checked.
            Assert.Null(await AllowedOrigin("http://other.example"));
        }

        [Fact]
        public async Task ErrorAnswers500WithStackTraceAndEveryAnswerSecurityHeaders()
        {
            // In Development the body is expected to carry the stack trace, the verbose shape of
            // ApiExceptionFilterAttribute, in camelCase.
            var error = await GetAsync("/Error?message=boom");
            var body = JObject.Parse(await error.Content.ReadAsStringAsync());

            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            Assert.Equal("boom", (string)body["message"]);
            Assert.Contains("ErrorController.ThrowError", (string)body["stackTrace"]);
            // An action error, a normal answer and an unrouted path each must carry the headers;
            // GetValues throws if one is absent.
            foreach (var answer in new[] { error, await GetAsync("/version"), await GetAsync("/missing") })
            {
                Assert.Equal("nosniff DENY 1; mode=block", string.Join(" ", new[] { "X-Content-Type-Options", "X-Frame-Options", "X-XSS-Protection" }
                    .Select(header => answer.Headers.GetValues(header).Single())));
            }
        }

        [Fact]
        public async Task RoutesListedInDevelopment()
        {
            // The route list is expected in Development; StagingForbidsRoutesAndHidesStackTrace
            // expects 403 for the same path.
            var routes = await GetAsync("/environments/routes");

            Assert.Equal(HttpStatusCode.OK, routes.StatusCode);
            Assert.Contains("\"template\":\"environments/routes\"", await routes.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task EnvironmentFileTurnsOnConsoleLogging()
        {
            await GetAsync("/version");
            // The log line reaches Output through asynchronous reads, so the test waits before
            // checking.
            await Task.Delay(500);

            Assert.Contains("Request starting", _host.Program.Output);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public async Task StagingForbidsRoutesAndHidesStackTrace()
        {
            var url = ProgramRun.FreeUrl();
            // The settings name Staging through EnvironmentInfoServiceSettings instead of relying
            // on the process environment.
            using var program = ProgramRun.RestService(url, ProgramRun.Apis,
                """{ "$type": "Melmedex.Tools.Common.EnvironmentInfoServiceSettings, Melmedex.Tools.Common", "EnvironmentName": "Staging" }""");

            Assert.Equal(HttpStatusCode.Forbidden, (await program.GetAsync(url + "/environments/routes")).StatusCode);
            var error = await program.GetAsync(url + "/Error?message=boom");
            Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
            // Only the message, the shape ApiExceptionFilterAttribute gives without VerboseError.
            Assert.Equal("""{"message":"boom"}""", await error.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task HttpsAnswersCarryHsts()
        {
            var certificateFile = Path.GetTempFileName();
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Valid from a day before to a day after now, so the certificate is in force
                // during the test.
                using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                File.WriteAllBytes(certificateFile, certificate.Export(X509ContentType.Pfx, "secret"));
            }
            var url = ProgramRun.FreeUrl("https");
            using var program = ProgramRun.RestService(url, ProgramRun.Apis, "", null,
                ("RESTSERVICE_CERTIFICATE", certificateFile), ("RESTSERVICE_CERTIFICATE_PASSWORD", "secret"));
            // Replaced before any request, since the certificate is self-signed.
            program.Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true });

            var answer = await program.GetAsync(url + "/version");

            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // 31536000 seconds is 365 × 24 × 3600, one year.
            Assert.Equal("max-age=31536000; includeSubDomains", answer.Headers.GetValues("Strict-Transport-Security").Single());
        }

        [Fact]
        public void CheckDepsFindsShippedDependenciesAndNamesMissingOnes()
        {
            // Without -s the program checks its shipped settings; CheckFromFile logs "{name}
            // {found|missing}: {value}", giving "Assembly found: …".
            using var shipped = new ProgramRun("RestService", new[] { "--check-deps" });
            Assert.Equal(0, shipped.WaitForExit());
            Assert.Contains("Assembly found: Melmedex.Tools.RestServiceConfig", shipped.Output);
            Assert.Contains("$type found: Melmedex.Tools.RestServiceConfig.ServiceConfigApiSettings", shipped.Output);

            // Port 1 is never served because only the check runs; the misspelled assembly fails to
            // load and CheckFromFile throws naming it.
            using var misspelled = ProgramRun.RestService("http://localhost:1", """{ "Name": "Typo", "Assembly": "Melmedex.Tools.RestServiceConfg" }""", "", new[] { "--check-deps" });
            Assert.NotEqual(0, misspelled.WaitForExit());
            Assert.Contains("Missing dependencies: Melmedex.Tools.RestServiceConfg", misspelled.Output);
        }

        [Fact]
        public void MissingSettingsFileStopsNamingIt()
        {
            // missing.json exists in neither the working directory nor the program folder; the
            // expected text matches FindFilePathIfNotRooted's message with "Settings file" as
            // description.
            using var program = new ProgramRun("RestService", new[] { "-s", "missing.json" });

            Assert.NotEqual(0, program.WaitForExit());
            Assert.Contains("Settings file not found: missing.json", program.Output);
        }

        [Fact]
        public void UnknownServiceTypeEndsProgramThroughMonitor()
        {
            // Type.GetType with throwing on, as CreateServicesIfNeededAsync calls it, fails on the
            // unknown assembly; the test expects that FileNotFoundException in the output and a
            // nonzero exit.
            using var program = ProgramRun.RestService(ProgramRun.FreeUrl(), ProgramRun.Apis, """
                { "$type": "Melmedex.Monitoring.Core.MonitorSettings, Melmedex.Stubs" },
                { "Type": "Nowhere.Service, Nowhere", "ServiceType": "Nowhere" }
                """);

            Assert.NotEqual(0, program.WaitForExit());
            Assert.Contains("Unhandled Exception", program.Output);
            Assert.Contains("Exceptions: System.IO.FileNotFoundException", program.Output);
        }

        [Fact]
        public async Task ExampleWebhostCommandServesOnGivenUrl()
        {
            var url = ProgramRun.FreeUrl();
            // Command sets --Url into WebHostCommandSettings.Url before executing, replacing the
            // example's default.
            using var program = new ProgramRun("WebHostExample", new[] { "webhost", "--Url", url });

            Assert.Contains("\nError: ", await program.GetStringAsync(url + "/version"));
            Assert.Equal(HttpStatusCode.InternalServerError, (await program.GetAsync(url + "/Error?message=boom")).StatusCode);
        }

        [Fact]
        public async Task ExampleServiceModeServesOnFreePort()
        {
            using var program = new ProgramRun("WebHostExample", new[] { "service" });
            // Service mode prints "Serving on" once services are initialized; if it never does
            // within 60 seconds, the regex finds no URL and the request below fails.
            for (var started = DateTime.Now; !program.Output.Contains("Serving on ") && DateTime.Now - started < TimeSpan.FromSeconds(60);)
            {
                await Task.Delay(200);
            }
            var url = System.Text.RegularExpressions.Regex.Match(program.Output, @"Serving on (http://localhost:\d+)").Groups[1].Value;

            Assert.Contains("\nWebHostService (", await program.GetStringAsync(url + "/version"));
        }
    }
}
