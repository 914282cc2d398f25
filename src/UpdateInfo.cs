using System;

namespace torviria
{
    /// <summary>
    /// One published release from the update feed.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public UpdateInfo(Version version, string installerUrl, string sha256, string notes)
        {
            Version = version;
            InstallerUrl = installerUrl;
            Sha256 = sha256;
            Notes = notes;
        }

        public Version Version { get; }
        public string InstallerUrl { get; }
        /// <summary>
        /// Hex of the installer file's SHA-256.
        /// </summary>
        public string Sha256 { get; }
        public string Notes { get; }
    }
}
