// Stand-in for CmdLineLib, the command-line dispatcher (not served here): args[0] picks the static
// [CmdLineMethod] of T by name, every other arg is /name=value, or /name for a bool switch.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CmdLineLib.Attributes;

namespace CmdLineLib.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CmdLineMethodAttribute : Attribute
    {
        public CmdLineMethodAttribute(string command) { Command = command; }

        public string Command { get; }
    }
}

namespace CmdLineLib
{
    public static class CmdLine<T>
    {
        public static object Execute(string[] args, object settings = null)
        {
            var command = args.FirstOrDefault() ?? throw new ArgumentException("No command given");
            var method = typeof(T).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.GetCustomAttributes<CmdLineMethodAttribute>().Any(a => string.Equals(a.Command, command, StringComparison.OrdinalIgnoreCase)))
                ?? throw new ArgumentException("Unknown command: " + command);
            var parameters = method.GetParameters();
            var values = parameters.Select(p => p.HasDefaultValue ? p.DefaultValue
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            foreach (var arg in args.Skip(1))
            {
                var eq = arg.IndexOf('=');
                var name = (eq < 0 ? arg : arg.Substring(0, eq)).TrimStart('/');
                var i = Array.FindIndex(parameters, p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                    throw new ArgumentException("Unknown argument: " + arg);
                values[i] = Convert.ChangeType(eq < 0 ? "true" : arg.Substring(eq + 1), parameters[i].ParameterType, CultureInfo.InvariantCulture);
            }
            return method.Invoke(null, values);
        }
    }
}
