/*
 * Stages of a play run. IPlaySteps has one method for each stage from Session through Launch.
 */
namespace Melrotec.Core.Game;

public enum PlayStage
{
    Session,
    Sync,
    Prepare,
    Java,
    Minecraft,
    NeoForge,
    Launch,
    Running,
    Exited,
    Failed,
}
