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
            var json = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-vault.json")));
            var regions = json["valueLists"][0]["items"];
            for (int i = 0; i < 3; i++) regions[i]["displayId"] = new[] { "R30", "R10", "R20" }[i];
            var order = (JArray)json["classes"][0]["properties"];
            for (int id = 1501; id <= 1508; id++) order.Add(id);
            var customers = (JArray)json["objects"];
            customers[0]["properties"]["PD.Code"] = "C-1";
            customers[0]["properties"]["PD.Quantity"] = 5;
            customers[1]["properties"]["PD.Code"] = "F-2";
            customers[1]["properties"]["PD.Quantity"] = 7;
            customers.Add(JObject.Parse("""{ "type": 102, "id": 3, "class": 21, "properties": { "0": "Acme", "PD.Regions": "3", "PD.Code": "A-3", "PD.Quantity": 1 } }"""));
            return Vault.FromJson(json);
        }

        /// <summary>Starts the plug-in with one group of rules for sales orders; returns the findings of the save.</summary>
        private static TestVault Start(string rules, out List<ValidationFinding> findings, string timing = "BeforeCheckInChangesFinalize")
        {
            var vault = new TestVault(BuildVault());
            findings = vault.Configure(JObject.Parse($$"""
                { "Classes": [ { "Name": "Orders", "Class": "CL.SalesOrder", "EventHandlerForPropertyCalculation": "{{timing}}", "Properties": {{rules}} } ] }
                """));
            return vault;
        }

        private static TestVault Start(string rules)
        {
            var vault = Start(rules, out var findings);
            Assert.DoesNotContain(findings, f => f.Type == ValidationFindingType.Error);
            return vault;
        }

        /// <summary>Properties written as the example writes them: "PROP=VALUE;PROP=VALUE".</summary>
        private static JObject Props(string assignments)
        {
            var values = new JObject();
            foreach (var pair in assignments.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                values[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return values;
        }

        private static ObjVerEx Order(TestVault vault, string assignments) => vault.Create("OT.Order", "CL.SalesOrder", Props(assignments));

        private static ObjVerEx Edit(TestVault vault, ObjVerEx obj, string assignments) => vault.Edit(obj, Props(assignments));

        private static PropertyValue Prop(TestVault vault, ObjVerEx obj, string alias) =>
            obj.GetProperty(vault.Resolve(alias, typeof(PropertyDef)));

        private static object Value(TestVault vault, ObjVerEx obj, string alias) => Prop(vault, obj, alias)?.TypedValue.Value;

        private static string Text(TestVault vault, ObjVerEx obj, string alias) => Prop(vault, obj, alias)?.TypedValue.DisplayValue ?? "";

        private static int[] Items(TestVault vault, ObjVerEx obj, string alias) =>
            Prop(vault, obj, alias)?.TypedValue.GetValueAsLookups().Select(l => l.Item).ToArray() ?? new int[0];

        private static DateTime? Date(TestVault vault, ObjVerEx obj, string alias) => Value(vault, obj, alias) as DateTime?;

        // ---- One test a mode, through the real application ----

        [Fact]
        public void CalculateExpressionWritesEachTargetTypeFromTheOrderAndItsCustomer()
        {
            var vault = Start("""
                [ { "Name": "Total", "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}%" },
                  { "Name": "Summary", "SetValueTo": "PD.Summary", "DataType": "Calculate Expression", "Expression": "%PROPERTY_0% for %PROPERTY_{PD.Customer}% (%PROPERTY_{PD.Customer}.PROPERTY_{PD.Code}%)" },
                  { "Name": "Urgent", "SetValueTo": "PD.Urgent", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% > 5" },
                  { "Name": "Due", "SetValueTo": "PD.Due", "DataType": "Calculate Expression", "Expression": "dateadd(%PROPERTY_{PD.Start}%, 10, 'day')" },
                  { "Name": "Region", "SetValueTo": "PD.Region", "DataType": "Calculate Expression", "Expression": "iif(%PROPERTY_{PD.Quantity}% > 5, 'South', 'North')" } ]
                """);
            var a = Order(vault, "0=Order A;PD.Quantity=3;PD.UnitPrice=12.5;PD.Customer=1;PD.Start=2026-01-05");
            var b = Order(vault, "0=Order B;PD.Quantity=10;PD.UnitPrice=4;PD.Customer=2");

            Assert.Equal(37.5, Value(vault, a, "PD.Total"));
            Assert.Equal("Order A for Contoso (C-1)", Text(vault, a, "PD.Summary"));
            Assert.Equal(false, Value(vault, a, "PD.Urgent"));
            Assert.Equal(new DateTime(2026, 1, 15), Date(vault, a, "PD.Due"));
            Assert.Equal(new[] { 1 }, Items(vault, a, "PD.Region"));

            Assert.Equal(40.0, Value(vault, b, "PD.Total"));
            Assert.Equal("Order B for Fabrikam (F-2)", Text(vault, b, "PD.Summary"));
            Assert.Equal(true, Value(vault, b, "PD.Urgent"));
            // An empty start date leaves the expression without an operand: the date is cleared.
            Assert.Null(Date(vault, b, "PD.Due"));
            Assert.Equal(new[] { 2 }, Items(vault, b, "PD.Region"));
        }
        [Fact]
        public void SetStaticValuesWritesTheConfiguredValuesAndKeepsOldLookupsWhenAsked()
        {
            var vault = Start("""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Set Static Values", "StaticLookupValue": { "KeepPreviousContent": true, "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeMultiSelectLookup", "Value": [3] } } } },
                  { "Name": "Region", "SetValueTo": "PD.Region", "DataType": "Set Static Values", "StaticLookupValue": { "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeLookup", "Value": 2 } } } },
                  { "Name": "Notes", "SetValueTo": "PD.Notes", "DataType": "Set Static Values", "StaticLookupValue": { "KeepPreviousContent": true, "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeMultiLineText", "Value": "checked" } } } },
                  { "Name": "Quantity", "SetValueTo": "PD.Quantity", "DataType": "Set Static Values", "StaticLookupValue": { "Value": { "Mode": "ConstantValue", "TypedValue": { "DataType": "MFDatatypeInteger", "Value": 42 } } } } ]
                """);
            var a = Order(vault, "0=A;PD.Regions=1;PD.Notes=first");
            var b = Order(vault, "0=B;PD.Quantity=1");

            Assert.Equal(new[] { 1, 3 }, Items(vault, a, "PD.Regions"));
            Assert.Equal(new[] { 2 }, Items(vault, a, "PD.Region"));
            Assert.Equal("first" + Environment.NewLine + "checked", Text(vault, a, "PD.Notes"));
            Assert.Equal(42, Value(vault, a, "PD.Quantity"));
            // With no old lookups and no old text, only the configured values are there.
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
            Assert.Equal("checked", Text(vault, b, "PD.Notes"));
            Assert.Equal(42, Value(vault, b, "PD.Quantity"));
        }

        [Fact]
        public void PickSubstringCutsPartsOutOfTheNotesAndLeavesThemWhenNothingMatches()
        {
            var vault = Start("""
                [ { "Name": "Pick", "DataType": "Pick Substring", "PickSubstring": { "PickSubstringsFrom": "%PROPERTY_{PD.Notes}%", "RemoveSubstringFromMainString": true,
                    "SubStrings": [ { "SaveSubStringTo": "PD.Code", "RegExp": "CODE:(?<value>[A-Z0-9]+)", "PickOnlySubexpression": true },
                                    { "SaveSubStringTo": "PD.Summary", "RegExp": ",", "ConditionType": "Pick text until RegExp" } ] } } ]
                """);
            var a = Order(vault, "0=A;PD.Notes=first, CODE:AB12 rest");
            var b = Order(vault, "0=B;PD.Notes=CODE:X9 then, more");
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
            var vault = Start("""
                [ { "Name": "Pick", "DataType": "Pick Substring", "PickSubstring": { "PickSubstringsFrom": "%PROPERTY_{PD.Notes}%", "InErrorCase": "Show error for user", "ErrorMessageForUser": "Notes need a code.",
                    "SubStrings": [ { "SaveSubStringTo": "PD.Code", "RegExp": "CODE:\\w+" } ] } } ]
                """);
            Assert.Equal("CODE:Q1", Text(vault, Order(vault, "0=A;PD.Notes=see CODE:Q1"), "PD.Code"));
            var blocked = Assert.ThrowsAny<Exception>(() => Order(vault, "0=B;PD.Notes=none"));
            Assert.Contains("Notes need a code.", blocked.Message);
        }

        [Fact]
        public void RemovePropertyTakesAPropertyOffObjectsWhoseClassDoesNotHaveIt()
        {
            var vault = Start("""
                [ { "Name": "Drop", "SetValueTo": "PD.Regions", "DataType": "Remove Property", "Condition": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 5 } ] } ] } ]
                """, out var findings);
            // Regions belongs to the sales order class, so the rule is reported.
            Assert.Contains(findings, f => f.Type == ValidationFindingType.Error && f.Description.Contains("cannot be removed from the class Sales order"));

            var small = Order(vault, "0=A;PD.Quantity=1;PD.Regions=1,2");
            var big = Order(vault, "0=B;PD.Quantity=9;PD.Regions=1,2");
            Assert.Equal(new[] { 1, 2 }, Items(vault, small, "PD.Regions"));
            Assert.Null(Prop(vault, big, "PD.Regions"));
            Assert.Null(Prop(vault, Edit(vault, small, "PD.Quantity=6"), "PD.Regions"));
        }

        [Fact]
        public void ConvertDateTurnsDatesToTextAndTextToDates()
        {
            var vault = Start("""
                [ { "Name": "ToText", "SetValueTo": "PD.Summary", "DataType": "Convert Date", "DateConversion": { "ValueFrom": "PD.Start", "ConversionType": "Date to String", "StringFormat": "yyyy/MM/dd ddd", "Language": "en-US" } },
                  { "Name": "ToDate", "SetValueTo": "PD.Due", "DataType": "Convert Date", "DateConversion": { "ValueFrom": "PD.DateText", "ConversionType": "String to Date", "StringFormat": "dd.MM.yyyy" } } ]
                """);
            var a = Order(vault, "0=A;PD.Start=2026-01-05;PD.DateText=24.12.2026");
            var b = Order(vault, "0=B;PD.Summary=old;PD.DateText=not a date;PD.Due=2026-03-01");

            Assert.Equal("2026/01/05 Mon", Text(vault, a, "PD.Summary"));
            Assert.Equal(new DateTime(2026, 12, 24), Date(vault, a, "PD.Due"));
            // An empty date empties the text; text that does not parse empties the date.
            Assert.Equal("", Text(vault, b, "PD.Summary"));
            Assert.Null(Date(vault, b, "PD.Due"));
        }

        [Fact]
        public void CountDateOrTimeAppliesItsStepsInOrder()
        {
            var vault = Start("""
                [ { "Name": "Count", "SetValueTo": "PD.End", "DataType": "Count Date Or Time", "CountDate": { "BaseDateOrTime": "PD.Start", "DatesAndTimes": [
                      { "Unit": "Month", "FixedValue": 1 },
                      { "Unit": "Day", "DataType": "From Metadata", "Property": "PD.Quantity", "IncreaseDecrease": "Decrease" },
                      { "Unit": "Business Days", "FixedValue": 1 } ] } } ]
                """);
            // 5 Jan + 1 month = 5 Feb, - 3 days = Mon 2 Feb, + 1 business day = Tue 3 Feb.
            Assert.Equal(new DateTime(2026, 2, 3), Date(vault, Order(vault, "0=A;PD.Start=2026-01-05;PD.Quantity=3"), "PD.End"));
            // 5 Jan + 1 month - 6 days = Fri 30 Jan, + 1 business day = Mon 2 Feb.
            Assert.Equal(new DateTime(2026, 2, 2), Date(vault, Order(vault, "0=B;PD.Start=2026-01-05;PD.Quantity=6"), "PD.End"));
            // No amount to count with: the result is cleared rather than half counted.
            Assert.Null(Date(vault, Order(vault, "0=C;PD.Start=2026-01-05;PD.End=2026-09-09"), "PD.End"));
            Assert.Null(Date(vault, Order(vault, "0=D;PD.Quantity=2;PD.End=2026-09-09"), "PD.End"));
        }

        [Fact]
        public void PeriodLengthCountsTheSpanInTheChosenUnit()
        {
            var vault = Start("""
                [ { "Name": "Days", "SetValueTo": "PD.Days", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End", "Unit": "Day", "Modifier": 1 } },
                  { "Name": "Hours", "SetValueTo": "PD.UnitPrice", "DataType": "Period Length", "PeriodLength": { "StartDate": "PD.Start", "EndDate": "PD.End", "Unit": "Hour", "Modifier": 0 } } ]
                """);
            var a = Order(vault, "0=A;PD.Start=2026-01-05;PD.End=2026-01-20");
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
            var vault = Start("""
                [ { "Name": "Filter", "SetValueTo": "PD.Customers", "DataType": "Filter Lookup Values", "FilteringRules": { "Condition": [
                      { "ConditionType": "Advanced Conditions", "AdvancedConditions": "%PROPERTY_{PD.Quantity}% > mainObject(%PROPERTY_{PD.Quantity}%)" } ] } } ]
                """);
            // The customers order 5 (Contoso), 7 (Fabrikam) and 1 (Acme).
            Assert.Equal(new[] { 1, 2 }, Items(vault, Order(vault, "0=A;PD.Quantity=3;PD.Customers=1,2,3"), "PD.Customers"));
            Assert.Equal(new[] { 2 }, Items(vault, Order(vault, "0=B;PD.Quantity=6;PD.Customers=3,2,1"), "PD.Customers"));
            Assert.Empty(Items(vault, Order(vault, "0=C;PD.Quantity=6"), "PD.Customers"));
        }

        [Fact]
        public void OrderLookupValuesSortsByNameOrByAPropertyOfTheObjects()
        {
            var vault = Start("""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Alphabetical", "ReverseOrder": true } },
                  { "Name": "Customers", "SetValueTo": "PD.Customers", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Numerical", "OrderBy": "%PROPERTY_{PD.Quantity}%", "AmountOfLookups": 2 } } ]
                """);
            var a = Order(vault, "0=A;PD.Regions=1,3,2;PD.Customers=2,1,3");
            var b = Order(vault, "0=B;PD.Regions=3;PD.Customers=2,1");

            Assert.Equal(new[] { 2, 1, 3 }, Items(vault, a, "PD.Regions"));
            Assert.Equal(new[] { 3, 1 }, Items(vault, a, "PD.Customers"));
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
            Assert.Equal(new[] { 1, 2 }, Items(vault, b, "PD.Customers"));
        }

        [Fact]
        public void ValuesFromMsluCollectsOneLinePerListedCustomerThatMeetsTheConditions()
        {
            var vault = Start("""
                [ { "Name": "MSLU", "SetValueTo": "PD.Notes", "DataType": "Values From MSLU", "Expression": "%PROPERTY_0%=%PROPERTY_{PD.Code}%",
                    "ValuesFromMSLU": { "MultiselectLookup": "PD.Customers", "ConditionsForListedObject": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 1 } ] } ] } },
                  { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Values From MSLU", "Expression": "%PROPERTY_{PD.Regions}%", "KeepPreviousContent": true,
                    "ValuesFromMSLU": { "MultiselectLookup": "PD.Customers" } } ]
                """);
            var a = Order(vault, "0=A;PD.Customers=1,2,3");
            var b = Order(vault, "0=B;PD.Customers=3;PD.Notes=old");

            Assert.Equal("Contoso=C-1" + Environment.NewLine + "Fabrikam=F-2", Text(vault, a, "PD.Notes"));
            Assert.Equal(new[] { 1, 3, 2 }, Items(vault, a, "PD.Regions"));
            // Acme orders too little: the old notes are cleared and nothing is added.
            Assert.Equal("", Text(vault, b, "PD.Notes"));
            Assert.Equal(new[] { 3 }, Items(vault, b, "PD.Regions"));
        }

        [Fact]
        public void GroupingLevelRunsItsRulesOnlyWhenItsConditionsHold()
        {
            var vault = Start("""
                [ { "Name": "Level", "DataType": "Grouping Level", "Condition": [ { "ConditionType": "Advanced Conditions", "AdvancedConditions": "%PROPERTY_{PD.Quantity}% > 1" } ],
                    "Properties": [
                      { "Name": "T", "SetValueTo": "PD.Total", "DataType": "Calculate Expression", "Expression": "%PROPERTY_{PD.Quantity}% * 2" },
                      { "Name": "U", "SetValueTo": "PD.Urgent", "DataType": "Calculate Expression", "Expression": "true", "Condition": [ { "ConditionType": "Basic Conditions", "BasicConditions": [ { "Property": "PD.Quantity", "Condition": "GreaterThan", "Value": 8 } ] } ] },
                      { "Name": "Inner", "DataType": "Grouping Level", "Properties": [ { "Name": "C", "SetValueTo": "PD.Code", "DataType": "Calculate Expression", "Expression": "L%PROPERTY_{PD.Quantity}%" } ] } ] } ]
                """);
            var a = Order(vault, "0=A;PD.Quantity=9");
            var b = Order(vault, "0=B;PD.Quantity=1");

            Assert.Equal(18.0, Value(vault, a, "PD.Total"));
            Assert.Equal(true, Value(vault, a, "PD.Urgent"));
            Assert.Equal("L9", Text(vault, a, "PD.Code"));
            Assert.Null(Value(vault, b, "PD.Total"));
            Assert.Equal("", Text(vault, b, "PD.Code"));

            b = Edit(vault, b, "PD.Quantity=3");
            Assert.Equal(6.0, Value(vault, b, "PD.Total"));
            Assert.Null(Value(vault, b, "PD.Urgent"));
            Assert.Equal("L3", Text(vault, b, "PD.Code"));
        }
        // ---- The branches the modes rest on ----

        [Theory]
        [InlineData("", false, new[] { 3, 1, 2 })]
        [InlineData("", true, new[] { 2, 1, 3 })]
        [InlineData("%OBJID%", false, new[] { 2, 3, 1 })]
        [InlineData("%INTERNALID%", true, new[] { 3, 2, 1 })]
        public void OrderLookupValuesSortsValueListItemsByNameDisplayIdOrInternalId(string orderBy, bool reverse, int[] expected)
        {
            var vault = Start($$"""
                [ { "Name": "Regions", "SetValueTo": "PD.Regions", "DataType": "Order Lookup Values", "LookupOrdering": { "OrderType": "Alphabetical", "OrderBy": "{{orderBy}}", "ReverseOrder": {{(reverse ? "true" : "false")}} } } ]
                """);
            Assert.Equal(expected, Items(vault, Order(vault, "0=A;PD.Regions=1,2,3"), "PD.Regions"));
        }
    }
}
