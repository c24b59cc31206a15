using System;
using System.Collections.Generic;
using System.Linq;

namespace Melrotec.Core.Game;

/// <summary>
/// Снимает из окружения текущего процесса переменные, через которые JVM
/// подхватывает чужие опции и classpath; запущенная после этого игра
/// наследует уже очищенное окружение.
/// </summary>
public static class EnvSanitizer
{
    /// <summary>Переменные, которые снимаются перед запуском игры.</summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "_JAVA_OPTIONS",
        "JAVA_TOOL_OPTIONS",
        "JDK_JAVA_OPTIONS",
        "CLASSPATH",
    ];

    /// <summary>
    /// A name counts as present when GetEnvironmentVariable returns non-null for this process.
    /// </summary>
    public static int CountPresent() => Names.Count(n => Environment.GetEnvironmentVariable(n) is not null);

    public static Result CleanCurrentProcess()
    {
        // The before and after counts let a caller report what was found and whether removal took.
        // Only this process's environment changes, and processes started afterwards inherit it.
        var before = CountPresent();
        foreach (var name in Names)
        {
            Environment.SetEnvironmentVariable(name, null);
        }

        return new Result(before, CountPresent());
    }

    public readonly record struct Result(int Before, int After);
}
