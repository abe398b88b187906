/*
 * Holds one patch step for a file: its path, the archive number to apply and a checksum.
 */
namespace TaltaRel
{
    /// <summary>
    /// Class representing an entry from a file's patch/history file
    /// </summary>
    class PatchRequest
    {
        internal string FilePath { get; }
        internal int ArchiveNumber { get; }
        internal string Checksum { get; }

        internal PatchRequest(string filePath, int number, string checksum)
        {
            FilePath = filePath;
            ArchiveNumber = number;
            Checksum = checksum;
        }

        public override string ToString()
        {
            // Produces the text joined in GameUpdater's log line, for example "Patch 3, Patch 4".
            return string.Format("Patch {0}", ArchiveNumber);
        }
    }
}
