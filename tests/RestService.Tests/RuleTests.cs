/*
 * Exercises two shared helpers: how ProgramHelper.FindFilePathIfNotRooted resolves a file path
 * under its flags, and how settings fill the process-wide ServiceCollection.Instance singleton and
 * how Clear resets it.
 */
using System.IO;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Xunit;

namespace Melmedex.Tools.RestService.Tests
{
    public class RuleTests
    {
        [Fact]
        public void FindFilePathIfNotRootedFollowsItsFlags()
        {
            // A rooted path comes back unchanged even though no such file exists.
            Assert.Equal("/no/such.json", ProgramHelper.FindFilePathIfNotRooted("/no/such.json", "Settings file"));
            Assert.True(File.Exists(ProgramHelper.FindFilePathIfNotRooted("service_settings.json", "Settings file")));
            Assert.Equal("no-such.env", ProgramHelper.FindFilePathIfNotRooted("no-such.env", "Environment file", allowNonExistent: true));
            // With throwException false, a missing file yields null instead of the exception
            // asserted below.
            Assert.Null(ProgramHelper.FindFilePathIfNotRooted("no-such.env", "Environment file", throwException: false));
            Assert.Throws<FileNotFoundException>(() => ProgramHelper.FindFilePathIfNotRooted("no-such.json", "Settings file"));
        }

        [Fact]
        public async Task ServicesAreCreatedOnceAndClearedTogether()
        {
            var settings = new BaseSettings { Services = { new EnvironmentInfoServiceSettings { EnvironmentName = EnvironmentName.Staging } } };

            await settings.CreateServicesIfNeededAsync();
            var service = ServiceCollection.Instance.GetService<EnvironmentInfoService>();
            // The repeat call must not add a second service; the single-element assertion checks
            // this.
            await settings.CreateServicesIfNeededAsync();

            Assert.Equal(EnvironmentName.Staging, service.EnvironmentName);
            Assert.Same(service, Assert.Single(ServiceCollection.Instance.GetAllServices()));
            ServiceCollection.Instance.Clear();
            // After Clear, the service is back to Development, not the configured Staging.
            Assert.Equal(EnvironmentName.Development, ServiceCollection.Instance.GetService<EnvironmentInfoService>().EnvironmentName);
            // Clears again so that singleton state does not carry into other tests.
            ServiceCollection.Instance.Clear();
        }
    }
}
