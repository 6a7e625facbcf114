/*
 * Tests the vault application's admin console commands against a fresh TestVault per test. The
 * commands covered are the HTML pages, the named-value storage browser's list and save calls, the
 * expression builder's evaluate and property-definition calls, and the legacy-syntax upgrade. Run
 * passes a string request as it stands, which lets a test send malformed JSON such as "not json".
 * It serializes any other object with JObject.FromObject and sends no input for null. Answer reads
 * the single directive's content as JSON, while Stored and Store read and seed a namespace
 * directly so results are checked apart from the commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    public class AdminCommandTests
    {
        /// <summary>
        /// Namespace that the storage tests seed and inspect, always under MFBackOfficeValue.
        /// </summary>
        private const string DeadLetter = "MFiles.ConsultingPropertyCalculator.DeadLetter";

        /// <summary>Runs a console command as a page does: the request follows the command ID in the input parameters.</summary>
        private static ClientOperations Run(TestVault vault, string commandId, object request = null) =>
            vault.Command(commandId, request == null ? null : request as string ?? JObject.FromObject(request).ToString());

        /// <summary>
        /// Single fails the test unless the command answered with exactly one directive; its
        /// Content is read dynamically and parsed as the command's JSON answer.
        /// </summary>
        private static JToken Answer(TestVault vault, string commandId, object request = null) =>
            JToken.Parse(((dynamic)Run(vault, commandId, request).Directives.Single()).Content);

        /// <summary>
        /// Builds a dictionary of every name in the namespace, so comparing it whole catches both
        /// leftover and missing keys.
        /// </summary>
        private static Dictionary<string, string> Stored(TestVault vault, MFNamedValueType type, string ns)
        {
            var values = vault.Vault.NamedValueStorageOperations.GetNamedValues(type, ns);
            return values.Names.Cast<string>().ToDictionary(n => n, n => (string)values[n]);
        }

        private static void Store(TestVault vault, MFNamedValueType type, string ns, params (string Key, string Value)[] entries)
        {
            var values = new NamedValues();
            // Entries are assigned through the indexer, so a repeated key keeps its last value.
            foreach (var (key, value) in entries) values[key] = value;
            vault.Vault.NamedValueStorageOperations.SetNamedValues(type, ns, values);
        }

        /// <summary>
        /// Each page command must return a full HTML document with no %CAPITALS_AND_UNDERSCORES%
        /// token left. It must also name every command it calls as a "commandId":"…" JSON fragment.
        /// </summary>
        [Theory]
        [InlineData("__ShowNvsBrowser", new[] { "__GetNvsContents", "__SaveNvsContents", "__RetryDeadLetter" })]
        [InlineData("__ShowExpressionBuilder", new[] { "__EvaluateExpression", "__GetPropertyDefs" })]
        public void APageOpensWithEveryTokenReplacedByTheCommandsItCalls(string commandId, string[] calls)
        {
            // The page HTML is the content of the command's only directive.
            var html = (string)((dynamic)Run(new TestVault(), commandId).Directives.Single()).Content;
            Assert.StartsWith("<!DOCTYPE html>", html);
            Assert.DoesNotMatch(new Regex("%[A-Z_]+%"), html);
            foreach (var call in calls) Assert.Contains($"\"commandId\":\"{call}\"", html);
        }

        /// <summary>
        /// Without a request, __GetNvsContents browses the RuleExecution namespace and lists one
        /// entry per configured automatic object update, keyed by rule name.
        /// </summary>
        [Fact]
        public void WithoutInputTheStorageBrowserListsTheRuleExecutionStates()
        {
            var vault = new TestVault();
            vault.Configure(new { BgOperations = new { AutomaticObjectUpdates = new[] { new { Name = "Nightly", ObjectType = "OT.Order" }, new { Name = "Weekly", ObjectType = "OT.Order" } } } });
            var answer = Answer(vault, "__GetNvsContents");
            Assert.Equal("MFiles.ConsultingPropertyCalculator.RuleExecution", (string)answer["namespace"]);
            // Assert.Equal on sequences compares order too, so the keys must come back as Nightly
            // then Weekly.
            Assert.Equal(new[] { "Nightly", "Weekly" }, answer["entries"].Select(e => (string)e["key"]));
        }

        /// <summary>
        /// The same namespace yields 2 entries under MFBackOfficeValue, where the test seeds it,
        /// and none under MFAdminConfiguration. A request that is not JSON also gives zero entries,
        /// together with the parser's message.
        /// </summary>
        [Theory]
        [InlineData("{ 'namespace': 'MFiles.ConsultingPropertyCalculator.DeadLetter', 'type': 'MFBackOfficeValue' }", 2, null)]
        [InlineData("{ 'namespace': 'MFiles.ConsultingPropertyCalculator.DeadLetter', 'type': 'MFAdminConfiguration' }", 0, null)]
        [InlineData("not json", 0, "Unexpected character")]
        public void TheStorageBrowserListsANamespaceUnderTheTypeAsked(string request, int count, string error)
        {
            var vault = new TestVault();
            // The keys are seeded as 101,2 then 101,1, so the ordered check at 188 shows that the
            // listing does not follow the order in which they were written.
            Store(vault, MFNamedValueType.MFBackOfficeValue, DeadLetter, ("101,2", "b"), ("101,1", "a"));
            var answer = Answer(vault, "__GetNvsContents", request);
            Assert.Equal(count, (int)answer["count"]);
            Assert.Equal(count, answer["entries"].Count());
            // Casting a missing or JSON-null token to string both give null, so either form of "no
            // error" passes.
            if (error == null) Assert.Null((string)answer["error"]);
            else Assert.Contains(error, (string)answer["error"]);
            if (count == 2) Assert.Equal(new[] { "101,1", "101,2" }, answer["entries"].Select(e => (string)e["key"]));
        }

        /// <summary>
        /// entries holds the page's full edited set and originalEntries the snapshot it loaded.
        /// 101,2 is in the snapshot but not in the edit, so it is deleted, while 101,3 is new and
        /// is written. savedCount counts the two written entries.
        /// </summary>
        [Fact]
        public void SavingWritesEditedValuesAndRemovesDeletedKeys()
        {
            var vault = new TestVault();
            Store(vault, MFNamedValueType.MFBackOfficeValue, DeadLetter, ("101,1", "a"), ("101,2", "b"));
            var answer = Answer(vault, "__SaveNvsContents", new
            {
                @namespace = DeadLetter, type = "MFBackOfficeValue",
                entries = new[] { new { key = "101,1", value = "edited" }, new { key = "101,3", value = "new" } },
                originalEntries = new[] { new { key = "101,1", value = "a" }, new { key = "101,2", value = "b" } }
            });
            Assert.True((bool)answer["success"]);
            Assert.Equal(2, (int)answer["savedCount"]);
            // The whole namespace is compared, so the deleted key 101,2 must really be gone.
            Assert.Equal(new Dictionary<string, string> { ["101,1"] = "edited", ["101,3"] = "new" }, Stored(vault, MFNamedValueType.MFBackOfficeValue, DeadLetter));
        }

        /// <summary>
        /// The first row conflicts because storage holds "changed by someone" for 101,2 while the
        /// request's snapshot says "b". The others lack originalEntries, entries or namespace, or
        /// target the plug-in's own namespace without a 'configuration' key.
        /// </summary>
        [Theory]
        [InlineData("{ 'namespace': 'MFiles.ConsultingPropertyCalculator.DeadLetter', 'type': 'MFBackOfficeValue', 'entries': [ { 'key': '101,1', 'value': 'mine' } ], 'originalEntries': [ { 'key': '101,1', 'value': 'a' }, { 'key': '101,2', 'value': 'b' } ] }", "was modified by someone else")]
        [InlineData("{ 'namespace': 'MFiles.ConsultingPropertyCalculator.DeadLetter', 'entries': [] }", "Original entries are required for conflict detection")]
        [InlineData("{ 'namespace': 'MFiles.ConsultingPropertyCalculator.DeadLetter', 'originalEntries': [] }", "Entries list is required")]
        [InlineData("{ 'entries': [], 'originalEntries': [] }", "Namespace is required")]
        [InlineData("{ 'namespace': 'ConsultingPropertyCalculator.VaultApplication', 'entries': [ { 'key': 'other', 'value': '{}' } ], 'originalEntries': [] }", "'configuration' key) not found")]
        public void ASaveThatConflictsOrLacksItsPartsChangesNothing(string request, string error)
        {
            var vault = new TestVault();
            // The seeded state deliberately differs from every request's snapshot in 101,2, which
            // is what makes the first row a conflict.
            Store(vault, MFNamedValueType.MFBackOfficeValue, DeadLetter, ("101,1", "a"), ("101,2", "changed by someone"));
            var answer = Answer(vault, "__SaveNvsContents", request);
            Assert.False((bool)answer["success"]);
            Assert.Contains(error, (string)answer["error"]);
            // Storage is untouched in every row, including the conflict row, where the
            // non-conflicting 101,1 would otherwise have become "mine". A failed save therefore
            // writes nothing at all.
            Assert.Equal(new Dictionary<string, string> { ["101,1"] = "a", ["101,2"] = "changed by someone" }, Stored(vault, MFNamedValueType.MFBackOfficeValue, DeadLetter));
        }

        /// <summary>
        /// Saving the 'configuration' key of the application's own namespace goes through the
        /// configuration save rather than plain storage, and asks the page to refresh the
        /// dashboard.
        /// </summary>
        [Fact]
        public void SavingThePlugInsOwnConfigurationGoesThroughSaveConfiguration()
        {
            var vault = new TestVault();
            var answer = Answer(vault, "__SaveNvsContents", new
            {
                @namespace = "ConsultingPropertyCalculator.VaultApplication",
                entries = new[] { new { key = "configuration", value = "{ \"Classes\": [ { \"Class\": \"CL.SalesOrder\", \"Description\": \"via browser\" } ] }" } },
                originalEntries = new object[0]
            });
            Assert.True((bool)answer["success"]);
            Assert.True((bool)answer["refreshDashboard"]);
            // The group name is rebuilt from the class and Description, so the stored text carries
            // "BCIC: Sales order (via browser)" rather than only the JSON that was sent.
            Assert.Equal("BCIC: Sales order (via browser)", vault.App.CurrentConfiguration.Classes.Single().Name);
            Assert.Contains("BCIC: Sales order (via browser)", vault.App.ConfManager.LoadText(vault.Vault));
        }

        /// <summary>
        /// Each %NAME% in the expression becomes [NAME] in processedExpression, and the variables
        /// supply the values. In the first row "2,5" is read as 2.5, so 3 × 2.5 gives "7.5" as a
        /// Double. In the second, 'true' drives if() to the String "yes". In the third, an integer
        /// target still reports 4 + 1 = "5" as Double.
        /// </summary>
        [Theory]
        [InlineData("{ 'expression': '%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}%', 'variables': { 'PROPERTY_{PD.Quantity}': '3', 'PROPERTY_{PD.UnitPrice}': '2,5' } }", "7.5", "Double", "[PROPERTY_{PD.Quantity}] * [PROPERTY_{PD.UnitPrice}]", null)]
        [InlineData("{ 'expression': 'if(%PROPERTY_1005%, \"yes\", \"no\")', 'variables': { 'PROPERTY_1005': 'true' } }", "yes", "String", "if([PROPERTY_1005], \"yes\", \"no\")", null)]
        [InlineData("{ 'expression': '%X% + 1', 'variables': { 'X': '4' }, 'targetType': 'integer' }", "5", "Double", "[X] + 1", null)]
        [InlineData("{ 'expression': '%X% + 1', 'variables': { 'X': 'abc' }, 'targetType': 'integer' }", null, null, "[X] + 1", "not in a correct format")]
        [InlineData("{ 'expression': '(1 + ' }", null, null, "(1 + ", "Error parsing the expression")]
        [InlineData("{ 'expression': ' ' }", null, null, null, "No expression provided")]
        public void TheBuilderEvaluatesAnExpressionWithTheValuesItIsGiven(string request, string result, string type, string processed, string error)
        {
            var answer = Answer(new TestVault(), "__EvaluateExpression", request);
            Assert.Equal(result, (string)answer["result"]);
            Assert.Equal(type, (string)answer["resultType"]);
            Assert.Equal(processed, (string)answer["processedExpression"]);
            if (error == null) Assert.Null((string)answer["error"]);
            else Assert.Contains(error, (string)answer["error"]);
        }

        /// <summary>
        /// Every property definition is listed with id, name, alias and data type name, including
        /// id 100, which has no alias and answers null.
        /// </summary>
        [Fact]
        public void TheBuilderListsThePropertyDefinitionsWithAliasAndType()
        {
            var definitions = Answer(new TestVault(), "__GetPropertyDefs");
            var quantity = definitions.Single(d => (int)d["id"] == 1001);
            Assert.Equal("Quantity", (string)quantity["name"]);
            Assert.Equal("PD.Quantity", (string)quantity["alias"]);
            Assert.Equal("MFDatatypeInteger", (string)quantity["dataTypeName"]);
            Assert.Contains(definitions, d => (int)d["id"] == 100 && (string)d["alias"] == null);
        }

        /// <summary>
        /// The upgrade rewrites infix LIKE as LIKE(field, pattern), &lt;&gt; as !=, and AND, OR and
        /// NOT in lower case. Text inside quotes such as 'a AND b &lt;&gt; c' is left alone. A
        /// %X.FOREACH%+%Y%%NEXT% loop becomes Sum(%X.Y%).
        /// </summary>
        [Theory]
        [InlineData("[Name] LIKE 'A*' OR [Code] <> 'a AND b <> c'", "LIKE([Name], 'A*') or [Code] != 'a AND b <> c'")]
        [InlineData("NOT [Name] LIKE 'X%' AND 1 <> 2", "not LIKE([Name], 'X%') and 1 != 2")]
        [InlineData("%Order.FOREACH%+%Amount%%NEXT% > 10", "Sum(%Order.Amount%) > 10")]
        public void TheUpgradeRewritesLegacyConditionsAndSavesThem(string legacy, string current)
        {
            var vault = new TestVault();
            vault.Configure(new { Classes = new[] { new { Class = "CL.SalesOrder", ErrorCases = new[] { new { ErrorName = "E", ErrorMessage = "m", BlockDelete = true, Condition = new[] { new { ConditionType = "AdvancedConditions", AdvancedConditions = legacy } } } } } } });

            var ops = Run(vault, "__ConvertLikeSyntax");

            // The single message starts with the conversion count, and one legacy condition gives
            // 1.
            Assert.StartsWith("Upgrade complete! Converted 1 expression(s)", ops.Messages.Single());
            Assert.Equal(current, vault.App.CurrentConfiguration.Classes.Single().ErrorCases.Single().Condition.Single().AdvancedConditions);
            // The rewritten condition must be both in the running configuration and in the stored
            // text.
            Assert.Equal(current, (string)JObject.Parse(vault.App.ConfManager.LoadText(vault.Vault))["Classes"][0]["ErrorCases"][0]["Condition"][0]["AdvancedConditions"]);
            // LoadedConfiguration is set so the configuration editor can show the converted text.
            Assert.NotNull(ops.LoadedConfiguration);
            // A second run finds nothing left to convert, so the upgrade is idempotent.
            Assert.Equal("No conversion needed - all expressions are already compatible and all rules have keys.", Run(vault, "__ConvertLikeSyntax").Messages.Single());
        }

        /// <summary>
        /// A ComparingToMainObject condition of a related-object rule becomes an AdvancedConditions
        /// expression using mainObject(), and that rule gains a 30-minute UpdateDelayMinutes. The
        /// Logging section survives the rewrite both in storage and in LoadedConfiguration.
        /// </summary>
        [Fact]
        public void TheUpgradeTurnsMainObjectComparisonsIntoConditionsAndConvertsOnlyNumericTargets()
        {
            var vault = new TestVault();
            vault.Configure(new
            {
                Classes = new[]
                {
                    new
                    {
                        Class = "CL.SalesOrder",
                        Properties = new[]
                        {
                            new { SetValueTo = "PD.Total", DataType = "Calculate Expression", Expression = "if(1 <> 2 AND true, 1, 0)" },
                            new { SetValueTo = "PD.Summary", DataType = "Calculate Expression", Expression = "'x' AND 'y'" }
                        },
                        ObjectsToUpdate = new[] { new { Name = "r", RelatedObject = new { ReferenceType = "Direct", ReferenceProperty = "PD.Customer" }, Condition = new[] { new { ConditionType = "ComparingToMainObject", FromMainObject = "[Total]", ComparingOptions = "<>", FromRelatedObject = "[Total]" } } } }
                    }
                },
                Logging = new { Enabled = true, MinimumLogLevel = "Warn" }
            });

            var ops = Run(vault, "__ConvertLikeSyntax");
            Assert.StartsWith("Upgrade complete! Converted 2 expression(s) to NCalc 5.x syntax. Migrated 1 related object rule(s) to update delay.", ops.Messages.Single());
            Assert.Equal("Warn", (string)JObject.Parse(vault.App.ConfManager.LoadText(vault.Vault))["Logging"]["MinimumLogLevel"]);
            Assert.Equal("Warn", (string)JObject.Parse(ops.LoadedConfiguration)["Logging"]["MinimumLogLevel"]);
            var group = vault.App.CurrentConfiguration.Classes.Single();
            // The PD.Total expression is rewritten (!=, lower-case and).
            Assert.Equal("if(1 != 2 and true, 1, 0)", group.Properties[0].Expression);
            // The PD.Summary expression is left exactly as written, with AND still in capitals.
            Assert.Equal("'x' AND 'y'", group.Properties[1].Expression);
            var condition = group.ObjectsToUpdate.Single().Condition.Single();
            Assert.Equal(ConditionTypeEnum.AdvancedConditions, condition.ConditionType);
            Assert.Equal("mainObject([Total])!=[Total]", condition.AdvancedConditions);
            Assert.Equal(30, group.ObjectsToUpdate.Single().UpdateDelayMinutes);
        }
    }
}
