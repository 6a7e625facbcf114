using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConsultingPropertyCalculator;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;

// The plug-in keeps process-wide caches (queue status, property definitions), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConsultingPropertyCalculator.Tests
{
    /// <summary>The sample vault with the plug-in started in it, as the example starts it.</summary>
    public class TestVault
    {
        public Vault Vault { get; }
        public VaultApplication App { get; } = new VaultApplication();

        public TestVault() : this(Vault.FromJson(SampleJson())) { }

        /// <summary>The sample vault's JSON, for a test that adds to it before loading.</summary>
        public static JObject SampleJson() => JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-vault.json")));

        /// <summary>The plug-in started in a vault the test built.</summary>
        public TestVault(Vault vault)
        {
            Vault = vault;
            App.StartOperations(Vault);
        }

        public EventHandlerRequestContext Context(params string[] inputs) =>
            new EventHandlerRequestContext(Vault, 1, SecurityAttribute.UserLevel.SysAdmin, inputs);

        /// <summary>Runs an admin command as the console does: its inputs follow the command ID.</summary>
        public ClientOperations Command(string id, params string[] inputs)
        {
            var context = Context(new[] { id }.Concat(inputs).ToArray());
            var ops = new ClientOperations();
            App.GetCommands(context).Single(c => c.ID == id).Execute(context, ops);
            return ops;
        }

        /// <summary>Saves a configuration as an administrator (or a user of the level given) does and returns its findings.</summary>
        public List<ValidationFinding> Configure(object configuration, SecurityAttribute.UserLevel level = SecurityAttribute.UserLevel.SysAdmin)
        {
            App.SaveConfiguration(new EventHandlerRequestContext(Vault, 1, level, new string[0]), JObject.FromObject(configuration).ToString(), new ClientOperations());
            return App.Validate(Vault);
        }

        public ObjVerEx Create(string type, string cls, object properties)
        {
            var values = Vault.ParseProperties(JObject.FromObject(properties));
            var classValue = new PropertyValue { PropertyDef = 100 };
            classValue.TypedValue.SetValue(MFDataType.MFDatatypeLookup, Resolve(cls, typeof(ObjectClass)));
            values.Add(-1, classValue);
            var objVer = Vault.CreateObject(Resolve(type, typeof(ObjType)), values);
            return new ObjVerEx(Vault, objVer);
        }

        public ObjVerEx Edit(ObjVerEx obj, object properties)
        {
            var working = Vault.CheckOut(obj.ObjID);
            Vault.SetProperties(working, Vault.ParseProperties(JObject.FromObject(properties)));
            return new ObjVerEx(Vault, Vault.CheckIn(working));
        }

        public int Resolve(string text, Type kind)
        {
            var identifier = new MFIdentifier(text);
            identifier.Resolve(Vault, kind);
            return identifier.ID;
        }
    }
}
