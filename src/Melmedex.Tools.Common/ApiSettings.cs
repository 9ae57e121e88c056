namespace Melmedex.Tools.Common
{
    /// <summary>
    /// An API that the host serves: the assembly that holds its controllers.
    /// </summary>
    public class ApiSettings
    {
        public string Name { get; set; }
        public string Assembly { get; set; }
        public string Version { get; set; } = "1.0.0";
        public string RootPath { get; set; }
        public bool ExternalRouting { get; set; }
        public bool RemoteRegistrationEnabled { get; set; }
    }
}
