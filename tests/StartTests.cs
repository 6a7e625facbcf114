/*
 * Checks that the plug-in starts with a valid configuration and persists it, reports a malformed
 * value-list regex as a warning, and fills in a calculated total on save under both event timings.
 */
using System.Linq;
using MFiles.VAF.Configuration;
using Xunit;

namespace ConsultingPropertyCalculator.Tests
{
    public class StartTests
    {
        /// <summary>
        /// One calculation group for CL.SalesOrder at the given event timing. It has no condition,
        /// so the total is recalculated on every save.
        /// </summary>
        private static object TotalRule(string timing = "BeforeCheckInChangesFinalize") => new
        {
            Classes = new[]
            {
                new
                {
                    Name = "Order totals",
                    Class = "CL.SalesOrder",
                    EventHandlerForPropertyCalculation = timing,
                    Properties = new[] { new { Name = "Total", SetValueTo = "PD.Total", DataType = "Calculate Expression", Expression = "%PROPERTY_{PD.Quantity}% * %PROPERTY_{PD.UnitPrice}%" } }
                }
            }
        };

        [Fact]
        public void StartsAndSavesAValidConfiguration()
        {
            var vault = new TestVault();
            var findings = vault.Configure(TotalRule());
            Assert.DoesNotContain(findings, f => f.Type == ValidationFindingType.Error);
            // The class alias is resolved to ID 11 when the configuration is loaded.
            Assert.Equal(11, vault.App.CurrentConfiguration.Classes.Single().Class.ID);
            Assert.Contains("CL.SalesOrder", vault.App.ConfManager.LoadText(vault.Vault));
        }

        [Fact]
        public void ReportsAMalformedValueListRegex()
        {
            var vault = new TestVault();
            var findings = vault.Configure(new
            {
                ValuelistOperations = new { ValuelistValidation = new[] { new { Activated = true, Valuelist = "VL.Region", RegExp = "[A-Z", ValidationFailedMessage = "Bad name" } } }
            });
            // "[A-Z" has no closing bracket. It is reported as a warning, not an error.
            Assert.Contains(findings, f => f.Type == ValidationFindingType.Warning && f.Description.Contains("Invalid RegExp syntax"));
        }

        [Theory]
        [InlineData("BeforeCheckInChangesFinalize")]
        [InlineData("BeforeCheckInChanges")]
        public void ASavedObjectGetsItsCalculatedValue(string timing)
        {
            var vault = new TestVault();
            vault.Configure(TotalRule(timing));
            var order = vault.Create("OT.Order", "CL.SalesOrder", new System.Collections.Generic.Dictionary<string, object> { ["0"] = "A", ["PD.Quantity"] = 3, ["PD.UnitPrice"] = 12.5 });
            // 3 times 12.5 gives 37.5. Raising the quantity to 4 then gives 50.0, so the value
            // follows later edits too.
            Assert.Equal(37.5, order.GetProperty(1003).TypedValue.Value);
            var edited = vault.Edit(order, new System.Collections.Generic.Dictionary<string, object> { ["PD.Quantity"] = 4 });
            Assert.Equal(50.0, edited.GetProperty(1003).TypedValue.Value);
        }
    }
}
