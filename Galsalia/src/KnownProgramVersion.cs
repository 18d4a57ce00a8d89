using System.Collections.Generic;

namespace CalraDex {
    /// <summary>
    /// One entry of known-program-files.json, keyed there by version: the hashes an earlier build's
    /// program files had, so AdoptKnownVersions can give that version a receipt.
    /// </summary>
    sealed class KnownProgramVersion { public string ExeSha = "", UninstallerSha = "", PayloadSha = ""; public Dictionary<string, string> ProductFiles = new Dictionary<string, string>(); }
}
