/*
 * Holds the settings that point to where configuration copies are kept, either as one object GUID
 * or as a list of GUIDs by vault.
 */
using MFiles.VAF.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ConsultingPropertyCalculator
{
	[DataContract]
	public class ConfigurationHistory
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Activated", HelpText = "", DefaultValue = false)]
		public bool Activated { get; set; } = false;

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Use Vault Specific Settings", HelpText = "If same configurations is used in several vaults set this to 'yes'", DefaultValue = false)]
		public bool UseVaultSpesificSettings { get; set; } = false;

		/// <summary>
		/// Shown only when UseVaultSpesificSettings is true, and ObjGUID is hidden in that case, so
		/// the two fields take turns in the editor.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(Label = "Object GUID by vault", HelpText = "Collect here the list of objects by vault where configurations are saved.", Hidden = true, ShowWhen = ".parent._children{.key == 'useVaultSpesificSettings' && .value == true}")]
		public List<ObjGUIDByVault> ObjGUIDsbyVault { get; set; } = null;

		/// <summary>
		/// Per its help text, this is the objGuid of a single-file txt object that must be created
		/// in the vault first; it is hidden when vault-specific settings are on.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.System)]
		[JsonConfEditor(HelpText = "Create Singlefile object to vault with txt type. Add its objGuid to here. Check more information from documentation.", HideWhen = ".parent._children{.key == 'useVaultSpesificSettings' && .value == true}")]
		public string ObjGUID { get; set; } = null;
	}
}
