/*
 * Reads the assembly's informational version attribute once, falling back to "0.0.0" when it is
 * absent.
 */
using System;
using System.Reflection;

namespace Melrotec.Core;

public static class LauncherInfo
{
	public static string Version { get; } =
		typeof(LauncherInfo).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
		?? "0.0.0";
}
