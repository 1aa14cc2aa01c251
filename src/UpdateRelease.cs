/*
 * Holds a release's version, size, hash string and manifest bytes, set once in the constructor,
 * and reports whether its version is above that of the assembly containing LauncherUpdate.
 */
using System;
using System.Security.Cryptography;

namespace JalnoVan
{
    internal sealed class UpdateRelease
    {
        internal readonly Version Version;
        internal readonly long Size;
        internal readonly string Hash;
        internal readonly byte[] Manifest;

        internal bool IsNewer
        {
            get { return Version > typeof(LauncherUpdate).Assembly.GetName().Version; }
        }

        internal UpdateRelease(Version version, long size, string hash, byte[] manifest)
        {
            Version = version;
            Size = size;
            Hash = hash;
            Manifest = manifest;
        }
    }
}
