/*
 * Declares an enum of four phases: Consent, Sending, Done and Failed.
 */
namespace Melrotec.ViewModels;

public enum SendLogsPhase { Consent, Sending, Done, Failed }
