using System.Collections.Generic;

namespace ValheimPlayerCards
{
    /// <summary>
    /// What the web page serves, built whole by PlayerStore and then swapped in at once: the API
    /// files by path, and the names of the portraits and icons that may be read from Directory.
    /// </summary>
    internal sealed class Snapshot
    {
        public string Directory;
        public readonly Dictionary<string, byte[]> Json = new Dictionary<string, byte[]>();
        public readonly HashSet<string> Portraits = new HashSet<string>();
        public readonly HashSet<string> Icons = new HashSet<string>();
    }
}
