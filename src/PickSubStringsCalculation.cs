/*
 * Extracts parts of a text built from placeholders on an object and saves each part to its own
 * property. Calculate expands the source text once, then applies each configured substring rule in
 * order with a regex. When removal is enabled, each extracted part is cut from the working string,
 * so later rules search only what remains. A failure stops the remaining rules and, depending on
 * the error-case setting, becomes a user-facing exception, a log entry, or nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ConsultingPropertyCalculator.Common;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;

namespace ConsultingPropertyCalculator
{
    public class PickSubStringsCalculation : Calculation
    {
     
        /// <summary>
        /// Holds the source template, the ordered substring rules, the removal flag and the error
        /// handling choice that every rule shares.
        /// </summary>
        private readonly PickSubStringsCalculationConfig confs;

        public PickSubStringsCalculation(CommonCalculationSettings calculationSettings, PickSubStringsCalculationConfig confs) : base(calculationSettings)
        {
            this.confs = confs;
        }

        public override IEnumerable<ValidationFinding> Validate()
        {
        
            // Produces an empty sequence, so this calculation never reports configuration
            // findings.
            yield break;
        }

        public override void Calculate(ObjVerEx obj)
        {
            if (obj == null || confs == null)
            {
                Logger.Error($"Substring configurations are invalid.");
                return;
            }

            if(confs.PickSubstringsFrom == null || confs.PickSubstringsFrom == "")
            {
                Logger.Error($"Substring configurations are invalid. Pick Substrings from cannot be empty.'");
            }


            try
            {
                // Placeholders are resolved against the object before matching, so the same
                // configuration yields different source text for each object.
                var sourceString = obj.ExpandPlaceholderText(confs.PickSubstringsFrom);

                if(sourceString == null || sourceString == "")
                {
                    return; //in empty input we quit
                }

                //Sub settings
                if(confs.SubStrings != null && confs.SubStrings.Count > 0)
                {
                    foreach (var subConf in confs.SubStrings)
                    {
                        // Rules without a pattern are skipped silently, whereas a pattern that
                        // expands to empty throws and ends processing.
                        if(subConf.RegExp != null && subConf.RegExp != "")
                        {
                            var regExpPattern = obj.ExpandPlaceholderText(subConf.RegExp);

                            if(regExpPattern == null || regExpPattern == "")
                            {
                                throw new Exception("RegExp cannot be empty.");
                            }

                            // The timeout bounds matching time; exceeding it throws, and the catch
                            // handles that like any other failure.
                            Regex testRegex = new Regex(regExpPattern, RegexOptions.None, Constants.RegexTimeout);

                            var match = testRegex.Match(sourceString);

                            if (!match.Success)
                            {
                                throw new Exception("There is no matches for set pattern.");
                            }
                            else
                            {
                                //If no problems
                                string substring = "";

                                // Example with the source "ABC-123 rest" and the pattern "-\d+",
                                // which matches at index 3: until-mode takes "ABC" and, when
                                // removing, leaves "-123 rest", while first-match mode takes
                                // "-123" and leaves "ABC rest". An unknown condition type leaves
                                // the substring empty, and that empty string is still saved.
                                switch (subConf.ConditionType)
                                {
                                    case "Pick text until RegExp":
                                        {
                                            substring = sourceString.Substring(0, match.Index);

                                            if (confs.RemoveSubstringFromMainString)
                                            {
                                                sourceString = sourceString.Remove(0, substring.Length);
                                            }

                                            break;
                                        }
                                    case "Pick first founded RegExp":
                                        {
                                            if (subConf.PickOnlySubexpression)
                                            {
                                                // Takes only the group named value. If the pattern
                                                // defines no such group, the group is unsuccessful
                                                // with an empty value, so an empty string is saved
                                                // and nothing is removed.
                                                var value = match.Groups["value"];
                                                substring = value.Value;

                                                if (confs.RemoveSubstringFromMainString)
                                                {
                                                    sourceString = sourceString.Remove(value.Index, value.Length);
                                                }
                                            }
                                            else
                                            {
                                                substring = sourceString.Substring(match.Index, match.Length);

                                                if (confs.RemoveSubstringFromMainString)
                                                {
                                                    sourceString = sourceString.Remove(match.Index, match.Length);
                                                }
                                            }
                                            break;
                                        }
                                }

                                //We save the substring
                                if(subConf.SaveSubStringTo != null)
                                {
                                    var saveTo = PropertyDefCache.GetPropertyDef(subConf.SaveSubStringTo);
                                    // Each rule saves as soon as it succeeds, so properties set by
                                    // earlier rules stay set even if a later rule fails.
                                    obj.SetProperty(saveTo.ID, saveTo.DataType, substring);
                                }
                                
                            }
                        }
                    }
                }
                

            }
            catch (Exception e)
            {
                // Any other InErrorCase value swallows the error without a log entry.
                if(confs.InErrorCase == "Show error for user")
                {
                    throw new Exception(confs.ErrorMessageForUser);
                }
                else if (confs.InErrorCase == "Write error to log")
                {
                    Logger.Error(e, $"Substrings cannot be created from following string: {confs.PickSubstringsFrom}");
                }
            }
        }
    }
}
