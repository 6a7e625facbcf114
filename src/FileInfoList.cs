using MFiles.VAF.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// List of files attached to an M-Files object including ID, name, extension and others.
    /// </summary>
    public class FileInfoList
    {
        public List<FileInfo> Files { get; }

        /// <summary>
        /// M-Files Vault GUID in format {ABC123XY-4B75-AB99-CC9B7E4B123}
        /// </summary>
        public string VaultGuid { get; set; }
        /// <summary>
        /// Object type of the first file owner.
        /// </summary>
        public int ObjectType { get; set; }
        /// <summary>
        /// Object ID of the first file owner.
        /// </summary>
        public int ObjectId { get; set; }
        /// <summary>
        /// Object version of the first file owner.
        /// </summary>
        public int ObjectVersion { get; set; }
        /// <summary>
        /// Access to the Vault if available.
        /// </summary>
        public MFilesAPI.Vault Vault { get; set; }
        public FileInfoList(List<FileInfo> files)
        {
            Files = files ?? new List<FileInfo>();
        }

        /// <summary>
        /// Returns the list of files filtered by extension(s). Multiple extensions can be specified, comma-separated e.g. "docx,xlsx,pdf"
        /// </summary>
        /// <param name="extensionFilter">List of file extensions, comma-separated.</param>
        /// <returns>List of files matching the filter.</returns>
        public FileInfoList Filter(string extensionFilter)
        {
            // Returns this same instance rather than a copy when there is no filter.
            if (string.IsNullOrEmpty(extensionFilter))
                return this;

            // Entries are trimmed, lowercased and stripped of leading dots, so " .PDF, docx,"
            // becomes {pdf, docx}.
            var extensions = extensionFilter.Split(',')
                .Select(e => e.Trim().TrimStart('.').ToLowerInvariant())
                .Where(e => !string.IsNullOrEmpty(e))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Files with a null extension are matched against the empty string, and no blank
            // filter entry survives, so they are always left out.
            var filteredFiles = Files.Where(f => extensions.Contains(f.Extension?.ToLowerInvariant() ?? "")).ToList();

            // The owner and vault data are copied, so links still work on the filtered list.
            return new FileInfoList(filteredFiles)
            {
                VaultGuid = VaultGuid,
                ObjectType = ObjectType,
                ObjectId = ObjectId,
                ObjectVersion = ObjectVersion,
                Vault = Vault
            };
        }

        /// <summary>
        /// Returns M-Files desktop link for a file in the list.
        /// Format: m-files://show/{VaultGuid}/0-{ObjectType}/{ObjectId}/{ObjectVersion}/0-{FileId}?object={ObjectType}-{ObjectId}-{ObjectVersion}
        /// </summary>
        /// <param name="file">The file to get the link for.</param>
        /// <returns>Desktop client link for M-Files</returns>
        public string GetMFilesLink(FileInfo file)
        {
            GetFileOwner(file, out var objType, out var objId, out var objVer);
            return $"m-files://show/{VaultGuid}/0-{objType}/{objId}/{objVer}/0-{file.Id}?object={objType}-{objId}-{objVer}";
        }

        /// <summary>
        /// Returns M-Files web client link for a file in the list.
        /// </summary>
        /// <param name="file">The file to get the link for.</param>
        /// <returns>Web client link for M-Files.</returns>
        public string GetWebLink(FileInfo file)
        {
            // Without a vault no object can be built, so null is returned and no link is
            // attempted.
            if (Vault == null)
                return null;

            try
            {
                GetFileOwner(file, out var objType, out var objId, out var objVer);
                var objVerEx = new ObjVerEx(Vault, objType, objId, objVer);
                return UrlHelper.GetMFilesLink(objVerEx, false);
            }
            catch
            {
                return null;
            }
        }

        private void GetFileOwner(FileInfo file, out int objType, out int objId, out int objVer)
        {
            // Type 0 with ID 0 means the file has no owner of its own, so the list-level owner is
            // used.
            var isFileObject = file.OwnerObjectId != 0 || file.OwnerObjectType != 0;
            objType = isFileObject ? file.OwnerObjectType : ObjectType;
            objId = isFileObject ? file.OwnerObjectId : ObjectId;
            objVer = isFileObject ? file.OwnerObjectVersion : ObjectVersion;
        }
    }
}
