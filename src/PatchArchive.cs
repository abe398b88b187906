namespace TaltaRel
{
    /// <summary>
    /// Class representing an entry from history/archive file
    /// </summary>
    class PatchArchive
    {
        internal int ArchiveNumber { get; }
        internal string Checksum { get; }
        internal string Description { get; }
        // Set if archive needs to be downloaded
        internal string LocalZipFile { get; set; }
        // Set if archive/patch was already downloaded and extracted
        internal string LocalFolder { get; set; }

        /// <summary>
        /// LocalZipFile and LocalFolder start as null until the archive is downloaded or extracted.
        /// </summary>
        internal PatchArchive(int patchNumber, string checksum, string description)
        {
            ArchiveNumber = patchNumber;
            Checksum = checksum;
            Description = description;
            LocalZipFile = null;
            LocalFolder = null;
        }

        /// <summary>
        /// Used when patch archives are listed in logs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Patch {0} - {1}", ArchiveNumber, Description);
        }
    }
}
