using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

internal static class CommandLineExtensions
{
    /// <summary>
    /// Joins arguments into one command line that splits back into the same arguments. An
    /// argument that is empty or holds white space or a quote is quoted; its quotes are escaped and
    /// the backslashes before them and before the closing quote are doubled.
    /// </summary>
    internal static string ToCommandLine(this IEnumerable<string> arguments)
    {
        return string.Join(" ", arguments.Select(argument =>
            argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
                ? argument
                : "\"" + Regex.Replace(Regex.Replace(argument, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));
    }
}
