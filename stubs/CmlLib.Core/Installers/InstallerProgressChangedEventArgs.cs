// Stands in for the CmlLib.Core library, which no package registry here serves.
namespace CmlLib.Core.Installers;

public sealed class InstallerProgressChangedEventArgs(int totalTasks, int progressedTasks) : EventArgs
{
    public int TotalTasks { get; } = totalTasks;
    public int ProgressedTasks { get; } = progressedTasks;
}
