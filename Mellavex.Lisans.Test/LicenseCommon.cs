/*
 * Declares two plain field-only records, one for a license's current state and one for an
 * available release's download details.
 */
namespace Mellavex.Lisans.Test
{
    public sealed class LicenseState
    {
        public bool CanWrite;
        public string Reason;
        public int? Days;
        public string Name;
        public string Kind;
    }

    public sealed class ReleaseInfo
    {
        public bool Available;
        public bool Published;
        public string Version;
        public string Url;
        public string Sha256;
        public long Bytes;
    }
}
