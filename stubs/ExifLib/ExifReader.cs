// Stand-in for ExifLib.ExifReader (the ExifLib library is not served by any registry).
// Only the members SyvoTra calls; the file is read by the MetadataExtractor package.
using System;
using System.Collections.Generic;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace ExifLib
{
    public class ExifReader : IDisposable
    {
        private readonly IReadOnlyList<Directory> directories;

        public ExifReader(string fileName)
        {
            directories = ImageMetadataReader.ReadMetadata(fileName);
        }

        /// <summary>
        /// Finds the tag in the file's EXIF directories (IFD0 first). Returns false, with the
        /// default value, when the file has no such tag.
        /// </summary>
        public bool GetTagValue<T>(ExifTags tag, out T result)
        {
            foreach (ExifDirectoryBase directory in directories.OfType<ExifDirectoryBase>())
            {
                if (directory.ContainsTag((int)tag))
                {
                    result = (T)directory.GetObject((int)tag);
                    return true;
                }
            }
            result = default(T);
            return false;
        }

        public void Dispose()
        {
        }
    }
}
