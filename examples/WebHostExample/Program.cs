using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Melmedex.Tools.RestService;
using Melmedex.Tools.RestServiceConfig;
using Microsoft.Extensions.CommandLineUtils;

// Runs the REST service inside another program:
//   webhost [--Url URL] [--Certificate FILE] [--CertificatePassword PASSWORD]  as a command of a command-line host
//   service                                                                    as a service created from settings
class Example
{
    static List<ApiSettings> Apis() => new List<ApiSettings>
    {
        new ServiceConfigApiSettings { Name = "ServiceConfiguration", Assembly = "Melmedex.Tools.RestServiceConfig" },
        new ApiSettings { Name = "Error", Assembly = "Melmedex.Tools.RestService" },
    };

    static async Task<int> Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "service")
        {
            var settings = new BaseSettings { Services = { new WebHostServiceSettings { ApiSettings = Apis() } } };
            await settings.CreateServicesIfNeededAsync();
            Console.WriteLine("Serving on " + ServiceCollection.Instance.TryGetService<WebHostService>().Url);
            await Task.Delay(-1);
        }

        var app = new CommandLineApplication();
        new WebHostCommand(app, "webhost", new WebHostCommandSettings { Url = "http://localhost:5000", ApiSettings = Apis() });
        return app.Execute(args);
    }
}
