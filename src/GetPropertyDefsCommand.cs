/*
 * Lists the vault's property definitions for the admin dashboard as JSON. GetPropertyDefs reads
 * every definition from the vault, drops the IDs held in ExcludedPropertyIds, and maps each
 * remaining one to a PropertyDefInfo carrying its ID, name, data type (as number and enum name),
 * first semantic alias and brace-free GUID. The whole list is sent back in a single
 * UpdateDashboardContent directive; if reading the definitions fails, an object holding only the
 * error message is sent instead.
 */
using System;
using System.Collections.Generic;
using MFiles.VAF;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFiles.VAF.Configuration.Domain;
using MFiles.VAF.Configuration.Domain.ClientDirective;
using MFiles.VAF.Configuration.Interfaces.Domain;
using MFilesAPI;
using Newtonsoft.Json;
using ConsultingPropertyCalculator;

namespace ConsultingPropertyCalculator
{
    /// <summary>
    /// Admin command for getting property definitions list.
    /// </summary>
    public class GetPropertyDefsCommand
    {
        /// <summary>
        /// The dashboard reaches GetPropertyDefs through this exact string, because Create
        /// registers it as the command ID.
        /// </summary>
        public const string CommandId = "__GetPropertyDefs";

        // Built-in properties to exclude
        private static readonly HashSet<int> ExcludedPropertyIds = new HashSet<int>
        {
            81,
            82,
            83,
        };

        public static CustomDomainCommand Create()
        {
            return new CustomDomainCommand
            {
                ID = CommandId,
                DisplayName = "Get Property Definitions",
                Locations = new List<ICommandLocation>(),
                Execute = GetPropertyDefs
            };
        }

        private static void GetPropertyDefs(IConfigurationRequestContext context, ClientOperations clientOps)
        {
            var definitions = new List<PropertyDefInfo>();

            try
            {
                var vault = context.Vault;

                // Get all property definitions from the vault
                var propertyDefs = vault.PropertyDefOperations.GetPropertyDefs();

                // Entries keep the order in which the vault returns them; nothing here sorts them.
                foreach (PropertyDef propDef in propertyDefs)
                {
                    // Skip built-in properties that can't be used for calculations
                    if (ExcludedPropertyIds.Contains(propDef.ID))
                    {
                        continue;
                    }

                    // DataType is stored twice: as the integer value of MFDataType and as the enum
                    // member's name. For example, a text property gives its numeric value plus the
                    // string "MFDatatypeText".
                    var info = new PropertyDefInfo
                    {
                        Id = propDef.ID,
                        Name = propDef.Name,
                        DataType = (int)propDef.DataType,
                        DataTypeName = propDef.DataType.ToString()
                    };

                    // Try to get alias (semantic alias is the first one typically)
                    try
                    {
                        // The alias read and the GUID read each sit in their own try block. A
                        // failure there only leaves Alias or Guid null, and the definition is
                        // still listed.
                        var aliasRead = vault.PropertyDefOperations.GetPropertyDefAdmin(propDef.ID);
                        
                        if (!string.IsNullOrWhiteSpace(aliasRead.SemanticAliases.Value))
                        {
                            // Semantic aliases may be semicolon-separated; take the first one
                            var aliases = aliasRead.SemanticAliases.Value.Split(';');
                            // For example, a SemanticAliases value of "A.One;A.Two" gives Alias
                            // "A.One". An empty or whitespace-only value leaves Alias null.
                            info.Alias = aliases[0].Trim();
                        }
                    }
                    catch
                    {
                        // Ignore alias errors
                    }

                    // Try to get GUID from the admin definition
                    try
                    {
                        // The admin definition is fetched a second time here rather than reused
                        // from the alias step, so a failure in one read does not affect the other.
                        var guid = vault.PropertyDefOperations.GetPropertyDefAdmin(propDef.ID).PropertyDef.GUID;
                        // Only the outer brace characters are trimmed, so "{1234-ABCD}" becomes
                        // "1234-ABCD".
                        if (!string.IsNullOrWhiteSpace(guid))
                        {
                            // Remove { } brackets
                            info.Guid = guid.Trim('{', '}');
                        }
                    }
                    catch
                    {
                        // Ignore GUID errors
                    }

                    definitions.Add(info);
                }
            }
            catch (Exception ex)
            {
                // When the outer block fails, the whole list is replaced by an object of the form
                // {"error": message}. The return stops the list directive below from also being
                // sent.
                clientOps.Directives.Add(new UpdateDashboardContent
                {
                    Content = JsonConvert.SerializeObject(new { error = ex.Message })
                });
                return;
            }

            // Update the dashboard with results
            clientOps.Directives.Add(new UpdateDashboardContent
            {
                Content = JsonConvert.SerializeObject(definitions)
            });
        }
    }

    /// <summary>
    /// Property definition info for dashboard display.
    /// </summary>
    public class PropertyDefInfo
    {
        /// <summary>
        /// The serialized names come from these JsonProperty attributes. Alias and Guid are written
        /// as null when they were not found.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("alias")]
        public string Alias { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        [JsonProperty("dataType")]
        public int DataType { get; set; }

        [JsonProperty("dataTypeName")]
        public string DataTypeName { get; set; }
    }
}
