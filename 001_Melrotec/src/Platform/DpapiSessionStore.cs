using System.Runtime.Versioning;
using System.Security.Cryptography;
using Melrotec.Core.Auth;

namespace Melrotec.Platform;

/// <summary>
/// The session store on Windows: the session file in the launcher's data folder, protected with
/// DPAPI for the current Windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSessionStore() : ProtectedFileSessionStore(
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melrotec"),
    plain => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser),
    data => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
