/*
 * Builds M-Files search conditions from configured property conditions and works out which object
 * classes a configured group covers. The static helpers resolve classes either from one configured
 * class or by narrowing the shared list of all classes with the object-type and class conditions
 * in a configured condition set. The instance methods look up each property's definition through
 * the injected cache. They then choose a constant, a placeholder-expanded value or a pointer to
 * the current object, and pass it to one of two equality-condition builders.
 */
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
    public class SearchFunctionality
    {

        /// <summary>
        /// Maps a property ID to its PropertyDef, whose DataType decides how each condition's value
        /// is built.
        /// </summary>
        private readonly PropertyDefCache propertyDefCache;

        private readonly ILogger logger;

        public SearchFunctionality(PropertyDefCache propertyDefCache)
        {
            this.propertyDefCache = propertyDefCache;
            this.logger = PcLog.GetLogger(typeof(SearchFunctionality));
        }

        /// <summary>
        /// Always sets the value as a multi-select lookup list, so it serves both single and
        /// multi-select lookup properties; the comparison is always Equal.
        /// </summary>
        public static SearchCondition CreateSearchConditionLU(MFIdentifier setValueTo, Lookups lups)
        {
            var sc = new SearchConditionClass();
            sc.Expression.SetPropertyValueExpression((int)setValueTo, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.TypedValue.SetValueToMultiSelectLookup(lups);

            return sc;
        }

        /// <summary>
        /// Custom groups are resolved through their conditions; otherwise the result holds at most
        /// one class, and it is empty when no class is configured or the vault returns null for it.
        /// </summary>
        public static List<ObjectClass> FindPossibleClasses(Vault vault, ClassWithCalculatedProperties group)
        {
            if (group.CustomGroup == true)
            {
                return FindPossibleClassesConditionJA(vault, group.GroupConditions);
            }

            if (group.Class == null)
            {
                return [];
            }

            var @class = vault.ClassOperations.GetObjectClass(group.Class.ID);

            if (@class == null)
            {
                return [];
            }

            return [@class];
        }

        public static List<ObjectClass> FindPossibleClassesConditionJA(Vault vault, SearchConditionsJA searchCond)
        {
            // With no conditions the shared cached list itself is returned; filtering below always
            // builds new lists with ToList, so the shared list is never changed.
            var classes = VaultApplication.AllClasses.Value;
            if (searchCond == null)
            {
                return classes;
            }

            // Only two kinds of condition are used: object-type data status conditions and
            // property conditions on the built-in Class property. All other conditions are
            // ignored, so the result can include classes that those conditions would exclude.
            var conditions = searchCond.ToApiObject(vault).Cast<SearchCondition>().ToList();
            var objectTypeConditions = conditions
                .Where(x => x.Expression.Type == MFExpressionType.MFExpressionTypeDataStatusValue)
                .Where(y => y.Expression.DataStatusValueType == MFStatusType.MFStatusTypeObjectType)
                .ToList();

            var classConditions = conditions
                .Where(x => x.Expression.Type == MFExpressionType.MFExpressionTypePropertyValue)
                .Where(y => y.Expression.DataPropertyValuePropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)
                .ToList();

            if (objectTypeConditions != null && objectTypeConditions.Count > 0)
            {
                // Object-type filtering runs before class filtering; both narrow the same list, so
                // the order does not change the result.
                classes = FilterByConditions(classes, objectTypeConditions, x => x.ObjectType);
            }

            if (classConditions != null && classConditions.Count > 0)
            {
                classes = FilterByConditions(classes, classConditions, x => x.ID);
            }

            return classes;
        }

        /// <summary>
        /// Applies each condition in turn, each narrowing the previous result; the selector chooses
        /// whether the object type ID or the class ID is compared. Example: classes 1, 2 and 3 with
        /// Equal {2, 3} leave [2, 3], then NotEqual {3} leaves [2]. Condition types other than
        /// Equal, In, NotEqual and NotIn leave the list unchanged.
        /// </summary>
        private static List<ObjectClass> FilterByConditions(List<ObjectClass> classes, List<SearchCondition> conditions, System.Func<ObjectClass, int> selector)
        {
            foreach (var condition in conditions)
            {
                // The condition value is read as lookups, and only their Item IDs are compared.
                var lookups = condition.TypedValue.GetValueAsLookups().Cast<Lookup>().ToList();
                var ids = lookups.Select(x => x.Item).ToList();

                if (condition.ConditionType == MFConditionType.MFConditionTypeIn || condition.ConditionType == MFConditionType.MFConditionTypeEqual)
                {
                    classes = classes.Where(x => ids.Contains(selector(x))).ToList();
                }
                else if (condition.ConditionType == MFConditionType.MFConditionTypeNotIn || condition.ConditionType == MFConditionType.MFConditionTypeNotEqual)
                {
                    classes = classes.Where(x => !ids.Contains(selector(x))).ToList();
                }
            }

            return classes;
        }

        /// <summary>
        /// Creates static and dynamic search conditions
        /// </summary>
        /// <param name="propertyCondition"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public SearchCondition CreatePropertyCondition(PropertyCondition propertyCondition, ObjVerEx obj)
        {
            // A missing condition or target property gives null; value types not handled by the
            // switch also fall through to null.
            if (propertyCondition == null || propertyCondition.SetValueTo == null)
            {
                return null;
            }

            var propertydef = propertyDefCache.GetPropertyDef((int)propertyCondition.SetValueTo);

            switch (propertyCondition.ValueType)
            {
                case PropertyValueType.Constant:
                    return GetStaticSearchCondition(propertydef, obj, propertyCondition.StaticValue);
                case PropertyValueType.Dynamic:
                    return GetDynamicSearchCondition(propertydef, propertyCondition.Value, obj);
                case PropertyValueType.PointToCurrentObject:
                    return GetPointerToCurrentObjSearchCondition(propertydef, obj);
            }

            return null;
        }

        /// <summary>
        /// The value is expanded against the object and then split on the separator, and empty
        /// pieces are dropped. Example: "a;b;;c" with ";" gives three Equal conditions. Properties
        /// that are not text or number types produce an empty list.
        /// </summary>
        public List<SearchCondition> CreatePropertyConditionsForList(MFIdentifier property, string value, string separator, ObjVerEx obj)
        {
            var searchConditions = new List<SearchCondition>();
            var propertydef = propertyDefCache.GetPropertyDef((int)property);

            obj
                .ExpandPlaceholders(value, CreatePlaceholderTemplateSettings())
                .Text
                .Split([separator], System.StringSplitOptions.RemoveEmptyEntries)
                .ToList()
                .ForEach(v =>
                {
                    switch (propertydef.DataType)
                    {
                        case MFDataType.MFDatatypeText:
                        case MFDataType.MFDatatypeInteger:
                        case MFDataType.MFDatatypeInteger64:
                        case MFDataType.MFDatatypeFloating:
                        case MFDataType.MFDatatypeMultiLineText:
                            searchConditions.Add(CreateSearchCondition(propertydef.ID, propertydef.DataType, v));
                            break;                    
                    }
                });

            return searchConditions;
        }

        private static SearchCondition GetPointerToCurrentObjSearchCondition(PropertyDef propertydef, ObjVerEx obj)
        {
            // The lookup points at the current object by type and ID only.
            var lup = new LookupClass
            {
                ObjectType = obj.Type,
                Item = obj.ID
            };

            var lups = new LookupsClass
            {
                { -1, lup }
            };

            return CreateSearchConditionLU(propertydef.ID, lups);
        }

        /// <summary>
        /// Both expansion paths share these settings, so lists and single values are expanded the
        /// same way and numbers come out without digit grouping.
        /// </summary>
        private MFiles.VAF.Placeholders.PlaceholderTemplateSettings CreatePlaceholderTemplateSettings()
        {
            return new MFiles.VAF.Placeholders.PlaceholderTemplateSettings
            {
                HideMissingValues = true,
                UseNumericDigitGrouping = false,
                CommandProviders = MFiles.VAF.Placeholders.CommandProviders.GetDefaultProviders()
            };
        }

        /// <summary>
        /// Creates dynamic search condition
        /// </summary>
        /// <param name="property">Property</param>
        /// <param name="value">Expression value</param>
        /// <param name="obj">Vault object</param>
        /// <returns>Search condition</returns>
        private SearchCondition GetDynamicSearchCondition(PropertyDef property, string value, ObjVerEx obj)
        {
            MFiles.VAF.Placeholders.PlaceholderTemplateSettings placeholderSettings = CreatePlaceholderTemplateSettings();
            var placeholder = obj.ExpandPlaceholders(value, placeholderSettings);

            switch (property.DataType)
            {
                case MFDataType.MFDatatypeText:
                case MFDataType.MFDatatypeInteger:
                case MFDataType.MFDatatypeInteger64:
                case MFDataType.MFDatatypeFloating:
                case MFDataType.MFDatatypeMultiLineText:
                    // The expanded text is passed unchanged as the condition value for text and
                    // number properties.
                    var result = placeholder.Text;
                    return CreateSearchCondition(property.ID, property.DataType, result);
                case MFDataType.MFDatatypeTime:
                case MFDataType.MFDatatypeDate:
                case MFDataType.MFDatatypeTimestamp:
                    try
                    {
                        // Only the first expanded date is used; when none is produced, the
                        // condition compares against an empty value.
                        var dates = placeholder.GetExpandedValues<System.DateTime>().ToList();
                        if (dates.Count == 0)
                            return CreateSearchCondition(property.ID, property.DataType, null);

                        foreach (var date in dates)
                            return CreateSearchCondition(property.ID, property.DataType, date);
                    }
                    catch (System.Exception ex)
                    {
                        // After the error is logged, control reaches the break and the method
                        // returns null.
                        logger.Error(ex, $"SearchCondition is invalid.");
                    }

                    break;
                case MFDataType.MFDatatypeBoolean:
                    try
                    {
                        var booleans = placeholder.GetExpandedValues<bool>().ToList();
                        // When the expansion yields no boolean, the raw configured value is
                        // evaluated as an advanced condition on the object, and its outcome
                        // becomes the compared value.
                        if (booleans.Count < 1)
                        {
                            bool conditionResult;
                            conditionResult = ConditionFunctionality.FulfillAdvancedConditionsSafe(out _, obj, null, value);
                            return CreateSearchCondition(property.ID, property.DataType, conditionResult);
                        }
                        
                        // Returns on the first boolean, so any further values are ignored.
                        foreach (var boolean in booleans)
                        {
                            return CreateSearchCondition(property.ID, property.DataType, boolean);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(ex, $"SearchCondition cannot be set.");
                        return null;
                    }
                    break;
                case MFDataType.MFDatatypeLookup:
                case MFDataType.MFDatatypeMultiSelectLookup:
                    // Expanded lookups are deduplicated by Item ID alone, keeping the first of
                    // each. If nothing expands, the condition compares against an empty lookup
                    // list.
                    var lups = placeholder.GetExpandedValues<Lookup>().GroupBy(l => l.Item).Select(g => g.First());
                    var lup = new LookupsClass();
                    lup.AddRange(lups);

                    return CreateSearchConditionLU(property.ID, lup);
            }

            // Data types with no case here give no condition.
            return null;
        }
        
        /// <summary>
        /// Creates static search condition.
        /// </summary>
        /// <param name="property">Property to set value to.</param>
        /// <param name="obj">Vault object.</param>
        /// <param name="staticValue">Value which will be used in comparision.</param>
        /// <returns></returns>
        private SearchCondition GetStaticSearchCondition(PropertyDef property, ObjVerEx obj, TypedValueSetter staticValue)
        {
            // Is all key information present?
            if (obj == null || property == null || staticValue == null)
            {
                // Any missing input gives null, so callers must expect no condition.
                logger.Error($"Configurations are invalid. Some value is missing. Check errors in configuration page.");
                return null;
            }

            // Is value setting legal?
            if (staticValue.Mode == TypedValueSettingMode.SpecificValue)
            {
                // Yes. Set the value.
                var typedValue = staticValue.TypedValue?.ToApiObject(obj.Vault);
                PropertyValue propertyValue = new PropertyValueClass();
                // Modes other than SpecificValue, or a specific value with no typed value, fall
                // through to a condition comparing against an empty value.
                if (staticValue.TypedValue != null)
                {
                    switch (property.DataType)
                    {
                        case MFDataType.MFDatatypeLookup:
                        case MFDataType.MFDatatypeMultiSelectLookup:
                            // Lookup values keep their full lookup list rather than a single
                            // scalar.
                            var lookups = typedValue.GetValueAsLookups();
                            return CreateSearchConditionLU(property.ID, lookups);
                        default:
                            propertyValue.TypedValue.SetValue(property.DataType, typedValue.Value);
                            propertyValue.PropertyDef = property.ID;
                            return CreateSearchCondition(property.ID, property.DataType, typedValue.Value);
                    }
                }
            }

            // A null value here makes the condition match only objects whose property is empty.
            return CreateSearchCondition(property.ID, property.DataType, null);
        }

        /// <summary>
        /// Создает единичный шаг поиска по свойству.
        /// </summary>
        /// <param name="setValueTo">Свойство для сравнения.</param>
        /// <param name="datatype">Тип значения свойства.</param>
        /// <param name="value">Сравниваемое значение.</param>
        /// <returns></returns>
        private static SearchCondition CreateSearchCondition(MFIdentifier setValueTo, MFDataType datatype, object value)
        {
            // Every condition built here is a plain Equal on one property, with no data function
            // applied; the datatype passed to SetValue must match the property's own type.
            var sc = new SearchConditionClass();
            sc.Expression.SetPropertyValueExpression((int)setValueTo, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            sc.ConditionType = MFConditionType.MFConditionTypeEqual;
            sc.TypedValue.SetValue(datatype, value);

            return sc;
        }
    }
}
