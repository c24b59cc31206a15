/*
 * Two positional records pair manifest data with a reason string and compare equal field by field.
 */
using System.IO;

namespace Melrotec.Core.Contract;

public sealed record ManifestKey(
    string File,
    string Section,
    string Key,
    ManifestKeyValue Value,
    string Reason
);

public sealed record ManifestParse(
    ContractVerdict Verdict,
    Manifest Manifest,
    string Reason
);
