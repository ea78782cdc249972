/*
 * Reports the engine assembly's informational version for headers such as the dump's first line.
 * Everything from the first '+' onward is cut off, and "0.0.0" is used when the attribute is
 * absent.
 */
using System.Reflection;
using TalleLin.Data;

namespace TalleLin.Tools;

public static class ProductInfo
{
    /// <summary>The engine's informational version, without its build metadata.</summary>
    public static string Version
    {
        get
        {
            string version = typeof(TalleLinConnection).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            int plus = version.IndexOf('+', StringComparison.Ordinal);
            return plus >= 0 ? version[..plus] : version;
        }
    }
}
