using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Melmedex.Tools.Common
{
    public static class ProgramHelper
    {
        /// <summary>
        /// A rooted path as it is; else the path in the working directory or the program's folder, whichever holds the file.
        /// </summary>
        public static string FindFilePathIfNotRooted(string path, string description, bool allowNonExistent = false, bool throwException = true)
        {
            if (path == null || Path.IsPathRooted(path))
            {
                return path;
            }
            var found = new[] { Environment.CurrentDirectory, AppContext.BaseDirectory }
                .Select(folder => Path.Combine(folder, path)).FirstOrDefault(File.Exists);
            if (found != null || allowNonExistent)
            {
                return found ?? path;
            }
            if (throwException)
            {
                throw new FileNotFoundException($"{description} not found: {path}", path);
            }
            return null;
        }

        /// <summary>
        /// Sets each NAME=VALUE line of the file as an environment variable of this process.
        /// </summary>
        public static void ReadInEnvironmentFromFile(string path)
        {
            if (path == null)
            {
                return;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var split = line.IndexOf('=');
                if (split > 0)
                {
                    Environment.SetEnvironmentVariable(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim());
                }
            }
        }
    }

    public static class LoadAssembly
    {
        /// <summary>
        /// Loads the requested assembly from the program's folder, else from the working directory.
        /// </summary>
        public static Assembly CurrentDomain_LocalAssemblyResolver(object sender, ResolveEventArgs args, FileInfo programAssembly)
        {
            return LoadFrom(programAssembly.DirectoryName, args) ?? LoadFrom(Environment.CurrentDirectory, args);
        }

        /// <summary>
        /// Loads the requested assembly from the program's folder only.
        /// </summary>
        public static Assembly CurrentDomain_CurrentDirAssemblyResolver(object sender, ResolveEventArgs args, FileInfo programAssembly)
        {
            return LoadFrom(programAssembly.DirectoryName, args);
        }

        private static Assembly LoadFrom(string folder, ResolveEventArgs args)
        {
            var path = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }

    public static class GatewayService
    {
        /// <summary>
        /// A TCP port that is free on this machine.
        /// </summary>
        public static int FreeTcpPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public static class ServiceProviderFactory
    {
        public static IServiceProvider ServiceProvider { get; private set; }

        public static void SaveServiceProvider(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }
    }

    /// <summary>
    /// The date an assembly was built, stamped by the build (Directory.Build.targets).
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class BuildDateAttribute : Attribute
    {
        public BuildDateAttribute(string date)
        {
            Date = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture);
        }

        public DateTime Date { get; }

        /// <summary>
        /// The stamped date, else the date the assembly's file was written.
        /// </summary>
        public static DateTime GetBuildDate(Assembly assembly)
        {
            return assembly.GetCustomAttribute<BuildDateAttribute>()?.Date ?? File.GetLastWriteTime(assembly.Location);
        }

        public static DateTime GetBuildDate(Type type)
        {
            return GetBuildDate(type.Assembly);
        }
    }
}
