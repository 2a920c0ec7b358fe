/*
 * Splits an argument array into an action name and a case-insensitive map of named values, then
 * maps those values onto the public string properties of an input type. The constructor does all
 * parsing, so a malformed argument throws before any input object exists. CreateInputObject and
 * ShowUsage then read the same property list, with required properties ordered before optional
 * ones.
 */
namespace RcmAgentCommonLib.Config.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using global::LoggerInterface;
    using RcmAgentCommonLib.Config.CmdLineInputs;
    using RcmAgentCommonLib.ErrorHandling;
    using RcmAgentCommonLib.LoggerInterface;
    using RcmAgentCommonLib.Service;

    /// <summary>
    /// Parses "action /Name:value ..." (or /Name=value) command lines.
    /// </summary>
    public class CmdLineParser<TLogContext>
        where TLogContext : RcmAgentCommonLogContext, new()
    {
        /// <summary>
        /// OrdinalIgnoreCase keys: "/vault:x /VAULT:y" leave one entry, and the later value "y"
        /// wins because the indexer assignment overwrites.
        /// </summary>
        private readonly Dictionary<string, string> arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly RcmAgentCommonLogger<TLogContext> logger;

        public CmdLineParser(string[] args, RcmAgentCommonLogger<TLogContext> logger, IServiceProperties serviceProperties)
        {
            this.logger = logger;
            // args must hold at least one element; the first one is always taken as the action,
            // even if it starts with "/".
            this.ActionName = args[0];
            foreach (string arg in args.Skip(1))
            {
                int separator = arg.IndexOfAny(new[] { ':', '=' });
                // separator < 2 rejects a missing separator (-1) and an empty name such as "/:x"
                // (separator 1); "/a:b" (separator 2) passes. Here the exception reads "Value '/x'
                // of 'argument' is not a valid /Name:value for action 'act'."
                if (!arg.StartsWith("/") || separator < 2)
                {
                    throw RcmAgentException.InvalidCommandLineInput(this.ActionName, arg, "argument", "/Name:value");
                }

                this.arguments[arg.Substring(1, separator - 1)] = arg.Substring(separator + 1);
            }
        }

        public string ActionName { get; }

        public string this[string name] => this.arguments.TryGetValue(name, out string value) ? value : null;

        /// <summary>
        /// Builds the action's input from the arguments; an unknown or missing argument throws.
        /// </summary>
        public TInput CreateInputObject<TInput>()
            where TInput : InputBase, new()
        {
            var input = new TInput { Action = this.ActionName };
            // Property names match the argument names case-insensitively, so "/vaultname:..."
            // fills a property named VaultName.
            var properties = ArgumentProperties<TInput>().ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var argument in this.arguments)
            {
                if (!properties.TryGetValue(argument.Key, out PropertyInfo property))
                {
                    throw RcmAgentException.InvalidCommandLineInput(this.ActionName, argument.Value, argument.Key, "known argument");
                }

                property.SetValue(input, argument.Value);
            }

            // Runs after all arguments are applied, so a required property counts as set if an
            // argument filled it or the TInput constructor gave it a non-blank default.
            foreach (var property in properties.Values.Where(p => p.GetCustomAttribute<OptionalAttribute>() == null))
            {
                if (string.IsNullOrWhiteSpace((string)property.GetValue(input)))
                {
                    throw RcmAgentException.InvalidCommandLineInput(this.ActionName, string.Empty, property.Name, "value");
                }
            }

            // Validate runs only after the presence checks, so it can rely on every required
            // string being non-blank.
            input.Validate();
            this.logger.LogInfo($"Input of '{this.ActionName}': {input}");
            return input;
        }

        public string ShowUsage<TInput>(string executableName, string action)
            where TInput : InputBase
        {
            var usage = new StringBuilder($"Usage: {executableName} {action}");
            foreach (var property in ArgumentProperties<TInput>())
            {
                bool optional = property.GetCustomAttribute<OptionalAttribute>() != null;
                usage.Append(optional ? $" [/{property.Name}:<value>]" : $" /{property.Name}:<value>");
            }

            return usage.ToString();
        }

        /// <summary>
        /// Only public, writable string properties count as arguments. OrderBy on a bool puts false
        /// (required) first and true (optional) last, so usage text lists required arguments first.
        /// </summary>
        private static IEnumerable<PropertyInfo> ArgumentProperties<TInput>() =>
            typeof(TInput).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.GetSetMethod() != null)
                .OrderBy(p => p.GetCustomAttribute<OptionalAttribute>() != null);
    }
}
