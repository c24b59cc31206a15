/*
 * The steps of a play run behind one interface, so each can be replaced: session check, sync with
 * an access token, prepare, installing Java, Minecraft and NeoForge, then starting the game.
 * InstallNeoForgeAsync and StartGameAsync both take a javaw path, so that path must be known
 * before either is called.
 */
using Melrotec.Core.Prepare;
using Melrotec.Core.Sync;

namespace Melrotec.Core.Game;

public interface IPlaySteps
{
    Task<SessionGate> CheckSessionAsync(CancellationToken ct);
    Task<SyncResult> SyncAsync(string accessToken, IProgress<SyncProgress> progress, CancellationToken ct);
    Task<PrepareResult> PrepareAsync(CancellationToken ct);
    Task InstallJavaAsync(IProgress<InstallProgress> progress, CancellationToken ct);
    Task<string> InstallMinecraftAsync(IProgress<InstallProgress> progress, CancellationToken ct);
    Task<NeoForgeResult> InstallNeoForgeAsync(string javaw, CancellationToken ct);
    Task<IGameProcess> StartGameAsync(string javaw, LaunchSession session, int serverPort, int maxRamMb,
        bool emergency, CancellationToken ct);
}
