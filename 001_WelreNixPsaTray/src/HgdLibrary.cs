using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace WelreNix.PsaTray
{
    internal sealed class HgdLocal { public string Path = ""; public string Kind = "f"; public string Hash = ""; public long Ver, Size, Mtime; public bool Canary; }
    internal sealed class HgdLibState
    {
        public string Id = "", Name = "", Folder = "", Perm = "rw";
        public long Seq;
        /// <summary>
        /// Keys ignore case as Windows paths do; server paths differing only in case share one
        /// entry.
        /// </summary>
        public Dictionary<string, HgdLocal> Files = new Dictionary<string, HgdLocal>(StringComparer.OrdinalIgnoreCase);
        public List<string> Locked = new List<string>();
    }
}
