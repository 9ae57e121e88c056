using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.CommandLineUtils;

namespace Melmedex.HPC.Tools.CLI
{
    public class CommandSettings
    {
        /// <summary>
        /// The command class, as "Namespace.TypeName, AssemblyName".
        /// </summary>
        public string Type { get; set; }
    }

    /// <summary>
    /// A sub-command of a command-line host, with an option --PropertyName for each string property of its settings.
    /// </summary>
    public abstract class Command
    {
        protected Command(CommandLineApplication cmd, string name, CommandSettings settings)
        {
            cmd.Command(name, command =>
            {
                var options = settings.GetType().GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite)
                    .Select(p => (Property: p, Option: command.Option("--" + p.Name, p.Name, CommandOptionType.SingleValue)))
                    .ToList();
                command.OnExecute(() =>
                {
                    foreach (var (property, option) in options.Where(o => o.Option.HasValue()))
                    {
                        property.SetValue(settings, option.Value());
                    }
                    return ExecuteAsync();
                });
            });
        }

        public abstract bool IsAsyncExecute { get; }

        public abstract Task<int> ExecuteAsync();
    }
}
