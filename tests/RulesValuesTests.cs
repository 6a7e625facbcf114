/*
 * Runs the value rules through a fresh in-memory vault per test: first one test per rule mode
 * through the full application, then theories on the conditions, the expression language,
 * validation findings and group ordering. BuildVault extends the sample JSON. Start configures a
 * single class group and either returns its findings or fails on any error finding. Props turns
 * the compact "PROP=VALUE;…" notation into the property object that creation and editing accept.
 * The read helpers resolve aliases through the vault and return null, empty text or an empty array
 * when a property is absent.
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
    /// <summary>
    /// The value rules, their conditions and expressions, run when a user saves an object: each
    /// mode once through the real application, then the branches the modes rest on.
    /// </summary>
    public class RulesValuesTests
    {
        // The sample vault, its sales orders with the dates, codes, customers and region of the sample's
        // property definitions (which every vault in a process shares, as the rules cache them).
        private static Vault BuildVault()
        {
            // The JSON is changed before Vault.FromJson, so each call yields the same fresh data.
            var json = TestVault.SampleJson();
            var regions = json["valueLists"][0]["items"];
            // Region items 1, 2 and 3 get display IDs R30, R10 and R20. Sorting by %OBJID%
            // therefore gives 2, 3, 1, and lookupbyexternalid('R20') resolves to item 3.
            for (int i = 0; i < 3; i++) regions[i]["displayId"] = new[] { "R30", "R10", "R20" }[i];
            var order = (JArray)json["classes"][0]["properties"];
            // Appends the IDs 1501 to 1508 to the first class's list of properties.
            for (int id = 1501; id <= 1508; id++) order.Add(id);
            var customers = (JArray)json["objects"];
            // Customers get codes and quantities the filter, order and expression tests count on:
            // customer 1 has C-1 and 5, customer 2 has F-2 and 7, and the added customer 3 has
            // A-3, 1 and region 3.
            customers[0]["properties"]["PD.Code"] = "C-1";
            customers[0]["properties"]["PD.Quantity"] = 5;
            customers[1]["properties"]["PD.Code"] = "F-2";
            customers[1]["properties"]["PD.Quantity"] = 7;
            customers.Add(JObject.Parse("""{ "type": 102, "id": 3, "class": 21, "properties": { "0": "Acme", "PD.Regions": "3", "PD.Code": "A-3", "PD.Quantity": 1 } }"""));
            return Vault.FromJson(json);
        }

        /// <summary>Starts the plug-in with one group of rules for a class of orders; returns the findings of the save.</summary>
        private static TestVault Start(string rules, out List<ValidationFinding> findings, string cls = "CL.SalesOrder")
        {
            // A new vault per call keeps created orders and IDs from leaking between tests.
            var vault = new TestVault(BuildVault());
            // $$ makes single braces literal JSON, so only {{…}} is interpolated.
            findings = vault.Configure(JObject.Parse($$"""
                { "Classes": [ { "Name": "Orders", "Class": "{{cls}}", "Properties": {{rules}} } ] }
                """));
            return vault;
        }

        /// <summary>
        /// Warnings are allowed; any error finding fails the test before a single object is saved.
        /// </summary>
        private static TestVault Start(string rules, string cls = "CL.SalesOrder")
        {
            var vault = Start(rules, out var findings, cls);
            Assert.DoesNotContain(findings, f => f.Type == ValidationFindingType.Error);
            return vault;
        }

        /// <summary>Properties written as the example writes them: "PROP=VALUE;PROP=VALUE".</summary>
        private static JObject Props(string assignments)
        {
            var values = new JObject();
            // Pairs are split on ';' and empty pairs are dropped, so a value itself can never
            // contain ';'.
            foreach (var pair in assignments.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the first '=' keeps later '=' signs in the value. A pair without
                // '=' gives -1 and Substring throws. A repeated key keeps its last value.
                int eq = pair.IndexOf('=');
                // Values stay strings ("1,2" for a multi-select, an empty string for "PD.Notes=");
                // the vault converts them to each property's data type.
                values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return values;
        }

        /// <summary>
        /// Every order made through here is a sales order, the class Start configures by default.
        /// </summary>
        private static ObjVerEx Order(TestVault vault, string assignments) => vault.Create("OT.Order", "CL.SalesOrder", Props(assignments));

        private static ObjVerEx Edit(TestVault vault, ObjVerEx obj, string assignments) => vault.Edit(obj, Props(assignments));

        /// <summary>
        /// vault.Resolve turns an alias into its property ID; GetProperty yields null for a
        /// property the object lacks, which the readers below pass on.
        /// </summary>
        private static PropertyValue Prop(TestVault vault, ObjVerEx obj, string alias) =>
            obj.GetProperty(vault.Resolve(alias, typeof(PropertyDef)));

        private static object Value(TestVault vault, ObjVerEx obj, string alias) => Prop(vault, obj, alias)?.TypedValue.Value;

        /// <summary>
        /// Absent and empty both read as "", so tests using Text cannot tell a removed property
        /// from an empty one.
        /// </summary>
        private static string Text(TestVault vault, ObjVerEx obj, string alias) => Prop(vault, obj, alias)?.TypedValue.DisplayValue ?? "";

        /// <summary>
        /// Lookups are returned in stored order, so equality checks also check ordering.
        /// </summary>
        private static int[] Items(TestVault vault, ObjVerEx obj, string alias) =>
            Prop(vault, obj, alias)?.TypedValue.GetValueAsLookups().Select(l => l.Item).ToArray() ?? new int[0];

        private static DateTime? Date(TestVault vault, ObjVerEx obj, string alias) => Value(vault, obj, alias) as DateTime?;

        // ---- One test a mode, through the real application ----

        [Fact]
        public void CalculateExpressionWritesEachTargetTypeFromTheOrderAndItsCustomer()
        {
            // The Region rule yields text that names a value-list item; "North" and "South" are
            // stored as items 1 and 2.
            var vault = Start("""
                [ { "Name": "Total", "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}%" },
                  { "Name": "Summary", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "%PROPERTY_0% for %PROPERTY_{PD.Customer}% (%PROPERTY_{PD.Customer}.PROPERTY_{PD.Code}%)" },
                  { "Name": "Urgent", "SetValueTo": "PD.Urgent", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% > 5" },
                  { "Name": "Due", "SetValueTo": "PD.Due", "DataType": "Calculate Expression", "Expression": "dateadd(%PROPERTY_{PD.Start}%, 10, 'day')" },
                  { "Name": "Region", "SetValueTo": "PD.Region", "DataType": "Calculate Expression", "Expression": "iif(%PROPERTY_{PD.Quantity}% > 5, 'South', 'North')" } ]
                """);
            // Order A: 3 × 12.5 = 37.5, 3 > 5 is false, the due date is the start plus 10 days,
            // and the region is North.
            var a = Order(vault, "0=Order A;PD.Quantity=3;PD.UnitPrice=12.5;PD.Customer=1;PD.Start=2026-01-05");
            // Order B: 10 × 4 = 40, 10 > 5 is true, it has no start date, and the region is South.
            var b = Order(vault, "0=Order B;PD.Quantity=10;PD.UnitPrice=4;PD.Customer=2");

            Assert.Equal(37.5, Value(vault, a, "PD.Total"));
            Assert.Equal("Order A for Contoso (C-1)", Text(vault, a, "PD.Summary"));
            Assert.Equal(false, Value(vault, a, "PD.Urgent"));
            Assert.Equal(new DateTime(2026, 1, 15), Date(vault, a, "PD.Due"));
            Assert.Equal(new[] { 1 }, Items(vault, a, "PD.Region"));

            Assert.Equal(40.0, Value(vault, b, "PD.Total"));
            Assert.Equal("Order B for Fabrikam (F-2)", Text(vault, b, "PD.Summary"));
            Assert.Equal(true, Value(vault, b, "PD.Urgent"));
            // An empty start date gives dateadd no date to add to: the date is cleared.
            Assert.Null(Date(vault, b, "PD.Due"));
            Assert.Equal(new[] { 2 }, Items(vault, b, "PD.Region"));
        }
        [Fact]
        public void SetStaticValuesWritesTheConfiguredValuesAndKeepsOldLookupsWhenAsked()
        {
            // KeepPreviousContent adds the configured lookup to a multi-select and appends text to
            // multi-line text. The single lookup and the integer are simply overwritten.
            var vault = Start("""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Set Static Values", "StaticLookupValue": { "KeepPreviousContent": true, "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeMultiSelectLookup", "Value": [3] } } } },
                  { "Name": "Region", "SetValueTo": "PD.Region", "DataType": "Set Static Values", "StaticLookupValue": { "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeLookup", "Value": 2 } } } },
                  { "Name": "Notes", "SetValueTo": "PD.Notes", "DataType": "Set Static Values", "StaticLookupValue": { "KeepPreviousContent": true, "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeMultiLineText", "Value": "checked" } } } },
                  { "Name": "Quantity", "SetValueTo": "PD.Quantity", "DataType": "Set Static Values", "StaticLookupValue": { "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeInteger", "Value": 42 } } } } ]
                """);
            // Order A brings region 1 and the note "first", so both kept values have earlier
            // content.
            var a = Order(vault, "0=A;PD.Regions=1;PD.Notes=first");
            // Order B brings a quantity of 1 and an empty note; the integer rule must still
            // overwrite the quantity with 42.
            var b = Order(vault, "0=B;PD.Quantity=1;PD.Notes=");

            Assert.Equal(new[] { 1, 3 }, Items(vault, a, "PD.Regions"));
            Assert.Equal(new[] { 2 }, Items(vault, a, "PD.Region"));
            // The kept text and the new text are joined with a line break.
            Assert.Equal("first" + Environment.NewLine + "checked", Text(vault, a, "PD.Notes"));
            Assert.Equal(42, Value(vault, a, "PD.Quantity"));
            // With no old lookups and empty old text, only the configured values are there.
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
            Assert.Equal("checked", Text(vault, b, "PD.Notes"));
            Assert.Equal(42, Value(vault, b, "PD.Quantity"));
        }

        [Fact]
        public void PickSubstringCutsPartsOutOfTheNotesAndLeavesThemWhenNothingMatches()
        {
            // The first pattern saves only the named group. With removal on, it cuts only that
            // group out of the text. The second pattern then takes the text up to the first comma.
            var vault = Start("""
                [ { "Name": "Pick", "DataType": "Pick Substring", "PickSubstring": { "PickSubstringsFrom": "%PROPERTY_{PD.Notes}%", "RemoveSubstringFromMainString": true,
                    "SubStrings": [ { "SaveSubStringTo": "PD.Code", "RegExp": "CODE:(?<value>[A-Z0-9]+)", "PickOnlySubexpression": true },
                                    { "SaveSubStringTo": "PD.Summary", "RegExp": ",", "ConditionType": "Pick text until RegExp" } ] } } ]
                """);
            // "first, CODE:AB12 rest" gives the code AB12 and leaves "first, CODE: rest", which
            // yields "first".
            var a = Order(vault, "0=A;PD.Notes=first, CODE:AB12 rest");
            // "CODE:X9 then, more" gives X9. Since only X9 is removed, "CODE: then, more" remains
            // and yields "CODE: then".
            var b = Order(vault, "0=B;PD.Notes=CODE:X9 then, more");
            // No code pattern matches, and the preset code must survive the failed pick.
            var c = Order(vault, "0=C;PD.Notes=no code here;PD.Code=keep");

            Assert.Equal("AB12", Text(vault, a, "PD.Code"));
            Assert.Equal("first", Text(vault, a, "PD.Summary"));
            // The code is cut out of the text before the second pattern reads it.
            Assert.Equal("X9", Text(vault, b, "PD.Code"));
            Assert.Equal("CODE: then", Text(vault, b, "PD.Summary"));
            // No match: the error goes to the log and the object keeps its values.
            Assert.Equal("keep", Text(vault, c, "PD.Code"));
            Assert.Equal("", Text(vault, c, "PD.Summary"));
        }

        [Fact]
        public void PickSubstringShowsTheConfiguredMessageWhenAskedTo()
        {
            // Show error for user turns a failed pick into a refused save carrying
            // ErrorMessageForUser. Without PickOnlySubexpression the whole match is saved.
            var vault = Start("""
                [ { "Name": "Pick", "DataType": "Pick Substring", "PickSubstring": { "PickSubstringsFrom": "%PROPERTY_{PD.Notes}%", "InErrorCase": "Show error for user", "ErrorMessageForUser": "Notes need a code.",
                    "SubStrings": [ { "SaveSubStringTo": "PD.Code", "RegExp": "CODE:\\w+" } ] } } ]
                """);
            // "see CODE:Q1" matches, so the whole match CODE:Q1 becomes the code.
            Assert.Equal("CODE:Q1", Text(vault, Order(vault, "0=A;PD.Notes=see CODE:Q1"), "PD.Code"));
            // "none" has no code, so the save itself fails.
            var blocked = Assert.ThrowsAny<Exception>(() => Order(vault, "0=B;PD.Notes=none"));
            Assert.Contains("Notes need a code.", blocked.Message);
        }

        [Fact]
        public void RemovePropertyTakesAPropertyOffObjectsWhoseClassDoesNotHaveIt()
        {
            // Return orders do not have the summary in their class.
            var vault = Start("""
                [ { "Name": "Drop", "SetValueTo": "PD.Summary", "DataType": "Remove Property", "Condition": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 5 } ] } ] } ]
                """, "CL.ReturnOrder");
            // Quantity 1 fails the condition, so the summary is kept.
            var small = vault.Create("OT.Order", "CL.ReturnOrder", Props("0=A;PD.Quantity=1;PD.Summary=keep"));
            // Quantity 9 passes, so the summary is taken off the object entirely rather than
            // emptied.
            var big = vault.Create("OT.Order", "CL.ReturnOrder", Props("0=B;PD.Quantity=9;PD.Summary=drop"));
            Assert.Equal("keep", Text(vault, small, "PD.Summary"));
            Assert.Null(Prop(vault, big, "PD.Summary"));
            // Raising the quantity to 6 on a later save removes the property as well.
            Assert.Null(Prop(vault, Edit(vault, small, "PD.Quantity=6"), "PD.Summary"));
        }

        [Fact]
        public void ConvertDateTurnsDatesToTextAndTextToDates()
        {
            // "ddd" with en-US gives an English day abbreviation. The second rule parses text in
            // day.month.year order.
            var vault = Start("""
                [ { "Name": "ToText", "SetValueTo": "PD.Summary", "DataType": "Convert Date", "DateConversion": { "ValueFrom": "PD.Start", "ConversionType": "Date to String", "StringFormat": "yyyy/MM/dd ddd", "Language": "en-US", "SetTimezone": true, "TextTimezone": "" } },
                  { "Name": "ToDate", "SetValueTo": "PD.Due", "DataType": "Convert Date", "DateConversion": { "ValueFrom": "PD.DateText", "ConversionType": "String to Date", "StringFormat": "dd.MM.yyyy", "SetTimezone": true, "TextTimezone": "" } } ]
                """);
            var a = Order(vault, "0=A;PD.Start=2026-01-05;PD.DateText=24.12.2026");
            // Order B has no start date, but has a summary, unparseable date text and a due date,
            // all set before the rules run.
            var b = Order(vault, "0=B;PD.Summary=old;PD.DateText=not a date;PD.Due=2026-03-01");

            // An empty timezone converts no timezone.
            Assert.Equal("2026/01/05 Mon", Text(vault, a, "PD.Summary"));
            Assert.Equal(new DateTime(2026, 12, 24), Date(vault, a, "PD.Due"));
            // An empty date empties the text; text that does not parse empties the date.
            Assert.Equal("", Text(vault, b, "PD.Summary"));
            Assert.Null(Date(vault, b, "PD.Due"));
        }

        [Fact]
        public void CountDateOrTimeAppliesItsStepsInOrder()
        {
            // The null entry is a step with no settings. "From Metadata" takes the amount from the
            // integer Quantity, and "Decrease" subtracts it.
            var vault = Start("""
                [ { "Name": "Count", "SetValueTo": "PD.End", "DataType": "Count Date Or Time", "CountDate": { "BaseDateOrTime": "PD.Start", "DatesAndTimes": [
                      { "Unit": "Month", "FixedValue": 1 }, null,
                      { "Unit": "Day", "DataType": "From Metadata", "Property": "PD.Quantity", "IncreaseDecrease": "Decrease" },
                      { "Unit": "Business Days", "FixedValue": 1 } ] } } ]
                """);
            // The empty step is skipped. 5 Jan + 1 month = 5 Feb, - 3 days = Mon 2 Feb, + 1 business day = Tue 3 Feb.
            Assert.Equal(new DateTime(2026, 2, 3), Date(vault, Order(vault, "0=A;PD.Start=2026-01-05;PD.Quantity=3"), "PD.End"));
            // 5 Jan + 1 month - 6 days = Fri 30 Jan, + 1 business day = Mon 2 Feb.
            Assert.Equal(new DateTime(2026, 2, 2), Date(vault, Order(vault, "0=B;PD.Start=2026-01-05;PD.Quantity=6"), "PD.End"));
            // No amount to count with: the result is cleared rather than half counted.
            Assert.Null(Date(vault, Order(vault, "0=C;PD.Start=2026-01-05;PD.End=2026-09-09"), "PD.End"));
            // No base date either: the preset end date is cleared the same way.
            Assert.Null(Date(vault, Order(vault, "0=D;PD.Quantity=2;PD.End=2026-09-09"), "PD.End"));
        }

        [Fact]
        public void PeriodLengthCountsTheSpanInTheChosenUnit()
        {
            // Modifier is added to the counted length: Days counts whole days plus 1; Hours counts
            // plus 0 and is written to a floating-point property.
            var vault = Start("""
                [ { "Name": "Days", "SetValueTo": "PD.Days", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End", "Unit": "Day", "Modifier": 1 } },
                  { "Name": "Hours", "SetValueTo": "PD.UnitPrice", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End", "Unit": "Hour", "Modifier": 0 } } ]
                """);
            // Fifteen days apart: 15 + 1 = 16 days, and 15 × 24 = 360 hours.
            var a = Order(vault, "0=A;PD.Start=2026-01-05;PD.End=2026-01-20");
            // Start after end: the span is negative, -15 + 1 = -14.
            var b = Order(vault, "0=B;PD.Start=2026-01-20;PD.End=2026-01-05");
            var c = Order(vault, "0=C;PD.Start=2026-01-05;PD.Days=99");

            Assert.Equal(16, Value(vault, a, "PD.Days"));
            Assert.Equal(360.0, Value(vault, a, "PD.UnitPrice"));
            Assert.Equal(-14, Value(vault, b, "PD.Days"));
            // Without an end date the old length is cleared.
            Assert.Null(Value(vault, c, "PD.Days"));
        }

        [Fact]
        public void FilterLookupValuesKeepsTheCustomersThatOrderMoreThanTheOrder()
        {
            // The condition is evaluated for each listed customer: plain placeholders read the
            // customer, mainObject(...) reads the order being saved, and customers for which it is
            // false are dropped.
            var vault = Start("""
                [ { "Name": "Filter", "SetValueTo": "PD.Customers", "DataType": "Filter Lookup Values", "FilteringRules": { "Condition": [
                      { "ConditionType": "Advanced Conditions", "AdvancedConditions": "%PROPERTY_{PD.Quantity}% > mainObject(%PROPERTY_{PD.Quantity}%)" } ] } } ]
                """);
            // The customers order 5 (Contoso), 7 (Fabrikam) and 1 (Acme).
            Assert.Equal(new[] { 1, 2 }, Items(vault, Order(vault, "0=A;PD.Quantity=3;PD.Customers=1,2,3"), "PD.Customers"));
            // Quantity 6: only customer 2 (7) stays, whatever the listed order.
            Assert.Equal(new[] { 2 }, Items(vault, Order(vault, "0=B;PD.Quantity=6;PD.Customers=3,2,1"), "PD.Customers"));
            // An empty lookup stays empty.
            Assert.Empty(Items(vault, Order(vault, "0=C;PD.Quantity=6"), "PD.Customers"));
        }

        [Fact]
        public void OrderLookupValuesSortsByNameOrByAPropertyOfTheObjects()
        {
            // Regions are sorted by name, then reversed. Customers are sorted by their quantity,
            // ascending, and only the first two are kept.
            var vault = Start("""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Alphabetical", "ReverseOrder": true } },
                  { "Name": "Customers", "SetValueTo": "PD.Customers", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Numerical", "OrderBy": "%PROPERTY_{PD.Quantity}%", "AmountOfLookups": 2 } } ]
                """);
            var a = Order(vault, "0=A;PD.Regions=1,3,2;PD.Customers=2,1,3");
            var b = Order(vault, "0=B;PD.Regions=3;PD.Customers=2,1");

            // By name, reversed: South (2), North (1), East (3).
            Assert.Equal(new[] { 2, 1, 3 }, Items(vault, a, "PD.Regions"));
            // By quantity: customer 3 (1), customer 1 (5) and customer 2 (7); the limit of two
            // drops customer 2.
            Assert.Equal(new[] { 3, 1 }, Items(vault, a, "PD.Customers"));
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
            // Fewer lookups than the limit: both stay, sorted 1 (5) before 2 (7).
            Assert.Equal(new[] { 1, 2 }, Items(vault, b, "PD.Customers"));
        }

        [Fact]
        public void ValuesFromMsluCollectsOneLinePerListedCustomerThatMeetsTheConditions()
        {
            // The first rule writes one line per listed customer that passes its own condition.
            // The second rule collects every customer's regions and adds them to those already on
            // the order.
            var vault = Start("""
                [ { "Name": "MSLU", "SetValueTo": "PD.Notes", "DataType": "Values From MSLU", "Expression": "%PROPERTY_0%=%PROPERTY_{PD.Code}%",
                    "ValuesFromMSLU": { "MultiselectLookup": "PD.Customers", "ConditionsForListedObject": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 1 } ] } ] } },
                  { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Values From MSLU", "Expression": "%PROPERTY_{PD.Regions}%", "KeepPreviousContent": true,
                    "ValuesFromMSLU": { "MultiselectLookup": "PD.Customers" } } ]
                """);
            var a = Order(vault, "0=A;PD.Customers=1,2,3");
            var b = Order(vault, "0=B;PD.Customers=3;PD.Notes=old");

            // Customer 3 has quantity 1 and fails "greater than 1", so only customers 1 and 2 give
            // lines.
            Assert.Equal("Contoso=C-1" + Environment.NewLine + "Fabrikam=F-2", Text(vault, a, "PD.Notes"));
            // Customer 1's regions 1 and 3, then customer 2's region 2; customer 3's region 3 is
            // already present and is not added twice.
            Assert.Equal(new[] { 1, 3, 2 }, Items(vault, a, "PD.Regions"));
            // Acme orders too little: the old notes are cleared and nothing is added.
            Assert.Equal("", Text(vault, b, "PD.Notes"));
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
        }

        [Fact]
        public void GroupingLevelRunsItsRulesOnlyWhenItsConditionsHold()
        {
            // The level's condition gates every rule inside it, nested levels included. A rule
            // inside can add its own condition on top, as U does with quantity over 8.
            var vault = Start("""
                [ { "Name": "Level", "DataType": "Grouping Level", "Condition": [ { "ConditionType": "Advanced Conditions", "AdvancedConditions": "%PROPERTY_{PD.Quantity}% > 1" } ],
                    "Properties": [
                      { "Name": "T", "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% * 2" },
                      { "Name": "U", "SetValueTo": "PD.Urgent", "DataType": "Calculate Expression", "Expression": "true", "Condition": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 8 } ] } ] },
                      { "Name": "Inner", "DataType": "Grouping Level", "Properties": [ { "Name": "C", "SetValueTo": "PD.Code", "DataType": "Calculate Expression", "Expression": "L%PROPERTY_{PD.Quantity}%" } ] } ] } ]
                """);
            // Quantity 9 passes both conditions: total 18, urgent, code L9.
            var a = Order(vault, "0=A;PD.Quantity=9");
            // Quantity 1 fails the level's condition, so nothing inside runs.
            var b = Order(vault, "0=B;PD.Quantity=1");

            Assert.Equal(18.0, Value(vault, a, "PD.Total"));
            Assert.Equal(true, Value(vault, a, "PD.Urgent"));
            Assert.Equal("L9", Text(vault, a, "PD.Code"));
            Assert.Null(Value(vault, b, "PD.Total"));
            Assert.Equal("", Text(vault, b, "PD.Code"));

            // Quantity 3 passes the level but not U's condition: total 6 and code L3, but urgent
            // stays unset.
            b = Edit(vault, b, "PD.Quantity=3");
            Assert.Equal(6.0, Value(vault, b, "PD.Total"));
            Assert.Null(Value(vault, b, "PD.Urgent"));
            Assert.Equal("L3", Text(vault, b, "PD.Code"));
        }
        // ---- The branches the modes rest on ----

        [Theory]
        [InlineData("%OBJID%", false, new[] { 2, 3, 1 })]
        [InlineData("%INTERNALID%", true, new[] { 3, 2, 1 })]
        public void OrderLookupValuesSortsValueListItemsByDisplayIdOrInternalId(string orderBy, bool reverse, int[] expected)
        {
            // %OBJID% sorts value-list items by display ID (R10, R20, R30 → items 2, 3, 1);
            // %INTERNALID% sorts by item ID, reversed here to 3, 2, 1.
            var vault = Start($$"""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Alphabetical", "OrderBy": "{{orderBy}}", "ReverseOrder": {{(reverse ? "true" : "false")}} } } ]
                """);
            Assert.Equal(expected, Items(vault, Order(vault, "0=A;PD.Regions=1,2,3"), "PD.Regions"));
        }
        [Theory]
        [InlineData("""{ "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "1", "KeepPreviousContent": true }""", ValidationFindingType.Warning, "only affects with multiselect lookup and multiline text")]
        [InlineData("""{ "SetValueTo": "PD.Regions", "DataType": "Set Static Values" }""", ValidationFindingType.Error, "Fill values for StaticLookupValue")]
        [InlineData("""{ "SetValueTo": "PD.Regions", "DataType": "Remove Property" }""", ValidationFindingType.Error, "cannot be removed from the class Sales order")]
        [InlineData("""{ "SetValueTo": "PD.Summary", "DataType": "Convert Date", "DateConversion": { "ValueFrom": "PD.Start", "SetTimezone": true, "TextTimezone": "Nowhere Standard Time" } }""", ValidationFindingType.Error, "Invalid timezone 'Nowhere Standard Time'")]
        [InlineData("""{ "SetValueTo": "PD.End", "DataType": "Count Date Or Time", "CountDate": { "BaseDateOrTime": "PD.Code" } }""", ValidationFindingType.Error, "BaseDateOrTime should be either time or date type property")]
        [InlineData("""{ "SetValueTo": "PD.End", "DataType": "Count Date Or Time", "CountDate": { "BaseDateOrTime": "PD.Start", "DatesAndTimes": [ { "DataType": "From Metadata", "Property": "PD.UnitPrice" } ] } }""", ValidationFindingType.Error, "Selected Property should be integer type")]
        [InlineData("""{ "SetValueTo": "PD.Urgent", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End" } }""", ValidationFindingType.Error, "Period Length can be saved only for integer type properties")]
        [InlineData("""{ "SetValueTo": "PD.Days", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.Quantity" } }""", ValidationFindingType.Error, "End Date needs to be date/time type property")]
        [InlineData("""{ "SetValueTo": "PD.Summary", "DataType": "Filter Lookup Values", "FilteringRules": { } }""", ValidationFindingType.Error, "should be lookup or multiselect lookup")]
        [InlineData("""{ "SetValueTo": "PD.Notes", "DataType": "Order Lookup Values" }""", ValidationFindingType.Error, "should be lookup or multiselect lookup")]
        [InlineData("""{ "SetValueTo": "PD.Notes", "DataType": "Values From MSLU", "ValuesFromMSLU": { "MultiselectLookup": "PD.Regions" } }""", ValidationFindingType.Error, "needs to link to objects and not to value list items")]
        [InlineData("""{ "SetValueTo": "PD.Notes", "DataType": "Values From MSLU", "ValuesFromMSLU": { "MultiselectLookup": "PD.Code" } }""", ValidationFindingType.Error, "is not multiselect lookup type")]
        [InlineData("""{ "DataType": "Grouping Level", "Properties": [ { "Name": "Inner", "SetValueTo": "PD.Urgent", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End" } } ] }""", ValidationFindingType.Error, "Period Length can be saved only for integer type properties")]
        [InlineData("""{ "SetValueTo": "PD.Code", "DataType": "Calculate Expression", "Condition": [ { "ConditionType": "Changed Propertyvalues" } ] }""", ValidationFindingType.Warning, "Propertyvalues should be selected")]
        [InlineData("""{ "SetValueTo": "PD.Code", "DataType": "Calculate Expression", "Condition": [ { "ConditionType": "Comparing to Main Object", "FromMainObject": "1", "FromRelatedObject": "1" } ] }""", ValidationFindingType.Warning, "only be used when there is related object")]
        public void SavingARuleOfTheWrongDataTypeReportsIt(string rule, ValidationFindingType type, string message)
        {
            // The findings are checked for a matching type and text; other findings may be
            // present.
            Start("[" + rule + "]", out var findings);
            Assert.Contains(findings, f => f.Type == type && f.Description.Contains(message));
        }

        [Theory]
        // Basic conditions, plain and negated.
        [InlineData("""{ "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 5 } ] }""", "PD.Quantity=9", true, "PD.Quantity=2", false)]
        [InlineData("""{ "ConditionType": "Basic Conditions", "ReverseConditions": true, "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 5 } ] }""", "PD.Quantity=9", false, "PD.Quantity=2", true)]
        // Changed values: on a first version every set property counts as changed.
        [InlineData("""{ "ConditionType": "Changed Propertyvalues", "PropertyValues": [ "PD.Quantity" ] }""", "PD.Quantity=1", true, "PD.Code=x", false)]
        [InlineData("""{ "ConditionType": "Changed Propertyvalues", "PropertyValues": [ "PD.Quantity" ], "ValueChanged": "Propertyvalue Not Changed" }""", "PD.Quantity=1", false, "PD.Code=x", true)]
        // The previous version: a first version has none.
        [InlineData("""{ "ConditionType": "Conditions for Previous Object Version", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "LessThan", "Value": 5 } ] }""", "PD.Quantity=1", false, "PD.Quantity=9", true)]
        // Compare properties: lookups as sets, text as text, through a referenced object.
        [InlineData("""{ "ConditionType": "Compare Properties", "ComparePropertyX": "%PROPERTY_{PD.Customer}%", "ComparePropertyY": "%PROPERTY_{PD.Customers}%", "ComparePropertiesType": "X Included in Y" }""", "PD.Customer=1;PD.Customers=1,2", true, "PD.Customers=2", false)]
        [InlineData("""{ "ConditionType": "Compare Properties", "ComparePropertyX": "%PROPERTY_{PD.Code}%", "ComparePropertyY": "%PROPERTY_{PD.Customer}.PROPERTY_{PD.Code}%", "ComparePropertiesType": "Equal" }""", "PD.Code=C-1;PD.Customer=1", true, "PD.Customer=2", false)]
        // Advanced conditions: an expression with placeholders and a LIKE pattern.
        [InlineData("""{ "ConditionType": "Advanced Conditions", "AdvancedConditions": "%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}% >= 100 and %PROPERTY_0% LIKE 'Big*'" }""", "0=Big one;PD.Quantity=10;PD.UnitPrice=12", true, "0=Small one", false)]
        // Regular expressions, matching and not matching.
        [InlineData("""{ "ConditionType": "Match with RegExp", "Value": "%PROPERTY_{PD.Code}%", "RegExp": "^[A-Z]-\\d$" }""", "PD.Code=C-1", true, "PD.Code=xx", false)]
        [InlineData("""{ "ConditionType": "Match with RegExp", "Value": "%PROPERTY_{PD.Code}%", "RegExp": "^[A-Z]-\\d$", "MatchRegExp": "Do not Match with RegExp" }""", "PD.Code=C-1", false, "PD.Code=xx", true)]
        // A regular expression that does not compile fails the condition.
        [InlineData("""{ "ConditionType": "Match with RegExp", "Value": "%PROPERTY_{PD.Code}%", "RegExp": "[", "MatchRegExp": "Do not Match with RegExp" }""", "PD.Code=C-1", false, "PD.Code=xx", false)]
        public void AConditionDecidesWhetherItsRuleRuns(string condition, string created, bool onCreate, string edited, bool onEdit)
        {
            // Clear has no expression and empties the summary on every save. Hit, listed after it,
            // writes "hit" only when its condition holds, so the summary shows the condition's
            // result for each save.
            var vault = Start($$"""
                [ { "Name": "Clear", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression" },
                  { "Name": "Hit", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "hit", "Condition": [ {{condition}} ] } ]
                """);
            // Each row's created and edited strings show the condition on a first version and
            // again on a second. For example, the previous-version row is false on creation (no
            // earlier version) and true on the edit, because version 1 had quantity 1 < 5.
            var obj = Order(vault, "0=A;" + created);
            Assert.Equal(onCreate ? "hit" : "", Text(vault, obj, "PD.Summary"));
            // The edit applies only the row's edited properties, so the created values carry over;
            // for example, the advanced row's edit renames the order but keeps 10 × 12 = 120.
            Assert.Equal(onEdit ? "hit" : "", Text(vault, Edit(vault, obj, edited), "PD.Summary"));
        }

        [Theory]
        [InlineData("File Added", "Propertyvalue Changed", true, false)]
        [InlineData("Files Edited", "Propertyvalue Not Changed", false, true)]
        public void AFileModifiedConditionLooksAtTheFilesOfTheVersion(string change, string changed, bool withFile, bool onEdit)
        {
            // Clear empties the summary on every save, so only the File Modified condition decides
            // whether "hit" appears.
            var vault = Start($$"""
                [ { "Name": "Clear", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression" },
                  { "Name": "Hit", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "hit", "Condition": [ { "ConditionType": "File Modified", "FileChangeType": "{{change}}", "ValueChanged": "{{changed}}" } ] } ]
                """);
            // The order with a file is created straight through the vault, because Order cannot
            // attach files.
            var values = vault.Vault.ParseProperties(Props("0=A;PD.Quantity=1"));
            var classValue = new PropertyValue { PropertyDef = 100 };
            // Property 100 with lookup 11 sets the class; Add(-1, …) appends it to the parsed
            // values.
            classValue.TypedValue.SetValue(MFDataType.MFDatatypeLookup, 11);
            values.Add(-1, classValue);
            // The file gets a fresh GUID in braced form.
            var file = new ObjectFile { Title = "offer", Extension = "txt", FileGUID = Guid.NewGuid().ToString("B") };
            // Object type 101 is created with these values and the one file.
            var withFileObj = new ObjVerEx(vault.Vault, vault.Vault.CreateObject(101, values, new[] { file }));
            var withoutFileObj = Order(vault, "0=B");

            // A first version that carries a file counts as a file change, so the "File Added" row
            // hits and the negated "Files Edited" row does not.
            Assert.Equal(withFile ? "hit" : "", Text(vault, withFileObj, "PD.Summary"));
            Assert.Equal(withFile ? "" : "hit", Text(vault, withoutFileObj, "PD.Summary"));
            // The edit changes only a property and no file, so only the negated condition hits.
            Assert.Equal(onEdit ? "hit" : "", Text(vault, Edit(vault, withFileObj, "PD.Quantity=2"), "PD.Summary"));
        }
        [Theory]
        // Placeholders by ID and alias become typed parameters; the internal ID is the object's.
        [InlineData("%PROPERTY_1001% * 2 + %PROPERTY_{PD.UnitPrice}%", "8.5")]
        [InlineData("%INTERNALID% + 100", "101")]
        // Through a single lookup to the customer, and through the multi-select to each customer.
        [InlineData("%PROPERTY_{PD.Customer}.PROPERTY_{PD.Quantity}% + 1", "6")]
        [InlineData("sum(%PROPERTY_{PD.Customers}.PROPERTY_{PD.Quantity}%) + listmax(%PROPERTY_{PD.Customers}.PROPERTY_{PD.Quantity}%)", "19")]
        [InlineData("%PROPERTY_{PD.Customers}.FOREACH%%PROPERTY_{PD.Code}% + '/' + %NEXT%'end'", "C-1/F-2/end")]
        // A chain that stops at a customer without a customer of its own has no value; a FOREACH over a
        // property that is no lookup leaves the expression unevaluated and the notes empty.
        [InlineData("concat('(', %PROPERTY_{PD.Customers}.PROPERTY_{PD.Customer}.PROPERTY_{PD.Code}%, ')')", "()")]
        [InlineData("%PROPERTY_{PD.Quantity}.FOREACH%%PROPERTY_0% + '/' + %NEXT%'end'", "")]
        // An empty property is a null operand; an empty lookup has no object, not the order's own GUID.
        [InlineData("concat(iif(%PROPERTY_{PD.Total}% > 5, 'big', 'small'), ' ', ifnull(%PROPERTY_{PD.Total}% * 2, 'none'))", "small none")]
        [InlineData("ifnull(objectguid(%PROPERTY_{PD.RelatedCustomers}%), 'none')", "none")]
        // Inside a quoted literal a placeholder is text; an empty one is an empty text. An escaped quote does not end the literal.
        [InlineData("'%PROPERTY_{PD.Customer}.PROPERTY_{PD.Regions}%' + '|' + ifnull('%PROPERTY_{PD.Summary}%', 'none')", "North; East|none")]
        [InlineData("'it\\'s ' + %PROPERTY_0%", "it's Order A")]
        // The lookup functions.
        [InlineData("concat(lookupnames(%PROPERTY_{PD.Customers}%), ' ', lookupcount(%PROPERTY_{PD.Customers}%), ' ', lookupcontains(%PROPERTY_{PD.Customers}%, 2))", "Contoso, Fabrikam 2 True")]
        [InlineData("lookupids(lookupexcept(lookupunion(%PROPERTY_{PD.Customers}%, 3), %PROPERTY_{PD.Customer}%))", "2, 3")]
        // Text, regular expression and variable functions.
        [InlineData("concat(toupper(substring(%PROPERTY_0%, 0, 3)), '-', padleft(tostring(%PROPERTY_{PD.Quantity}%), 4, '0'))", "ORD-0003")]
        [InlineData("regexreplace(%PROPERTY_0%, '[aeiou]', '_') + regexmatchgroup('ab-12', '([a-z]+)-(\\d+)', 2)", "_rd_r _12")]
        [InlineData("let('q', %PROPERTY_{PD.Quantity}% * 2, get('q') + 1) + switch(%PROPERTY_{PD.Quantity}%, '1', 10, '2', 20, 100)", "107")]
        // Date functions.
        [InlineData("concat(formatdate(dateadd(%PROPERTY_{PD.Start}%, 1, 'months'), 'yyyy-MM-dd'), ' ', weekday(%PROPERTY_{PD.Start}%), ' ', datediff(%PROPERTY_{PD.Start}%, %PROPERTY_{PD.End}%, 'day'))", "2026-02-05 1 74")]
        // LIKE as an operator and as a function, with * and ? or with % and _.
        [InlineData("iif(%PROPERTY_0% LIKE 'Or?er*', 'y', 'n') + iif(like(%PROPERTY_0%, 'or%a'), 'y', 'n') + iif(LIKE(%PROPERTY_0%, 'Order_'), 'y', 'n')", "yyn")]
        public void TheExpressionLanguageReadsTheOrderAndTheObjectsItRefersTo(string expression, string expected)
        {
            // JToken.FromObject turns the expression into a JSON string literal, escaping its
            // quotes and backslashes. Worked rows: 5 + 7 = 12 plus the maximum of 7 gives 19; let
            // sets q to 6, and 6 + 1 plus the default 100 of switch gives 107.
            var vault = Start($$"""
                [ { "Name": "S", "SetValueTo": "PD.Notes", "DataType": "Calculate Expression", "EvaluateAsExpression": true, "Expression": {{JToken.FromObject(expression).ToString(Newtonsoft.Json.Formatting.None)}} } ]
                """);
            // Every row runs on one order: quantity 3, unit price 2.5, customer 1, customers 1 and
            // 2, and a start and end 74 days apart. The row "%INTERNALID% + 100" expecting 101
            // shows this order gets ID 1.
            var order = Order(vault, "0=Order A;PD.Quantity=3;PD.UnitPrice=2.5;PD.Customer=1;PD.Customers=1,2;PD.Start=2026-01-05;PD.End=2026-03-20");
            // Row "regexreplace(…)": the expected "_rd_r _" shows vowels are replaced regardless
            // of case, and group 2 of 'ab-12' adds "12". Row "… LIKE 'Order_'": the third test
            // fails because "Order A" is one character longer than the pattern.
            Assert.Equal(expected, Text(vault, order, "PD.Notes"));
        }

        [Theory]
        [InlineData("PD.Region", "'South'", new[] { 2 })]
        [InlineData("PD.Region", "lookupbyexternalid('R20')", new[] { 3 })]
        [InlineData("PD.Region", "lookupbyname('North')", new[] { 1 })]
        [InlineData("PD.Region", "'Nowhere'", new int[0])]
        [InlineData("PD.Customers", "%PROPERTY_{PD.Customer}%", new[] { 2, 1 })]
        [InlineData("PD.Customers", "lookupunion(%PROPERTY_{PD.Customer}%, 3)", new[] { 2, 1, 3 })]
        public void AnExpressionForALookupNamesTheItemsToSet(string target, string expression, int[] expected)
        {
            // KeepPreviousContent is set on every row, yet the single lookup Region is still
            // replaced, while the multi-select Customers keeps its item 2 first.
            var vault = Start($$"""
                [ { "Name": "L", "SetValueTo": "{{target}}", "DataType": "Calculate Expression", "KeepPreviousContent": true, "Expression": {{JToken.FromObject(expression).ToString(Newtonsoft.Json.Formatting.None)}} } ]
                """);
            // The order starts with region 1 and customers [2], and names customer 1 as its
            // customer.
            var order = Order(vault, "0=A;PD.Customer=1;PD.Customers=2;PD.Region=1");
            // 'Nowhere' names no item, so the single lookup ends up empty rather than keeping
            // region 1.
            Assert.Equal(expected, Items(vault, order, target));
        }

        [Theory]
        [InlineData("""{ "ConditionType": "Advanced Conditions", "AdvancedConditions": "mainObject(%PROPERTY_{PD.Customer}%) = %INTERNALID% or %PROPERTY_{PD.Code}% LIKE 'A*'" }""", new[] { 1, 3 })]
        [InlineData("""{ "ConditionType": "Comparing to Main Object", "FromMainObject": "mainObject(%PROPERTY_{PD.Quantity}%)", "ComparingOptions": "<", "FromRelatedObject": "%PROPERTY_{PD.Quantity}%" }""", new[] { 2 })]
        [InlineData("""{ "ConditionType": "Compare Properties", "ComparePropertyX": "%PROPERTY_{PD.Regions}%", "ComparePropertyY": "%PROPERTY_{PD.Regions}%", "ComparePropertiesUseMainObject": true, "ComparePropertiesType": "Any Match" }""", new[] { 1, 2 })]
        public void FilterConditionsCompareEachListedObjectWithTheOrder(string condition, int[] expected)
        {
            // Each listed customer is tested against the order. Row one keeps customer 1 (the
            // order's customer) and customer 3 (code A-3). Row two keeps customers ordering more
            // than 6, that is only customer 2 (7). Row three keeps customers sharing a region with
            // the order's regions 1 and 2, dropping customer 3 (region 3 only).
            var vault = Start($$"""
                [ { "Name": "Filter", "SetValueTo": "PD.Customers", "DataType": "Filter Lookup Values", "FilteringRules": { "Condition": [ {{condition}} ] } } ]
                """);
            // Contoso orders 5 in North and East, Fabrikam 7 in South, Acme 1 in East.
            var order = Order(vault, "0=A;PD.Quantity=6;PD.Customer=1;PD.Customers=1,2,3;PD.Regions=1,2");
            Assert.Equal(expected, Items(vault, order, "PD.Customers"));
        }

        [Theory]
        [InlineData("BeforeCheckInChanges", "BeforeCheckInChangesFinalize")]
        [InlineData("BeforeCheckInChangesFinalize", "BeforeCheckInChangesFinalize")]
        public void AGroupOnBeforeCheckInChangesRunsAheadOfTheFinalizeGroups(string codeTiming, string summaryTiming)
        {
            // The summary group is listed first; it sees the code only when the code group runs ahead of it.
            var vault = new TestVault(BuildVault());
            // The Summary group comes first in the list; only the Code group's timing varies
            // between the rows.
            vault.Configure(JObject.Parse($$"""
                { "Classes": [
                  { "Name": "Summary", "Class": "CL.SalesOrder", "EventHandlerForPropertyCalculation": "{{summaryTiming}}",
                    "Properties": [ { "Name": "S", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "code %PROPERTY_{PD.Code}%" } ] },
                  { "Name": "Code", "Class": "CL.SalesOrder", "EventHandlerForPropertyCalculation": "{{codeTiming}}",
                    "Properties": [ { "Name": "C", "SetValueTo": "PD.Code", "DataType": "Calculate Expression", "Expression": "Q%PROPERTY_{PD.Quantity}%" } ] } ] }
                """));
            // When both groups use the finalize timing they run in list order, so the summary
            // reads the code before this save writes it.
            bool ahead = codeTiming == "BeforeCheckInChanges";
            var order = Order(vault, "0=A;PD.Quantity=3");
            Assert.Equal("Q3", Text(vault, order, "PD.Code"));
            // On creation there is no earlier code, so the finalize-only order leaves "code " with
            // an empty value.
            Assert.Equal(ahead ? "code Q3" : "code ", Text(vault, order, "PD.Summary"));
            order = Edit(vault, order, "PD.Quantity=4");
            Assert.Equal("Q4", Text(vault, order, "PD.Code"));
            // On the edit the summary reads the code stored by the previous save, Q3, unless the
            // code group ran first and already wrote Q4.
            Assert.Equal(ahead ? "code Q4" : "code Q3", Text(vault, order, "PD.Summary"));
        }
        [Fact]
        public void AGroupAppliesToItsClassOrToTheObjectsItsGroupConditionsFind()
        {
            var vault = new TestVault(BuildVault());
            // Returns applies to every return order by class. Bulk has no class and applies to any
            // order whose quantity is at least 5.
            vault.Configure(JObject.Parse("""
                { "Classes": [
                  { "Name": "Returns", "Class": "CL.ReturnOrder", "Properties": [ { "Name": "T", "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "-%PROPERTY_{PD.Quantity}%" } ] },
                  { "Name": "Bulk", "CustomGroup": true, "GroupConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThanOrEqual", "Value": 5 } ],
                    "Properties": [ { "Name": "S", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "bulk" } ] } ] }
                """));
            // A return order with quantity 5 matches both groups.
            var bulkReturn = vault.Create("OT.Order", "CL.ReturnOrder", Props("0=R;PD.Quantity=5"));
            var smallReturn = vault.Create("OT.Order", "CL.ReturnOrder", Props("0=S;PD.Quantity=2"));
            // A sales order with quantity 9 matches only Bulk, so its Total stays empty.
            var bulkOrder = Order(vault, "0=O;PD.Quantity=9");

            Assert.Equal(-5.0, Value(vault, bulkReturn, "PD.Total"));
            Assert.Equal("bulk", Text(vault, bulkReturn, "PD.Summary"));
            Assert.Equal(-2.0, Value(vault, smallReturn, "PD.Total"));
            Assert.Equal("", Text(vault, smallReturn, "PD.Summary"));
            Assert.Null(Value(vault, bulkOrder, "PD.Total"));
            Assert.Equal("bulk", Text(vault, bulkOrder, "PD.Summary"));
            // Dropping the quantity to 4 takes the order out of Bulk, so the summary cleared in
            // the same edit is not written again.
            Assert.Equal("", Text(vault, Edit(vault, bulkOrder, "PD.Quantity=4;PD.Summary="), "PD.Summary"));
        }
    }
}
