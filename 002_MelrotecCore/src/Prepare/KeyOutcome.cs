/*
 * Per-key outcomes, from Set or Already to adding a section or creating a file, plus ParseRefused.
 */
namespace Melrotec.Core.Prepare;

public enum KeyOutcome
{
    Set,
    Already,
    AddedToSection,
    SectionAdded,
    FileCreated,
    ParseRefused,
}
