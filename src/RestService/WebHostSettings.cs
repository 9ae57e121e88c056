using System.Collections.Generic;
using Melmedex.Tools.Common;

namespace Melmedex.Tools.RestService
{
    /// <summary>
    /// The settings file of the program.
    /// </summary>
    public class WebHostSettings : BaseSettings
    {
        public string Url { get; set; }

        public List<ApiSettings> ApiSettings { get; set; } = new List<ApiSettings>();

        public bool RunHost { get; set; } = true;
    }
}
