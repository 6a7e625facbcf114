// Stand-in for the vault server's API (MFilesAPI): the enumerations that the plug-in uses.
// Where the plug-in spells one member two ways, both names carry the same value.
namespace MFilesAPI
{
    /// <summary>
    /// Only the members the plug-in uses are declared here. The library's enumerations have more,
    /// such as further data types.
    /// </summary>
    public enum MFDataType
    {
        MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3,
        MFDatatypeDate = 5, MFDatatypeTime = 6, MFDatatypeTimestamp = 7, MFDatatypeDateTime = 7,
        MFDatatypeBoolean = 8, MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10,
        MFDatatypeInteger64 = 11, MFDatatypeMultiLineText = 13
    }

    public enum MFConditionType
    {
        MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2, MFConditionTypeGreaterThan = 3,
        MFConditionTypeLessThan = 4, MFConditionTypeGreaterThanOrEqual = 5, MFConditionTypeLessThanOrEqual = 6,
        MFConditionTypeContains = 7, MFConditionTypeDoesNotContain = 8, MFConditionTypeStartsWith = 9,
        MFConditionTypeIn = 10, MFConditionTypeNotIn = 11
    }

    public enum MFExpressionType
    {
        MFExpressionTypePropertyValue = 1, MFExpressionTypeDataStatusValue = 2,
        MFExpressionTypeStatusValue = 2, MFExpressionTypeValueListItem = 3
    }

    public enum MFStatusType
    {
        MFStatusTypeObjectID = 1, MFStatusTypeObjectType = 2, MFStatusTypeObjectTypeID = 2,
        MFStatusTypeDeleted = 3, MFStatusTypeCheckedOut = 4
    }

    public enum MFValueListItemPropertyDef { MFValueListItemPropertyDefName = 2 }

    public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }

    public enum MFSearchFlags { MFSearchFlagNone = 0, MFSearchFlagDisableRelevancyRanking = 0x20 }

    public enum MFNamedValueType
    {
        MFSystemAdminConfiguration = 1, MFAdminConfiguration = 2,
        MFConfigurationValue = 3, MFConfigurationValues = 3, MFBackOfficeValue = 4
    }

    public enum MFBuiltInPropertyDef
    {
        MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefCreated = 20, MFBuiltInPropertyDefLastModified = 21,
        MFBuiltInPropertyDefSingleFile = 22, MFBuiltInPropertyDefCreatedBy = 25, MFBuiltInPropertyDefLastModifiedBy = 23,
        MFBuiltInPropertyDefComment = 33, MFBuiltInPropertyDefIsTemplate = 37, MFBuiltInPropertyDefWorkflow = 38,
        MFBuiltInPropertyDefState = 39, MFBuiltInPropertyDefClass = 100
    }

    public enum MFBuiltInValueList
    {
        MFBuiltInValueListUsers = 6, MFBuiltInValueListWorkflows = 7, MFBuiltInValueListStates = 8,
        MFBuiltInValueListClasses = 1
    }

    public enum MFAutomaticValueType { MFAutomaticValueTypeNone = 0 }

    /// <summary>
    /// The library also defines formats other than native, such as PDF.
    /// </summary>
    public enum MFFileFormat { MFFileFormatNativeFormat = 0 }

    public enum MFTaskState
    {
        MFTaskStateWaiting = 0, MFTaskStateInProgress = 1, MFTaskStateCompleted = 2,
        MFTaskStateFailed = 3, MFTaskStateCanceled = 4
    }

    public enum MFTaskQueueProcessingBehavior { MFTaskQueueProcessingBehaviorConcurrent = 0 }

    public enum MFEventHandlerType
    {
        MFEventHandlerBeforeCheckInChanges = 1,
        MFEventHandlerBeforeCheckInChangesFinalize = 2,
        MFEventHandlerAfterCheckInChanges = 3,
        MFEventHandlerBeforeCreateNewObjectFinalize = 4,
        MFEventHandlerBeforeCheckOut = 5,
        MFEventHandlerBeforeDeleteObject = 6,
        MFEventHandlerBeforeDestroyObject = 7,
        MFEventHandlerAfterDestroyObject = 8,
        MFEventHandlerBeforeCheckInValueListItem = 9
    }
}
