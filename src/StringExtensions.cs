using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ConsultingPropertyCalculator
{
    public static class StringExtensions
    {
        public static bool IsGUID(this string text)
        {
            try
            {
                // Any parse failure, including null, reports false rather than throwing.
                var g = Guid.Parse(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Used when inserting texto into history messages that are surfaced to users. Performance isn't critical here
        /// as it amounts to a single call per execution.
        /// </summary>
        public static string ReplacePlaceholdersWithPropertyDefNames(this string textWithPlaceholders, Vault vault)
        {
            // Replace (PROPERTY_{GUID}), (PROPERTY_{PROPERTYDEFALIAS}) and (PROPERTY_{PROPERTYDEFID})
            string placeholderPattern = @"(PROPERTY_{(?<PropertyDefAliasOrGUID>[^{}]+)})|(PROPERTY_(?<PropertyDefID>[\d]+))";
            // Matches are taken left to right, so names come out in the order the placeholders
            // appear.
            MatchCollection propertyPlaceholders = Regex.Matches(textWithPlaceholders, placeholderPattern, RegexOptions.IgnoreCase);

            List<string> namesFound = new List<string>();
            foreach (Match placeholder in propertyPlaceholders)
            {
                Group propertyDefAliasOrGUID = placeholder.Groups["PropertyDefAliasOrGUID"];
                Group propertyDefID = placeholder.Groups["PropertyDefID"];

                try
                {
                    if (propertyDefAliasOrGUID.Success)
                    {
                        string alias = propertyDefAliasOrGUID.Value;
                        PropertyDef p;
                        if (alias.IsGUID())
                        {
                            // A GUID inside braces is resolved as a GUID first; other text is
                            // treated as an alias.
                            p = vault.PropertyDefOperations.GetPropertyDef(vault.PropertyDefOperations.GetPropertyDefIDByGUID(alias));
                        }
                        else
                        {
                            p = vault.PropertyDefOperations.GetPropertyDef(vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias));
                        }
                        // One name is added per placeholder, so duplicate placeholders produce
                        // duplicate names.
                        namesFound.Add(p.Name);
                    }
                    else if (propertyDefID.Success)
                    {
                        var id = int.Parse(propertyDefID.Value);
                        PropertyDef p = vault.PropertyDefOperations.GetPropertyDef(id);
                        namesFound.Add(p.Name);
                    }
                    else
                    {
                        // Every match has one group set, so this branch is a fallback only.
                        namesFound.Add("<<Unknown reference>>");
                    }
                }
                catch (Exception)
                {
                    // Any lookup failure becomes a marker rather than an exception, keeping the
                    // output aligned with the placeholders.
                    namesFound.Add("<<Unknown reference>>");
                }
            }

            if (namesFound.Count > 0)
            {
                // Each placeholder is replaced in place by its name, in the order found: "x
                // PROPERTY_12 y PROPERTY_{Title}" gives "x NameOf12 y Title" when both resolve.
                int index = 0;
                return Regex.Replace(textWithPlaceholders, placeholderPattern, match => namesFound[index++], RegexOptions.IgnoreCase);
            }

            // Text with no placeholders comes back as it is.
            return textWithPlaceholders;
        }
    }
}
