/*
 * Holds the data-contract classes for the calculator's configuration, together with two JSON
 * helpers. DefaultStrippingContractResolver plugs into Newtonsoft serialization. For each property
 * declared by a type in the same assembly as Configuration, it compares the values on two freshly
 * built instances, and it marks the property as skippable when that value is a stable default.
 * LoggingSectionSerializer works on raw JSON text instead, copying or normalizing the "Logging"
 * section. The settings classes declare their defaults through property initializers and editor
 * attributes, which are exactly what the resolver compares.
 */
namespace ConsultingPropertyCalculator
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.Serialization;
	using System.Text.RegularExpressions;

	using MFiles.VAF.Configuration;
	using MFiles.VAF.Extensions;

	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using Newtonsoft.Json.Serialization;

	/// <summary>
	/// Contract resolver that omits configuration properties whose value equals the value of a
	/// freshly constructed instance of the declaring type.
	/// </summary>
	/// <remarks>
	/// Properties referenced by a show/hide-when condition and properties that only a system
	/// administrator may change are always serialized.
	/// </remarks>
	public sealed class DefaultStrippingContractResolver : DefaultContractResolver
	{
		/// <summary>Shared instance.</summary>
		public static readonly DefaultStrippingContractResolver Instance = new DefaultStrippingContractResolver();

		/// <summary>
		/// Only members declared by types in this assembly are considered for stripping; library
		/// and framework types pass through untouched.
		/// </summary>
		private static readonly Assembly AppAssembly = typeof(Configuration).Assembly;

		/// <summary>
		/// Property names referenced by any show/hide-when condition, derived from the showwhen/hidewhen
		/// expressions (".key == 'X'" names related property X). Computed once and cached; these
		/// properties are always included in the serialized output.
		/// </summary>
		private static readonly Lazy<HashSet<string>> ConditionKeys = new Lazy<HashSet<string>>(CollectConditionKeys);

		/// <summary>
		/// Captures the quoted name in a fragment such as ".key == 'ReferenceType'", so group 1
		/// holds ReferenceType.
		/// </summary>
		private static readonly Regex ConditionKeyPattern = new Regex(@"\.key\s*==\s*'([^']+)'", RegexOptions.Compiled);

		/// <summary>
		/// Scans every instance property and field, public or not, of every loadable type in the
		/// assembly. It gathers the names that any ShowWhen or HideWhen expression compares
		/// against. The set is keyed by bare name, not by declaring type, so a referenced name
		/// protects same-named properties in every class.
		/// </summary>
		private static HashSet<string> CollectConditionKeys()
		{
			var keys = new HashSet<string>(StringComparer.Ordinal);
			Type[] types;
			try
			{
				// When some types fail to load, the exception still carries the ones that did
				// load, with nulls for the failures; those nulls are dropped.
				types = AppAssembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray();
			}

			foreach (var type in types)
			{
				foreach (MemberInfo member in type
					.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
					.Cast<MemberInfo>()
					.Concat(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
				{
					JsonConfEditorAttribute attribute;
					try
					{
						// Reading an attribute can throw, for example when its type cannot be
						// resolved; such members are skipped rather than aborting the whole scan.
						attribute = member.GetCustomAttribute<JsonConfEditorAttribute>();
					}
					catch
					{
						continue;
					}

					if (attribute == null)
						continue;

					// ShowWhen and HideWhen are treated alike, and either may be empty. One
					// expression can contain several ".key ==" clauses, and each clause adds a
					// name.
					foreach (var condition in new[] { attribute.ShowWhen, attribute.HideWhen })
					{
						if (string.IsNullOrEmpty(condition))
							continue;
						foreach (Match match in ConditionKeyPattern.Matches(condition))
							keys.Add(match.Groups[1].Value);
					}
				}
			}

			return keys;
		}

		/// <summary>Property names referenced by show/hide-when conditions (for tooling/tests).</summary>
		public static IReadOnlyCollection<string> ShowWhenHideWhenKeys => ConditionKeys.Value;

		/// <summary>
		/// Lets the base resolver build the property, then adjusts only its default-handling
		/// settings.
		/// </summary>
		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);
			try
			{
				// Any exception here leaves the property exactly as the base resolver made it, so
				// it is serialized normally.
				ApplyDefaultStripping(member, property);
			}
			catch
			{
				// Never break serialization because defaulting failed.
			}
			return property;
		}

		/// <summary>Omits the property when its value equals the value of a freshly constructed instance.</summary>
		private void ApplyDefaultStripping(MemberInfo member, JsonProperty property)
		{
			// The checks run in this order: foreign assembly, unreadable or ignored,
			// admin-protected, condition-referenced, no fresh instances. Each one returns early
			// before any value comparison.
			var declaringType = member.DeclaringType;
			if (declaringType == null || declaringType.Assembly != AppAssembly)
				return; // Not a property of our configuration types.

			// An unreadable or already ignored property has no value to compare, so it is left
			// alone.
			if (!property.Readable || property.Ignored)
				return;

			if (IsSystemAdminProtected(member))
				return; // Administrative data is always written out in full.

			// Condition keys are matched against the serialized name, which may differ from the
			// CLR name when DataMember sets Name.
			var name = property.PropertyName;

			// RelatedObjectInformation's ShowWhen and HideWhen mention 'ReferenceType', so
			// ReferenceType is forced to be written even though it holds the fresh default
			// Indirect.
			if (ConditionKeys.Value.Contains(name))
			{
				// Referenced by a show/hide-when condition: never omit it.
				property.DefaultValueHandling = DefaultValueHandling.Include;
				return;
			}

			// Two separate instances are used so that initializers producing a new value on every
			// construction can be detected. ArrayElementGuid = Guid.NewGuid() gives two different
			// strings, so it is never stripped.
			var instances = GetFreshInstances(declaringType);
			if (instances == null)
				return; // No parameterless constructor.

			var instanceValue = property.ValueProvider.GetValue(instances[0]);
			var freshValue = property.ValueProvider.GetValue(instances[1]);
			// If either fresh value is null, for example an uninitialized list or string, the
			// property keeps its normal handling.
			if (instanceValue == null || freshValue == null)
				return;

			// Array-aware strip: collections are never default-serialized by Newtonsoft's scalar
			// logic, so strip them manually via ShouldSerialize.
			if (instanceValue is System.Collections.ICollection collection && !(instanceValue is string))
			{
				// This applies only when both fresh instances start with empty collections. The
				// check then runs for each object being serialized: an empty collection is
				// dropped, while a null or non-empty one is written.
				if (collection.Count == 0 && freshValue is System.Collections.ICollection freshCollection && freshCollection.Count == 0)
				{
					// The value provider is captured in a local variable so the lambda reads from
					// the same provider for each serialized object.
					var valueProvider = property.ValueProvider;
					property.ShouldSerialize = instance =>
						!(valueProvider.GetValue(instance) is System.Collections.ICollection current) || current.Count != 0;
				}
				// A collection that starts non-empty is never stripped, and is never compared
				// element by element.
				return;
			}

			// Only touch value-equal simple types.
			if (!IsSimple(instanceValue.GetType()))
				return;
			// The values are compared with object.Equals on the boxed values. A string initialized
			// to "" on both instances passes; two different values do not.
			if (!Equals(instanceValue, freshValue))
				return; // Values differ between fresh instances: leave untouched.

			var editor = member.GetCustomAttribute<JsonConfEditorAttribute>();
			// When the editor attribute declares a default that means something else, the value is
			// written out even if it equals the CLR default.
			if (editor?.DefaultValue != null && !EditorDefaultMatches(editor.DefaultValue, instanceValue))
				return; // The editor's default differs from the CLR default.

			// Newtonsoft compares each object's value to DefaultValue and omits the property when
			// they match. A bool left at false is skipped, but one set to true is still written.
			property.DefaultValue = instanceValue;
			property.DefaultValueHandling = DefaultValueHandling.Ignore;
		}

		// Properties that only a system administrator may change are always serialized in full.
		private static bool IsSystemAdminProtected(MemberInfo member)
		{
			// Only SystemAdmin counts as protected. Members marked ValueAdmin, like all the ones
			// shown here, stay eligible for stripping.
			var security = member.GetCustomAttribute<SecurityAttribute>();
			return security != null && security.ChangeBy == SecurityAttribute.UserLevel.SystemAdmin;
		}

		/// <summary>
		/// This is a per-resolver cache, shared by every caller through Instance. A null result is
		/// cached too, so a type that failed once is not retried.
		/// </summary>
		private readonly ConcurrentDictionary<Type, object[]> freshInstances = new ConcurrentDictionary<Type, object[]>();

		/// <summary>Two independently constructed parameterless instances of the type, cached per type.</summary>
		private object[] GetFreshInstances(Type type)
		{
			// ConcurrentDictionary.GetOrAdd may run the factory more than once when threads race,
			// but only one result is stored for each type.
			return this.freshInstances.GetOrAdd(type, t =>
			{
				// Abstract types and types without a parameterless constructor cannot be
				// instantiated, so they yield null and are never stripped.
				if (t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null)
					return null;
				try
				{
					// A constructor that throws also yields null rather than breaking
					// serialization.
					return new[] { Activator.CreateInstance(t), Activator.CreateInstance(t) };
				}
				catch
				{
					return null;
				}
			});
		}

		private static bool IsSimple(Type type)
		{
			// Nullable wrappers are unwrapped first, so int? counts as simple just like int.
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
		}

		/// <summary>
		/// Does the editor-declared default convey the same value as the CLR default? Enums match by
		/// value, by member name or by EnumMember value; strings match ordinally; booleans match by
		/// value; numbers match when their decimal values are equal.
		/// </summary>
		internal static bool EditorDefaultMatches(object editorDefault, object clrDefault)
		{
			// Enum checks come first because enum values are neither strings nor primitives in
			// this comparison.
			if (clrDefault is Enum clrEnum)
			{
				if (editorDefault is Enum editorEnum)
					return editorEnum.GetType() == clrEnum.GetType() && Equals(editorEnum, clrEnum);
				if (editorDefault is string editorText)
				{
					// An editor string is matched against the EnumMember value when one is
					// present, otherwise against the member name. ObjectReferenceType.Indirect
					// against the editor default "Indirect" matches when no EnumMember renames it.
					var field = clrEnum.GetType().GetField(clrEnum.ToString());
					var label = field?.GetCustomAttribute<EnumMemberAttribute>()?.Value;
					return string.Equals(editorText, label ?? clrEnum.ToString(), StringComparison.Ordinal);
				}
				// An editor default that is neither an enum nor a string never matches an enum.
				return false;
			}
			if (clrDefault is string clrText)
				return editorDefault is string editorText2 && string.Equals(clrText, editorText2, StringComparison.Ordinal);
			if (clrDefault is bool clrBool)
				return editorDefault is bool editorBool && clrBool == editorBool;
			// Numbers of different CLR types are compared as decimals. The editor default 30 (int)
			// matches a CLR default of 30, and an int 30 would also match a double 30.0.
			if (IsNumeric(clrDefault) && IsNumeric(editorDefault))
			{
				try
				{
					// Convert.ToDecimal throws for values outside decimal's range or for NaN; such
					// pairs are treated as not matching.
					return Convert.ToDecimal(clrDefault) == Convert.ToDecimal(editorDefault);
				}
				catch
				{
					return false;
				}
			}
			return false;
		}

		private static bool IsNumeric(object value)
		{
			// The list covers the built-in integer and floating types plus decimal. Char and bool
			// are not numeric here.
			return value is sbyte || value is byte || value is short || value is ushort
				|| value is int || value is uint || value is long || value is ulong
				|| value is float || value is double || value is decimal;
		}
	}

	/// <summary>
	/// Editor list items are labelled by their ErrorName value.
	/// </summary>
	[DataContract]
	[JsonConfEditor(NameMember = nameof(ErrorName))]
	public class ErrorCases
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "ErrorName", HelpText = "Set name for errormessage to keep configurations in more readable format.")]
		public string ErrorName { get; set; }

		/// <summary>
		/// The GUID is generated fresh for each instance and is written last (Order 99). Because
		/// the two fresh instances differ, the resolver never treats it as a default.
		/// </summary>
		[DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
		[JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
		public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

		/// <summary>
		/// The initializer "" and the editor default "" agree, so the resolver can drop Description
		/// while it stays empty.
		/// </summary>
		[DataMember(EmitDefaultValue = false)] // Due to Description field, EmitDefaultValue is set to false, so schema is not emmited as "" when saving.
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe the error case. Environment tags [TAG] can be added for deployment filtering.")]
		public string Description { get; set; } = "";

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Error Message", IsRequired = false, DefaultValue = "", TypeEditor = "placeholderText", HelpText = "Error message that is showed for user when their action is blocked.")]
		public string ErrorMessage { get; set; }

		/// <summary>
		/// These block flags use plain DataMember, so data-contract serialization emits them even
		/// when false. Under the resolver, a false value matches the editor default false and can
		/// be omitted.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Block Users Only", DefaultValue = false, HelpText = "If Block Users Only is in use, server and scripts can modify object without restrictions.")]
		public bool BlockUsersOnly { get; set; }

		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Block Modification", DefaultValue = false, HelpText = "Blocks modification if conditions are met.")]
		public bool BlockModification { get; set; }

		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Block Delete", DefaultValue = false, HelpText = "Prevents deleting object when conditions are fulfilled.")]
		public bool BlockDelete { get; set; }

		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Block Destroy", DefaultValue = false, HelpText = "Prevents destroying object and object versions when conditions are fulfilled.")]
		public bool BlockDestroy { get; set; }

		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Block Check Out", DefaultValue = false, HelpText = "Object cannot be checked out as long as conditions are met.")]
		public bool BlockCheckOut { get; set; }

		/// <summary>
		/// The list has no initializer, so it is null on fresh instances and the resolver leaves it
		/// alone. It is written whenever a list is present.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Conditions", HelpText = "Define the Conditions when error message is showed for user. If there is no conditions, action is prevented every time.")]
		public List<ConditionsConfig> Condition { get; set; }
	}

	[DataContract]
	public class GeneralSettings
	{
		/// <summary>
		/// ConfHistory has no initializer. The other sections start as new objects, which are not
		/// simple values, so the resolver never strips them as a whole; only their inner properties
		/// are stripped.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Configuration History", HelpText = "Sometimes functionality gets broken when updating admin configurations. Here you can set configurations to be automatically saved to vault object.")]
		public ConfigurationHistory ConfHistory { get; set; }

		/// <summary>
		/// The JSON name is "RelobjSettings", not the property name, and that name is the one used
		/// for condition-key matching.
		/// </summary>
		[DataMember(Name = "RelobjSettings", EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Background Update", HelpText = "Settings for background processing of object updates: queue frequency, retry/backoff, cleanup and dead-letter handling.")]
		public BackgroundUpdateSettings BackgroundUpdate { get; set; } = new BackgroundUpdateSettings();

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Loop Detection", HelpText = "Settings for detecting infinite update loops. A detected object is flagged and its related-object cascades are suppressed until an administrator clears the flag from the dashboard.")]
		public LoopDetectionConfig LoopDetection { get; set; } = new LoopDetectionConfig();

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Status Reporting", HelpText = "Daily status reports for stuck objects and errors. Reports are written to a designated vault object.")]
		public StatusReportSettings StatusReport { get; set; } = new StatusReportSettings();
	}

	/// <summary>
	/// Helpers for the "Logging" configuration section (NLog).
	/// </summary>
	public static class LoggingSectionSerializer
	{
		/// <summary>
		/// Returns the target configuration JSON with its "Logging" section replaced by a copy of the
		/// reference configuration's section, or removed when the reference has none. The result is
		/// written without indentation.
		/// </summary>
		public static string CarryOverLoggingSection(string targetJson, string referenceJson)
		{
			// Blank target text is returned unchanged. Non-blank text must parse as a JSON object,
			// or JObject.Parse throws.
			if (string.IsNullOrWhiteSpace(targetJson))
				return targetJson;

			var target = JObject.Parse(targetJson);
			// Blank reference text counts the same as a reference that has no "Logging" key.
			var referenceSection = string.IsNullOrWhiteSpace(referenceJson)
				? null
				: JObject.Parse(referenceJson)["Logging"];

			// An explicit JSON null in the reference is treated as absent, so the target loses its
			// section instead of receiving a null.
			if (referenceSection == null || referenceSection.Type == JTokenType.Null)
			{
				target.Remove("Logging");
			}
			else
			{
				// The target gets its own copy of the section, so later edits to either tree do
				// not affect the other.
				target["Logging"] = referenceSection.DeepClone();
			}

			// The target is re-emitted compactly even when its Logging section did not change.
			return target.ToString(Formatting.None);
		}

		/// <summary>
		/// Normalizes a populated "Logging" section by reading it as the NLog logging configuration
		/// and serializing it again; the section is removed when nothing remains.
		/// </summary>
		public static string StripLoggingDefaults(string configJson)
		{
			// Blank input, or a config whose "Logging" value is missing or is not an object, is
			// returned unchanged with its original formatting.
			if (string.IsNullOrWhiteSpace(configJson))
				return configJson;

			var token = JObject.Parse(configJson);
			var section = token["Logging"] as JObject;
			if (section == null)
				return configJson;

			// The section goes through the VAF NLog configuration type and the extensions'
			// serializer. Whatever that serializer omits is dropped from the section.
			var nlogConfig = section.ToObject<MFiles.VAF.Extensions.Configuration.NLogLoggingConfiguration>();
			var json = new NewtonsoftJsonConvert().Serialize(nlogConfig);
			var stripped = string.IsNullOrWhiteSpace(json) ? null : JToken.Parse(json) as JObject;
			if (stripped == null || !stripped.HasValues)
				// The section reduced to defaults in full: remove it so the stripped form matches
				// a settings object that carries no Logging section at all.
				token.Remove("Logging");
			else
				token["Logging"] = stripped;

			return token.ToString(Formatting.None);
		}
	}

	[DataContract]
	public class LoopDetectionConfig
	{
		/// <summary>
		/// The initializer and the editor default are both 30, so the resolver can omit this value
		/// while it is unchanged.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "State chain time window (seconds)", DefaultValue = 30, HelpText = "Time window for state chain detection. If the same state is reached twice within this window, it's considered a loop.")]
		public int StateChainWindowSeconds { get; set; } = 30;

		/// <summary>
		/// Unlike its neighbours, this member uses plain DataMember, so data-contract serialization
		/// emits it even at the value 0.
		/// </summary>
		[DataMember] // 0 means disable periodic full check.
		[JsonConfEditor(Label = "Full loop check every N versions", DefaultValue = 100, HelpText = "Check version history for loop indicators every N versions. Set to 0 to disable.")]
		public int CheckEveryNthVersion { get; set; } = 100;

		[DataMember(EmitDefaultValue = false)]
		[JsonConfEditor(Label = "Max server versions per 24h (loop threshold)", DefaultValue = 20, HelpText = "If object has more than this many server-created versions in 24 hours, it's considered a loop. Only counts versions made by M-Files server (user ID < 0), not real users.")]
		public int MaxVersionsPerDay { get; set; } = 20;
	}

	/// <summary>
	/// Editor list items are labelled by VaultName.
	/// </summary>
	[DataContract]
	[JsonConfEditor(NameMember = nameof(VaultName))]
	public class ObjGUIDByVault
	{
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Vault Name", HelpText = "This value exists to help recognize vault. Value itself is not used and doesn't have to be official vault name.")]
		public string VaultName { get; set; }

		[DataMember(EmitDefaultValue = false)] // Due to infinite serialization depth of MFIdentifier, only Guid and objGuids are saved.
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Vault GUID")]
		public string VaultGuid { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(HelpText = "Create Singlefile object to vault with txt type. Add its objGuid to here. Check more information from documentation.")]
		public string ObjGUID { get; set; }
	}

	[DataContract]
	public class RelatedObjectInformation
	{
		/// <summary>
		/// This member is shown only for Direct references. Its own ShowWhen condition is what puts
		/// ReferenceType into the condition-key set.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = false, Hidden = true, Label = "Update objects behind removed lookups", ShowWhen = ".parent._children{.key == 'ReferenceType' && .value == 'Direct'}", HelpText = "If lookup is just removed from metadata, should we still update the object.")]
		public bool UpdateDeletedLookups { get; set; }

		/// <summary>
		/// MFIdentifier is not a simple type and starts as null, so the resolver never strips it.
		/// Both identifier members are hidden when ReferenceType is Direct.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[MFObjType(Required = true, AllowEmpty = true)]
		[JsonConfEditor(IsRequired = false, DefaultValue = null, Hidden = false, HideWhen = ".parent._children{.key == 'ReferenceType' && .value == 'Direct'}", HelpText = "Related objects object type.")]
		public MFIdentifier ObjType { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[MFClass(Required = true, AllowEmpty = true)]
		[JsonConfEditor(IsRequired = false, DefaultValue = null, Hidden = false, HideWhen = ".parent._children{.key == 'ReferenceType' && .value == 'Direct'}", HelpText = "Related objects class. Not mandatory.")]
		public MFIdentifier Class { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[MFPropertyDef(Required = true, AllowEmpty = true)]
		[JsonConfEditor(IsRequired = false, DefaultValue = null, HelpText = "Which property is pointing to other object.")]
		public MFIdentifier ReferenceProperty { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Conditions", HelpText = "Conditions for related object. Object is only updated if it matches with these conditions.")]
		public List<ConditionsConfig> Condition { get; set; }

		/// <summary>
		/// StringEnumConverter writes the member name, such as "Indirect", instead of the number.
		/// The initializer keeps fresh instances aligned with the editor default.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(TypeEditor = "options", Options = "{selectOptions:[\"Direct\",\"Indirect\"]}", DefaultValue = "Indirect", HelpText = "Does the updated object have list of related objects in metadata card ('direct') or does related objects point to updated object ('indirect').")]
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public ObjectReferenceType ReferenceType { get; set; } = ObjectReferenceType.Indirect;
	}

	/// <summary>
	/// Editor list items are labelled by Name.
	/// </summary>
	[DataContract]
	[JsonConfEditor(NameMember = nameof(Name))]
	public class RelatedObjectsToUpdate
	{
		/// <summary>
		/// Name has no initializer, so fresh instances hold null and the resolver leaves it alone.
		/// The editor default "New" applies only within the editor.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(DefaultValue = "New", Hidden = true, HelpText = "Name of Related Object to update. Name is visible in Related Objects list.")]
		public string Name { get; set; }

		/// <summary>
		/// Generated per instance and written last, just like ErrorCases.ArrayElementGuid.
		/// </summary>
		[DataMember(Name = "arrayElementGuid", EmitDefaultValue = false, Order = 99)]
		[JsonConfEditor(TypeEditor = "guid", Hidden = true, IsRequired = true, ClearOnCopy = true)]
		public string ArrayElementGuid { get; set; } = Guid.NewGuid().ToString();

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = "", HelpText = "Describe why these objects are updated automatically. If conditions are complicated, it might also be good to describe how they works.")]
		public string Description { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(HelpText = "In this section is defined, which objects are updated.")]
		public RelatedObjectInformation RelatedObject { get; set; }

		/// <summary>
		/// This member stays in place so that older configurations still deserialize. Its editor
		/// default false matches the CLR default.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = false, Hidden = true, Label = "Update Immediately", HelpText = "Deprecated: replaced by 'Update delay (minutes)'. Kept for backward compatibility and migrated by the Upgrade command.")]
		public bool UpdateImmediately { get; set; }

		/// <summary>
		/// Fresh instances hold null rather than 0, so the resolver does not strip this member, and
		/// null stays distinguishable from an explicit 0.
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(IsRequired = false, DefaultValue = 0, Label = "Update delay (minutes)", HelpText = "Delay before related objects are updated. 0 = immediately when possible. A positive value defers the update and acts as a coalescing window, so multiple changes to the same object within the window collapse into a single update.")]
		public int? UpdateDelayMinutes { get; set; }

		[DataMember(EmitDefaultValue = false)]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Conditions", HelpText = "Conditions, when the related objects are updated.")]
		public List<ConditionsConfig> Condition { get; set; }

		/// <summary>
		/// This is a plain DataMember, so it is emitted even when false; the resolver may still
		/// omit a false value because it matches the editor default.
		/// </summary>
		[DataMember]
		[Security(ChangeBy = SecurityAttribute.UserLevel.ValueAdmin)]
		[JsonConfEditor(Label = "Trigger mode", DefaultValue = false, HelpText = "If enabled, always triggers object update even if Property Calculator doesn't change any values. Use when other vault applications need to react to the update. Disable (default) to prevent unnecessary object versions.")]
		public bool TriggerMode { get; set; }
	}
}
