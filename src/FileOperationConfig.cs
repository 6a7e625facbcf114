/*
 * Configures a file-name operation: its type, a prefix and postfix that may contain placeholders,
 * and whether they are added even when the name already starts or ends with them.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    [DataContract]
    public class FileOperationConfig
    {
        /// <summary>
        /// The editor defaults to PrefixPostfix. With EmitDefaultValue false, the enum's zero value
        /// is not written out.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(Label = "Operation type", DefaultValue = FileOperationType.PrefixPostfix)]
        public FileOperationType OperationType { get; set; }

        /// <summary>
        /// When false, per the help text, only a missing prefix or postfix is added. A placeholder
        /// whose resolved value changes counts as missing and is added again.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(DefaultValue = false, Label = "Always add prefix and postfix", HelpText = "If set to true prefix and postfix are added even if the file name already starts or ends with the same text. By default only a missing postfix and prefix is added. Note that a changing placeholder value is considered as a missing prefix/postfix and would be always added if it does not match the start or the end of the current file name.")]
        public bool AlwaysAddPrefixAndPostfix { get; set; }

        /// <summary>
        /// Initialized to empty rather than null. EmitDefaultValue false omits only null strings,
        /// so an empty prefix is still written out.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(DefaultValue = "", Label = "Prefix", HelpText = "Prefix to be added to file name(s).", TypeEditor = "placeholderText")]
        public string Prefix { get; set; } = string.Empty;

        [DataMember(EmitDefaultValue = false)]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        [JsonConfEditor(DefaultValue = "", Label = "Postfix", HelpText = "Postfix to be added to file name(s).", TypeEditor = "placeholderText")]
        public string Postfix { get; set; } = string.Empty;
    }
}
