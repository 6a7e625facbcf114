/*
 * Renames the files of an object version by adding a configured prefix and postfix to each file
 * title when the operation type is PrefixPostfix. Placeholders in both affixes are expanded
 * against the object before they are compared or added. A file is renamed only if its title
 * actually changes.
 */
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using System.Collections.Generic;

namespace ConsultingPropertyCalculator
{
    public class FileOperation : Calculation
    {
        private readonly FileOperationConfig operationConfig;

        public FileOperation(CommonCalculationSettings calculationSettings, FileOperationConfig operationConfig) : base(calculationSettings)
        {
            this.operationConfig = operationConfig;
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (operationConfig == null)
            {
                Logger.Error($"File operation configuration is not set up.");
                return;
            }

            switch (operationConfig.OperationType)
            {
                case FileOperationType.PrefixPostfix:
                    RenameFiles(obj);
                    break;
            }
        }

        private void RenameFiles(ObjVerEx obj)
        {
            // Files are fetched in their modifiable form for the object version being handled, and
            // each extension is passed back unchanged.
            var files = obj.Vault.ObjectFileOperations.GetFilesForModificationInEventHandler(obj.ObjVer);
            foreach (ObjectFile file in files)
            {
                string updatedName = GetUpdatedName(obj, file.Title);
                if (updatedName != file.Title)
                    obj.Vault.ObjectFileOperations.RenameFile(obj.ObjVer, file.FileVer, updatedName, file.Extension, true);
            }
        }

        /// <summary>
        /// For example, prefix "A-" turns the title "Report" into "A-Report"; a title that already
        /// starts with "A-" gets nothing more unless AlwaysAddPrefixAndPostfix is set, in which
        /// case every run adds another copy.
        /// </summary>
        private string GetUpdatedName(ObjVerEx obj, string oldName)
        {
            string r = oldName;
            // The check is done against the expanded text, so a prefix with placeholders is added
            // again only when its value has changed.
            if (!string.IsNullOrEmpty(operationConfig.Prefix))
            {
                if (!r.StartsWith(obj.ExpandPlaceholderText(operationConfig.Prefix, true)) || operationConfig.AlwaysAddPrefixAndPostfix)
                    r = obj.ExpandPlaceholderText(operationConfig.Prefix, true) + r;
            }
            if (!string.IsNullOrEmpty(operationConfig.Postfix))
            {
                if (!r.EndsWith(obj.ExpandPlaceholderText(operationConfig.Postfix, true)) || operationConfig.AlwaysAddPrefixAndPostfix)
                    r = r + obj.ExpandPlaceholderText(operationConfig.Postfix, true);
            }

            return r;
        }

        /// <summary>
        /// Returns no findings, so a missing configuration shows up only as a log error during
        /// Calculate.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ValidationFinding> Validate()
        {
            return new List<ValidationFinding>();
        }
    }
}
