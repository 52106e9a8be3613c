using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// A zip archive written to a stream, encrypted when a password is set.
    /// </summary>
    public class ZipSecurizedArchive : ZipOutputStream
    {
        public ZipSecurizedArchive(Stream output)
            : base(output)
        {
        }

        /// <summary>
        /// Adds a file of the disk under the given entry name.
        /// </summary>
        public void AddFile(string sourcePath, string entryName)
        {
            PutNextEntry(new ZipEntry(ZipEntry.CleanName(entryName)) { DateTime = File.GetLastWriteTime(sourcePath) });
            using (var source = File.OpenRead(sourcePath))
                source.CopyTo(this);
            CloseEntry();
        }
    }
}
