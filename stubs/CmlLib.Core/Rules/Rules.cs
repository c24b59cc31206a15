// Stands in for the CmlLib.Core library, which no package registry here serves.
using System.Runtime.InteropServices;

namespace CmlLib.Core.Rules;

/// <summary>The operating system the launch is for.</summary>
public sealed record LauncherOSRule(string Name, string Arch)
{
    public static LauncherOSRule Current { get; } = new(
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux",
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
}

public sealed class RulesEvaluatorContext(LauncherOSRule os)
{
    public LauncherOSRule OS { get; } = os;
}

/// <summary>
/// The version files of the stand-in distribution carry no rules, so every library applies and
/// there is nothing here to evaluate.
/// </summary>
public sealed class RulesEvaluator;
