/*
 * Records carry the inputs for building a log bundle and its outcome: a status, optional zip
 * bytes, the included file names, and dropped entries with their reasons.
 */
namespace Melrotec.Core.Logs;

public sealed record LogBundleInput(
    string Root,
    string CurrentToken,
    string LauncherVersion,
    int? RamGb,
    string XmxMb,
    DateTimeOffset Now,
    IReadOnlyList<string>? Consented = null)
{
    // The current token is kept out of the printed form.
    public override string ToString() =>
        "LogBundleInput { Root = " + Root + ", LauncherVersion = " + LauncherVersion + " }";
}

public sealed record LogBundleDrop(string Name, string Reason);

public sealed record LogBundleResult(
    LogBundleStatus Status,
    byte[]? Zip,
    IReadOnlyList<string> Files,
    IReadOnlyList<LogBundleDrop> Dropped)
{
    /// <summary>
    /// Reports zero when Zip is null, so a result without an archive still has a size.
    /// </summary>
    public long Bytes => Zip?.Length ?? 0;
}
