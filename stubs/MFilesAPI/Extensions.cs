// Stand-in for the vault server API's extension helpers (MFilesAPI.Extensions).
using System.IO;

namespace MFilesAPI
{
    /// <summary>A file's content as read from the vault.</summary>
    public class FileDownloadStream : MemoryStream
    {
        public FileDownloadStream(byte[] content) : base(content, false) { }
    }
}

namespace MFilesAPI.Extensions
{
    public static class ObjectFileExtensions
    {
        /// <summary>
        /// format is ignored and native content is always returned, unlike the library, which can
        /// deliver the file in the requested format.
        /// </summary>
        public static FileDownloadStream OpenRead(this ObjectFile file, Vault vault, MFFileFormat format = MFFileFormat.MFFileFormatNativeFormat) =>
            new FileDownloadStream(vault.ObjectFileOperations.GetFileContent(file.FileVer));

        public static ObjectFile AddFile(this VaultObjectFileOperations operations, ObjVer objVer, Vault vault, string title, string extension, Stream content) =>
            operations.AddFile(objVer, title, extension, content);

        public static ObjVer ToObjVer(this Lookup lookup) => new ObjVer { Type = lookup.ObjectType, ID = lookup.Item, Version = lookup.Version };
    }
}
