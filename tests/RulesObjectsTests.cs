/*
 * Runs the object-level rules (search, object creation, history, file renaming, e-mail), error
 * cases and value-list validation against an in-memory vault, one scenario per test. Start extends
 * the sample JSON, builds a TestVault from it and optionally applies a configuration. The string
 * helpers Group, WhenUrgent, History and Email assemble that configuration as loose JSON. Each
 * test then creates or edits objects through the vault. It checks the results through the numeric
 * IDs declared below, or checks the outbox, the exceptions or the validation findings. Tests that
 * need the findings call Configure themselves, because Start discards what Configure returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    /// <summary>The object rules (Search Objects, Create Object, History, File Operation, Send Email), error cases and value-list validation.</summary>
    public class RulesObjectsTests
    {
        /// <summary>
        /// Object type IDs used to read objects back; the merged sample objects in Start use these
        /// same type numbers (101 for the extra order, 102 for the extra customer).
        /// </summary>
        private const int Order = 101, Customer = 102, Task = 103;
        /// <summary>
        /// Property IDs read straight from ObjVerEx; the rules name the same properties by alias,
        /// so an assertion on Total only holds if this ID and PD.Total resolve to the same
        /// definition.
        /// </summary>
        private const int Total = 1003, Regions = 1007, Notes = 1008;
        private const int RelatedCustomers = 1010, EmailSent = 1011, Tasks = 1012, OrderProp = 1013;

        /// <summary>The sample vault with e-mail addresses, files, one more customer and order, and one more value list.</summary>
        private static TestVault Start(string configuration = null)
        {
            // The sample JSON is changed before Vault.FromJson, so every test gets a fresh vault
            // built from the same extended data.
            var json = TestVault.SampleJson();
            ((JArray)json["valueLists"]).Add(JObject.Parse("{id:151,name:'Priority',alias:'VL.Priority',items:[{id:1,name:'high'}]}"));
            // objects[0] and objects[1] are customers 1 and 2: the copy test copies customer 1's
            // e-mail and the e-mail test expects the addresses of customers 1 and 2 in that order.
            var objects = (JArray)json["objects"];
            objects[0]["properties"]["PD.Email"] = "contoso@example.com";
            // Customer 1's only file, which the copy test expects to reappear with the order's
            // title appended to its name.
            objects[0]["files"] = JArray.Parse("[{title:'contract',extension:'pdf',content:'c'}]");
            objects[1]["properties"]["PD.Email"] = "fab@example.com";
            // JArray.Merge appends by default, adding customer 3 (region 2, same title as customer
            // 1) and order 50 (class 12, quantity 1, two files) after the sample objects; order
            // 50's first version is the one History restores from.
            objects.Merge(JArray.Parse(@"[
                {type:102,id:3,class:21,properties:{'0':'Contoso','PD.Regions':'2'}},
                {type:101,id:50,class:12,properties:{'0':'Return X','PD.Quantity':1},files:[{title:'report',extension:'pdf',content:'r'},{title:'notes',extension:'txt',content:'n'}]}]"));
            var vault = new TestVault(Vault.FromJson(json));
            // With no configuration the vault starts unconfigured, so a test can call Configure
            // itself and inspect the findings it returns.
            if (configuration != null)
                vault.Configure(JObject.Parse(configuration));
            return vault;
        }

        /// <summary>
        /// Wraps rules and error cases in one class group named G; the doubled braces are literal
        /// braces of the interpolated string, and 'Not allowed:' is the first line of every refusal
        /// message that the error-case tests expect.
        /// </summary>
        private static string Group(string rules, string errorCases = "[]", string cls = "CL.SalesOrder", string timing = "BeforeCheckInChangesFinalize") =>
            $"{{Classes:[{{Name:'G',Class:'{cls}',EventHandlerForPropertyCalculation:'{timing}',GeneralErrorMessage:'Not allowed:',Properties:{rules},ErrorCases:{errorCases}}}]}}";

        /// <summary>
        /// The condition list used to gate rules and error cases on the Urgent flag; the bool is
        /// lowered so it stays a JSON literal (true/false) instead of C#'s True/False.
        /// </summary>
        private static string WhenUrgent(bool value = true) => $"[{{ConditionType:'BasicConditions',BasicConditions:[{{Property:'PD.Urgent',Value:{value.ToString().ToLowerInvariant()}}}]}}]";

        /// <summary>
        /// Loads the latest version of an object; it throws for an ID that does not exist or has
        /// been destroyed, which All and the Destroy check depend on.
        /// </summary>
        private static ObjVerEx Get(TestVault vault, int type, int id) => new ObjVerEx(vault.Vault, type, id);

        private static List<int> Items(ObjVerEx obj, int property) => obj.GetLookups(property).Select(l => l.Item).ToList();

        /// <summary>
        /// Re-reads the object by ID before editing, so the edit applies to whatever version is
        /// newest.
        /// </summary>
        private static ObjVerEx Edit(TestVault vault, int type, int id, object properties) => vault.Edit(Get(vault, type, id), properties);

        private static List<string> FileNames(ObjVerEx obj) => obj.Info.Files.Select(f => $"{f.Title}.{f.Extension}").ToList();

        /// <summary>
        /// Finds objects by probing IDs 1 to 60 and swallowing the exception Get throws for a
        /// missing one; an object with a higher ID is never listed, and each object that is found
        /// is loaded twice.
        /// </summary>
        private static IEnumerable<ObjVerEx> All(TestVault vault, int type) =>
            Enumerable.Range(1, 60).Where(id => { try { Get(vault, type, id); return true; } catch (Exception) { return false; } }).Select(id => Get(vault, type, id));

        // ---- Search Objects --------------------------------------------------------------------

        [Fact]
        public void SearchObjectsPutsTheFoundObjectsInTheTargetLookup()
        {
            // SetValueTo '0' targets the title; the Summary text is split on ',' into one search
            // per part, so "Contoso,Fabrikam" yields customers 1 and 3, which share the first
            // title, followed by customer 2.
            var vault = Start(Group(@"[{Name:'Find',SetValueTo:'PD.RelatedCustomers',DataType:'Search Objects',SearchObjects:{
                PropertyConditions:[{SetValueTo:'0',ValueType:'Dynamic',Value:'%PROPERTY_{PD.Summary}%',SplitIntoMultipleValues:true,Delimiter:','}]}}]"));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Summary"] = "Contoso,Fabrikam" });
            Assert.Equal(new[] { 1, 3, 2 }, Items(order, RelatedCustomers));
            // The found objects are stored as customer lookups, not as items of some other type.
            Assert.All(order.GetLookups(RelatedCustomers), l => Assert.Equal(Customer, l.ObjectType));

            // Without KeepPreviousContent a search that finds nothing replaces the earlier result
            // with an empty lookup.
            var edited = vault.Edit(order, new Dictionary<string, object> { ["PD.Summary"] = "Nobody" });
            Assert.Empty(Items(edited, RelatedCustomers));
        }

        [Fact]
        public void SearchObjectsCombinesAConstantConditionWithTheLimitAndKeepsPreviousContent()
        {
            // A constant multi-select value of region 2 becomes the search condition;
            // MaxNumberOfResults 1 keeps only the first hit.
            var vault = Start(Group(@"[{Name:'Find',SetValueTo:'PD.RelatedCustomers',DataType:'Search Objects',SearchObjects:{KeepPreviousContent:true,MaxNumberOfResults:1,
                PropertyConditions:[{SetValueTo:'PD.Regions',ValueType:'Constant',StaticValue:{Mode:'SpecificValue',TypedValue:{DataType:'MFDatatypeMultiSelectLookup',Value:[2]}}}]}}]"));
            // Customer 1 is set before the rule runs, so KeepPreviousContent has an earlier value
            // to keep.
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.RelatedCustomers"] = "1" });
            // Customers 2 and 3 are in region 2; the limit takes the first, the earlier value stays.
            Assert.Equal(new[] { 1, 2 }, Items(order, RelatedCustomers));
        }

        /// <summary>
        /// Customer 2 is in region 2 but deleted: only customer 3 is found without
        /// IncludeDeletedObjects, and both customers are found with it.
        /// </summary>
        [Theory]
        [InlineData(false, new[] { 3 })]
        [InlineData(true, new[] { 2, 3 })]
        public void SearchObjectsFindsDeletedObjectsOnlyWhenAskedAndPinsTheVersion(bool includeDeleted, int[] expected)
        {
            var vault = Start(Group($@"[{{Name:'Find',SetValueTo:'PD.RelatedCustomers',DataType:'Search Objects',SearchObjects:{{IncludeDeletedObjects:{includeDeleted.ToString().ToLowerInvariant()},
                AddVersionSpecificReference:true,AdditionalConditions:[{{Property:'PD.Regions',Condition:'Equal',Value:[2]}}]}}}}]"));
            // Deleting before the order is created means the search at save time already sees
            // customer 2 as deleted.
            vault.Vault.DeleteObject(new ObjID { Type = Customer, ID = 2 });
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1" });
            Assert.Equal(expected, Items(order, RelatedCustomers));
            // AddVersionSpecificReference pins each lookup to a version; the customers are never
            // edited, so that version is 1.
            Assert.All(order.GetLookups(RelatedCustomers), l => Assert.Equal(1, l.Version));
        }

        [Fact]
        public void SearchValuelistItemsFindsItemsByNameAndCreatesTheMissingOnes()
        {
            // ValueDelimiter '|' splits the notes into "north", " West " and "North".
            var vault = Start(Group(@"[{Name:'Regions',SetValueTo:'PD.Regions',DataType:'Search Objects',SearchObjects:{
                SearchValuelistItems:true,ValuelistSearchValue:'%PROPERTY_{PD.Notes}%',ValueDelimiter:'|',CreateMissingValuelistItems:true}}]"));
            // Trace: both spellings of north resolve to existing item 1, so the match ignores case
            // and duplicates collapse; " West " is trimmed, has no item yet, and is created.
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Notes"] = "north| West |North" });
            var items = Items(order, Regions);
            Assert.Equal(2, items.Count);
            Assert.Equal(1, items[0]);
            // The new item was created in list 150 under the trimmed name.
            Assert.Equal("West", vault.Vault.ValueListItemOperations.GetValueListItemByID(150, items[1]).Name);
        }

        // ---- Create Object ---------------------------------------------------------------------

        private const string TaskValues = @"OtherPropertyValues:[
            {SetValueTo:'100',ValueType:'Constant',StaticValue:{Mode:'SpecificValue',TypedValue:{DataType:'MFDatatypeLookup',Value:31}}},
            {SetValueTo:'0',ValueType:'Dynamic',Value:'Task for %PROPERTY_0%'}]";

        [Fact]
        public void CreateObjectMakesTheObjectAndPutsItInTheTargetProperty()
        {
            // The task is made only when Urgent holds; OtherPropertyValues sets the class
            // (property 100) to 31 and the title from the order. The duplicate-detection condition
            // looks for a task whose Order lookup points to the current order, and the new task
            // gets that value too.
            var vault = Start(Group($"[{{Name:'Task',SetValueTo:'PD.Tasks',DataType:'Create Object',Condition:{WhenUrgent()},CreateObject:{{ObjectType:'OT.Task',CreateOnlyIfDoesNotExist:true,AddExistingObjectsToResult:true,{TaskValues},"
                + "ConditionsForDuplicateDetection:[{SetValueTo:'PD.Order',ValueType:'PointToCurrentObject'}]}}]"));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true });
            // Single() fails the test if the rule linked more than one task.
            var task = Get(vault, Task, Items(order, Tasks).Single());
            Assert.Equal("Task for O1", task.Title);
            Assert.Equal(31, task.Class);
            // The PointToCurrentObject condition also fills the task's Order lookup with the order
            // that made it.
            Assert.Equal(order.ID, task.GetLookups(OrderProp).Single().Item);

            // A second save finds the task made for this order and links it again instead of making another.
            var edited = vault.Edit(order, new Dictionary<string, object> { ["PD.Tasks"] = null });
            // AddExistingObjectsToResult puts the task found by duplicate detection back into the
            // emptied Tasks property.
            Assert.Equal(new[] { task.ID }, Items(edited, Tasks));
            var plain = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O2", ["PD.Urgent"] = false });
            // The rule's condition is false for a non-urgent order, so no task is made or linked.
            Assert.Empty(Items(plain, Tasks));
            // Across all three saves only one task exists, so the second save did not create
            // another.
            Assert.Single(All(vault, Task));
        }

        [Fact]
        public void CreateObjectInBackgroundMakesOneObjectPerValueWhenTheTaskRuns()
        {
            // No SetValueTo: a background rule may not fill a lookup, as the validation theory
            // below checks. One task is planned for each value of Regions, with that value copied
            // into the task's Regions.
            var vault = Start(Group($"[{{Name:'Tasks',DataType:'Create Object',CreateObject:{{ObjectType:'OT.Task',CreateInBackground:true,SeparateObjectForEachValueCombination:true,{TaskValues},"
                + "ValueCombinationsForSeparateObjects:[{PropertyValuesFrom:'PD.Regions',PropertyValueTo:'PD.Regions'}],CreateOnlyIfDoesNotExist:true,"
                + "ConditionsForDuplicateDetection:[{SetValueTo:'PD.Order',ValueType:'PointToCurrentObject'}]}}]"));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Regions"] = "1,2" });
            // Saving only queues the work; no task exists until the task manager runs.
            Assert.Empty(All(vault, Task));

            // RunDueTasks returns the task records it ran, and one of them must be a completed
            // CreateObjectsBO.
            Assert.Contains(vault.App.TaskManager.RunDueTasks(vault.Vault), o => o.TaskType == "CreateObjectsBO" && o.State == MFTaskState.MFTaskStateCompleted);
            // All lists tasks by ascending ID, so region 1's task comes before region 2's.
            Assert.Equal(new[] { 1, 2 }, All(vault, Task).Select(t => Items(t, Regions).Single()));
            Assert.All(All(vault, Task), t => Assert.Equal(order.ID, t.GetLookups(OrderProp).Single().Item));

            // Only the combination that has no task yet gets one.
            vault.Edit(order, new Dictionary<string, object> { ["PD.Regions"] = "1,3" });
            // After the edit the regions are 1 and 3: region 1 already has a task for this order
            // and gets none, region 3 gets a new one, and region 2's task is left in place.
            vault.App.TaskManager.RunDueTasks(vault.Vault);
            Assert.Equal(new[] { 1, 2, 3 }, All(vault, Task).Select(t => Items(t, Regions).Single()));
        }

        [Fact]
        public void CreateObjectAsCopyCopiesTheSourceWithRenamedFilesAndKeepsThePreviousContent()
        {
            // The copy is made from the object named by PD.Customer. Its file names get "_" plus
            // the order's title appended before the extension, Regions is removed from it, and the
            // new customer is added after the existing RelatedCustomers value.
            var vault = Start(Group(@"[{Name:'Copy',SetValueTo:'PD.RelatedCustomers',DataType:'Create Object',KeepPreviousContent:true,CreateObject:{
                CreateAsCopy:true,SourceObject:'%PROPERTY_{PD.Customer}%',AppendTextToFileNames:'_%PROPERTY_0%',PropertiesToBeRemoved:['PD.Regions'],
                OtherPropertyValues:[{SetValueTo:'0',ValueType:'Dynamic',Value:'Copy for %PROPERTY_0%'}]}}]"));
            // Customer 1 is the source; customer 2 is the earlier RelatedCustomers value that must
            // stay first.
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Customer"] = 1, ["PD.RelatedCustomers"] = "2" });
            var items = Items(order, RelatedCustomers);
            Assert.Equal(2, items[0]);
            var copy = Get(vault, Customer, items[1]);
            Assert.Equal("Copy for O1", copy.Title);
            // Property 1014 is not listed in PropertiesToBeRemoved, so it is copied from customer
            // 1.
            Assert.Equal("contoso@example.com", copy.GetPropertyText(1014));
            Assert.False(copy.HasValue(Regions));
            // The suffix is expanded against the order, not the copy: "_O1" rather than "_Copy for
            // O1".
            Assert.Equal(new[] { "contract_O1.pdf" }, FileNames(copy));
            // The rule is named with the source's placeholder, the property's name in place of its alias.
            Assert.EndsWith("Copy of %Customer%", vault.App.CurrentConfiguration.Classes.Single().Properties.Single().Name);
        }

        /// <summary>
        /// Each setting alone leaves the rule incomplete: a background rule that still has a target
        /// lookup, duplicate detection without its conditions, and separate objects without value
        /// combinations.
        /// </summary>
        [Theory]
        [InlineData("CreateInBackground:true", "New objects cannot be added to lookup, when background operation is used.")]
        [InlineData("CreateOnlyIfDoesNotExist:true", "Conditions For Duplicate Detection is not defined.")]
        [InlineData("SeparateObjectForEachValueCombination:true", "Value Combinations for Separate Objects are not defined.")]
        public void CreateObjectReportsAnIncompleteConfiguration(string setting, string expected)
        {
            var vault = Start();
            // Configure returns its validation findings; Start is called without a configuration
            // so this call is the only one.
            var findings = vault.Configure(JObject.Parse(Group($"[{{Name:'Task',SetValueTo:'PD.Tasks',DataType:'Create Object',CreateObject:{{ObjectType:'OT.Task',{setting},{TaskValues}}}}}]")));
            Assert.Contains(findings, f => f.Type == ValidationFindingType.Error && f.Description.Contains(expected));
        }

        // ---- History ---------------------------------------------------------------------------

        private static string History(string settings) => Group($@"[{{Name:'History',DataType:'History',History:{{{settings},
            ConditionsForSourceVersion:{WhenUrgent()}}}}}]");

        [Fact]
        public void HistoryCopiesValuesFromTheNewestEarlierVersionThatMatches()
        {
            // ThrowException is false, so a save with no matching earlier version simply copies
            // nothing. SourceVersionReference writes the number of the version copied from into
            // Notes.
            var vault = Start(History(@"ThrowException:false,SourceVersionReference:'PD.Notes',PropertyMappings:[
                {SourceProperty:'%PROPERTY_{PD.Quantity}%',TargetProperty:'PD.Total'},{SourceProperty:'%PROPERTY_{PD.Customer}%',TargetProperty:'PD.RelatedCustomers'}]"));
            // Version 1 is urgent, with quantity 5 and customer 2; it has no earlier version, so
            // Total stays empty.
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true, ["PD.Quantity"] = 5, ["PD.Customer"] = 2 });
            Assert.False(order.HasValue(Total));
            // Version 2 stays urgent (Urgent is carried over) with quantity 6 and customer 1.
            vault.Edit(order, new Dictionary<string, object> { ["PD.Quantity"] = 6, ["PD.Customer"] = 1 });
            // Version 3 clears Urgent. The newest earlier version that is urgent is version 2, so
            // version 3 gets Total 6, customer 1 and "2" in Notes. Version 4 looks back past the
            // non-urgent version 3 to version 2 again.
            var third = Edit(vault, Order, order.ID, new Dictionary<string, object> { ["PD.Urgent"] = false, ["PD.Quantity"] = 7 });
            var fourth = vault.Edit(third, new Dictionary<string, object> { ["PD.Quantity"] = 8 });
            foreach (var version in new[] { third, fourth })
            {
                Assert.Equal(6.0, version.GetProperty(Total).TypedValue.Value);
                Assert.Equal(new[] { 1 }, Items(version, RelatedCustomers));
                // Trim removes the whitespace the reference text carries around the version
                // number.
                Assert.Equal("2", version.GetPropertyText(Notes).Trim());
            }
        }

        [Fact]
        public void HistoryCopiesFromAllMatchingVersions()
        {
            // With CopyFromAllMatchingVersions every earlier urgent version contributes; version 3
            // sees versions 1 (customer 2) and 2 (customer 1).
            var vault = Start(History(@"ThrowException:false,CopyFromAllMatchingVersions:true,SourceVersionReference:'PD.Notes',
                PropertyMappings:[{SourceProperty:'%PROPERTY_{PD.Customer}%',TargetProperty:'PD.RelatedCustomers'}]"));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true, ["PD.Customer"] = 2 });
            vault.Edit(order, new Dictionary<string, object> { ["PD.Customer"] = 1 });
            var third = Edit(vault, Order, order.ID, new Dictionary<string, object> { ["PD.Urgent"] = false, ["PD.Customer"] = 3 });
            // The lookups are sorted here because only their set is checked, not their order.
            Assert.Equal(new[] { 1, 2 }, Items(third, RelatedCustomers).OrderBy(i => i));
            // Notes lists the source versions newest first, one per line: version 2, then version
            // 1.
            Assert.Equal(new[] { "2", "1" }, third.GetPropertyText(Notes).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HistoryWithoutAMatchingVersionRefusesTheSaveOnlyWhenConfigured(bool throwException)
        {
            // A new object has no earlier version, so ConditionsForSourceVersion can never match
            // on creation.
            var vault = Start(History($"ThrowException:{throwException.ToString().ToLowerInvariant()},ErrorText:'No urgent version.',PropertyMappings:[{{SourceProperty:'%PROPERTY_{{PD.Quantity}}%',TargetProperty:'PD.Total'}}]"));
            // A lambda, so the same creation can be asserted to throw or be run for its result.
            var create = () => vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Total"] = 9.5 });
            // With ThrowException the save fails with exactly ErrorText; without it the save
            // passes and the supplied Total of 9.5 is not kept.
            if (throwException)
                Assert.Equal("No urgent version.", Assert.ThrowsAny<Exception>(create).Message);
            else
                Assert.False(create().HasValue(Total));
        }

        [Fact]
        public void HistoryReplacesTheFilesWithThoseOfTheMatchingVersion()
        {
            // The Rename rule adds the prefix when Quantity is 2. The Restore rule runs when
            // Quantity is 9 and copies from the version with Quantity 1, which is order 50's first
            // version, taking that version's files as well (ReplaceFiles).
            var vault = Start(Group(@"[
                {Name:'Rename',DataType:'File Operation',FileOperation:{Prefix:'RET-'},Condition:[{ConditionType:'BasicConditions',BasicConditions:[{Property:'PD.Quantity',Value:2}]}]},
                {Name:'Restore',DataType:'History',Condition:[{ConditionType:'BasicConditions',BasicConditions:[{Property:'PD.Quantity',Value:9}]}],
                 History:{ReplaceFiles:true,ConditionsForSourceVersion:[{ConditionType:'BasicConditions',BasicConditions:[{Property:'PD.Quantity',Value:1}]}],
                 PropertyMappings:[{SourceProperty:'%PROPERTY_{PD.Quantity}%',TargetProperty:'PD.Total'}]}}]", cls: "CL.ReturnOrder"));
            // The prefix goes in front of the title; the extension is untouched.
            Assert.Equal(new[] { "RET-report.pdf", "RET-notes.txt" }, FileNames(Edit(vault, Order, 50, new Dictionary<string, object> { ["PD.Quantity"] = 2 })));
            var restored = Edit(vault, Order, 50, new Dictionary<string, object> { ["PD.Quantity"] = 9 });
            // The restored files carry the names of version 1, undoing the rename made by the
            // previous save.
            Assert.Equal(new[] { "report.pdf", "notes.txt" }, FileNames(restored));
            // Total is the Quantity of the source version (1), not the current 9.
            Assert.Equal(1.0, restored.GetProperty(Total).TypedValue.Value);
        }

        // ---- File Operation --------------------------------------------------------------------

        [Theory]
        [InlineData(false, "RET-report_2.pdf")]
        [InlineData(true, "RET-RET-report_2_2.pdf")]
        public void FileOperationAddsTheExpandedPrefixAndPostfixOnlyWhenMissing(bool always, string afterSecondSave)
        {
            // The postfix is expanded on each save and placed before the extension. The second
            // save has the same quantity: the name already has both parts, so it changes only when
            // AlwaysAddPrefixAndPostfix is set.
            var vault = Start(Group($"[{{Name:'Rename',DataType:'File Operation',FileOperation:{{AlwaysAddPrefixAndPostfix:{always.ToString().ToLowerInvariant()},Prefix:'RET-',Postfix:'_%PROPERTY_{{PD.Quantity}}%'}}}}]", cls: "CL.ReturnOrder"));
            Assert.Equal(new[] { "RET-report_2.pdf", "RET-notes_2.txt" }, FileNames(Edit(vault, Order, 50, new Dictionary<string, object> { ["PD.Quantity"] = 2 })));
            Assert.Equal(afterSecondSave, FileNames(Edit(vault, Order, 50, new Dictionary<string, object> { ["PD.Quantity"] = 2 }))[0]);
            // With quantity 3 the expanded postfix "_3" is missing, so it is appended after the
            // old "_2" while the prefix, already present, is not added again.
            if (!always)
                Assert.Equal("RET-report_2_3.pdf", FileNames(Edit(vault, Order, 50, new Dictionary<string, object> { ["PD.Quantity"] = 3 }))[0]);
        }

        // ---- Send Email ------------------------------------------------------------------------

        private static string Email(bool allow, string to = "boss@example.com;%PROPERTY_{PD.RelatedCustomers}.PROPERTY_{PD.Email}%") => Group($@"[{{Name:'Mail',SetValueTo:'PD.EmailSent',DataType:'Send Email',Condition:{WhenUrgent()},
            Email:{{AllowEmailSending:{allow.ToString().ToLowerInvariant()},To:'{to}',Subject:'Urgent order %PROPERTY_0%',Body:'Quantity %PROPERTY_{{PD.Quantity}}%.'}}}}]");

        [Fact]
        public void SendEmailPutsTheNotificationInTheOutboxAndSetsTheFlag()
        {
            // The To field is the fixed address plus a chain from each related customer to its
            // e-mail property, separated by ';'.
            var vault = Start(Email(true));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true, ["PD.Quantity"] = 5, ["PD.RelatedCustomers"] = "1,2" });
            // A non-urgent order fails the rule's condition, so Assert.Single below proves it sent
            // nothing.
            var plain = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O2", ["PD.Urgent"] = false });
            var mail = Assert.Single(vault.Vault.Outbox);
            // The placeholder expands to one address per related customer, in lookup order; the
            // addresses are trimmed because the split may leave spaces around them.
            Assert.Equal(new[] { "boss@example.com", "contoso@example.com", "fab@example.com" }, mail.Addresses.Select(a => a.Trim()));
            Assert.Equal("Urgent order O1", mail.Subject);
            Assert.Equal("Quantity 5.", mail.Body);
            // The rule's SetValueTo target is set to true once the mail is queued.
            Assert.Equal(true, order.GetProperty(EmailSent).TypedValue.Value);
            Assert.False(plain.HasValue(EmailSent));
        }

        /// <summary>
        /// Sending disabled: an error finding, no mail, and the flag never written (null). Sending
        /// allowed with an empty receiver: an error finding, no mail, and the flag written as
        /// false.
        /// </summary>
        [Theory]
        [InlineData(false, "boss@example.com", null)]
        [InlineData(true, "", false)]
        public void SendEmailSendsNothingWhenNotAllowedOrWithoutReceiver(bool allow, string to, object flag)
        {
            var vault = Start();
            // Configured after Start so the findings can be inspected; the rule still runs despite
            // the error.
            var findings = vault.Configure(JObject.Parse(Email(allow, to)));
            Assert.Contains(findings, f => f.Type == ValidationFindingType.Error);
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true });
            Assert.Empty(vault.Vault.Outbox);
            // The null-conditional covers the case where EmailSent was never written to the
            // object.
            Assert.Equal(flag, order.GetProperty(EmailSent)?.TypedValue.Value);
        }

        // ---- Error cases -----------------------------------------------------------------------

        private static readonly string[] Actions = { "Modification", "CheckOut", "Delete", "Destroy" };

        /// <summary>
        /// Performs one of the four guarded actions on order ID id; an action name outside the
        /// switch does nothing.
        /// </summary>
        private static void Act(TestVault vault, string action, int id)
        {
            var objId = new ObjID { Type = Order, ID = id };
            switch (action)
            {
                case "Modification": Edit(vault, Order, id, new Dictionary<string, object> { ["PD.Notes"] = "x" }); break;
                // Check-out only, with no check-in, so the CheckOut case leaves the object checked
                // out.
                case "CheckOut": vault.Vault.CheckOut(objId); break;
                case "Delete": vault.Vault.DeleteObject(objId); break;
                case "Destroy": vault.Vault.DestroyObject(objId); break;
            }
        }

        /// <summary>
        /// Case 'This' blocks the tested action and case 'Others' blocks the remaining ones, both
        /// only for urgent orders; the refusal text must therefore come from 'This' alone.
        /// </summary>
        [Theory]
        [InlineData("Modification", "BeforeCheckInChangesFinalize")]
        [InlineData("Modification", "BeforeCheckInChanges")]
        [InlineData("CheckOut", "BeforeCheckInChangesFinalize")]
        [InlineData("Delete", "BeforeCheckInChanges")]
        [InlineData("Destroy", "BeforeCheckInChangesFinalize")]
        public void AnErrorCaseRefusesOnlyTheActionItBlocksOnAMatchingObject(string action, string timing)
        {
            var vault = Start();
            // The urgent order matches both error cases; the plain order matches neither.
            var urgent = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true, ["PD.Quantity"] = 5 });
            var plain = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O2", ["PD.Urgent"] = false });
            // A case that blocks check-out stops an edit too, so it is left out for a modification.
            var others = string.Join(",", Actions.Where(a => a != action && !(action == "Modification" && a == "CheckOut")).Select(a => $"Block{a}:true"));
            // The message placeholders expand against the object: title O1 and quantity 5 give "O1
            // with 5 is urgent.", placed on the line after GeneralErrorMessage.
            vault.Configure(JObject.Parse(Group("[]", timing: timing, errorCases: $@"[
                {{ErrorName:'This',ErrorMessage:'%PROPERTY_0% with %PROPERTY_{{PD.Quantity}}% is urgent.',Block{action}:true,Condition:{WhenUrgent()}}},
                {{ErrorName:'Others',ErrorMessage:'Other actions.',{others},Condition:{WhenUrgent()}}}]")));

            var refused = Assert.ThrowsAny<Exception>(() => Act(vault, action, urgent.ID));
            Assert.Equal(new[] { "Not allowed:", "O1 with 5 is urgent." }, refused.Message.Split(Environment.NewLine));
            // A refused action must not leave the object checked out.
            Assert.False(Get(vault, Order, urgent.ID).Info.ObjectCheckedOut);

            // The non-urgent order matches no case, so the same action goes through.
            Act(vault, action, plain.ID);
            // A destroyed object cannot be loaded; a deleted one loads with its Deleted flag set;
            // after an edit the object is checked in again, and after a check-out it stays checked
            // out.
            if (action == "Destroy")
                Assert.Throws<System.Runtime.InteropServices.COMException>(() => Get(vault, Order, plain.ID));
            else if (action == "Delete")
                Assert.True(Get(vault, Order, plain.ID).Info.Deleted);
            else
                Assert.Equal(action == "CheckOut", Get(vault, Order, plain.ID).Info.ObjectCheckedOut);
        }

        [Theory]
        [InlineData("BeforeCheckInChangesFinalize")]
        [InlineData("BeforeCheckInChanges")]
        public void AMatchingCaseThatDoesNotBlockModificationLetsTheObjectBeSaved(string timing)
        {
            // The case blocks only deletion and destruction, so an ordinary save of an urgent
            // order is let through.
            var vault = Start(Group("[]", timing: timing, errorCases: $"[{{ErrorName:'Keep',ErrorMessage:'Urgent orders stay.',BlockDelete:true,BlockDestroy:true,Condition:{WhenUrgent()}}}]"));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1", ["PD.Urgent"] = true });
            // The edit succeeds and produces version 2.
            Assert.Equal(2, vault.Edit(order, new Dictionary<string, object> { ["PD.Notes"] = "x" }).Version);
            // Deletion is refused and the message contains the case's text.
            Assert.Contains("Urgent orders stay.", Assert.ThrowsAny<Exception>(() => vault.Vault.DeleteObject(order.ObjID)).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BlockUsersOnlyLetsTheApplicationThroughButNotAUser(bool usersOnly)
        {
            // Group G makes a task for every sales order. Class T has an error case that blocks
            // modification, and creating a task counts as a modification.
            var vault = Start($@"{{Classes:[
                {{Name:'G',Class:'CL.SalesOrder',EventHandlerForPropertyCalculation:'BeforeCheckInChangesFinalize',Properties:[{{Name:'Task',SetValueTo:'PD.Tasks',DataType:'Create Object',CreateObject:{{ObjectType:'OT.Task',{TaskValues}}}}}]}},
                {{Name:'T',Class:'CL.Task',EventHandlerForPropertyCalculation:'BeforeCheckInChangesFinalize',
                  ErrorCases:[{{ErrorName:'System only',ErrorMessage:'Tasks are made by the system.',BlockModification:true,BlockUsersOnly:{usersOnly.ToString().ToLowerInvariant()}}}]}}]}}");
            // A user creating a task directly is refused in both variants.
            Assert.Contains("Tasks are made by the system.", Assert.ThrowsAny<Exception>(() => vault.Create("OT.Task", "CL.Task", new Dictionary<string, object> { ["0"] = "Mine" })).Message);

            // Saving an order lets the application make a task on its own behalf.
            var create = () => vault.Create("OT.Order", "CL.SalesOrder", new Dictionary<string, object> { ["0"] = "O1" });
            // With BlockUsersOnly the application's task creation passes; without it the order's
            // save fails with the task class's message.
            if (usersOnly)
                Assert.Equal("Task for O1", Get(vault, Task, Items(create(), Tasks).Single()).Title);
            else
                Assert.Contains("Tasks are made by the system.", Assert.ThrowsAny<Exception>(create).Message);
        }

        // ---- Value-list item validation --------------------------------------------------------

        [Theory]
        [InlineData(150, "West", null)]
        [InlineData(150, "north east", "A region is one capitalised word.")]
        [InlineData(150, "Southwestern", "A region name has at most 8 letters.")]
        [InlineData(151, "very low", null)]
        public void AValueListItemIsAddedOnlyWhenItsNamePassesTheActiveRules(int valueList, string name, string refusal)
        {
            // Every activated rule for the list must match, so "north east" fails the first
            // pattern and "Southwestern" (11 letters) fails the second. The inactive rule would
            // reject every name here and is ignored.
            var vault = Start(@"{ValuelistOperations:{ValuelistValidation:[
                {Activated:true,Valuelist:'VL.Region',RegExp:'^[A-Z][a-z]+$',ValidationFailedMessage:'A region is one capitalised word.'},
                {Activated:true,Valuelist:'VL.Region',RegExp:'^.{0,8}$',ValidationFailedMessage:'A region name has at most 8 letters.'},
                {Activated:false,Valuelist:'VL.Region',RegExp:'^X',ValidationFailedMessage:'Inactive.'}]}}");
            // A lambda, so the same addition can be asserted to succeed or to throw.
            var add = () => vault.Vault.ValueListItemOperations.AddValueListItem(valueList, new ValueListItem { Name = name });
            if (refusal == null)
                Assert.Equal(name, vault.Vault.ValueListItemOperations.GetValueListItemByID(valueList, add().ID).Name);
            else
                Assert.Equal(refusal, Assert.ThrowsAny<Exception>(add).Message);
            // A refused name leaves no item in the list; an accepted one can be found by a search
            // over the list.
            Assert.Equal(refusal == null, vault.Vault.ValueListItemOperations.SearchForValueListItemsEx(valueList, new SearchConditions()).Cast<ValueListItem>().Any(i => i.Name == name));
        }
    }
}
