// The example plays the vault server that loads the plug-in, and the user and administrator who
// act on it: `dotnet run --project example -- VAULT.json [SCRIPT]` runs one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ConsultingPropertyCalculator;
using MFiles.VAF.AdminConfigurations;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.AdminConfigurations;
using MFilesAPI;
using Newtonsoft.Json.Linq;

// Invariant culture for this thread and for later threads, so int.Parse in Id and every printed
// number or date come out the same on any machine.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
// Without a vault file, the usage goes to standard error and the process exits with code 2. A
// normal run returns 0.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example VAULT.json [SCRIPT]");
    return 2;
}
var logging = new NLog.Config.LoggingConfiguration();
// Each log line shows the level and the message, plus the exception's message when one is
// attached.
var console = new NLog.Targets.ConsoleTarget("default") { Layout = "[log ${level}] ${message}${onexception:: ${exception:format=Message}}" };
// The VaultApplication logger shows Info and above. Every other logger shows only Warn and above,
// by the next rule.
logging.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, console, "ConsultingPropertyCalculator.VaultApplication");
logging.AddRule(NLog.LogLevel.Warn, NLog.LogLevel.Fatal, console, "*");
NLog.LogManager.Configuration = logging;

// The vault is loaded and the application started on it before any command runs.
var vault = Vault.Load(args[0]);
var app = new VaultApplication();
app.StartOperations(vault);
// Config file names resolve against this folder: the script's directory when a script is given,
// otherwise the vault file's directory.
var host = new Host(vault, app, Path.GetDirectoryName(Path.GetFullPath(args.Length > 1 ? args[1] : args[0])));
var input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
{
    line = line.Trim();
    // Blank lines and lines starting with # are skipped. Every other line is echoed with '> ' in
    // front.
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine($"> {line}");
    // An error is printed and the loop moves on to the next line, so a script always runs to its
    // end.
    try { host.Run(line); }
    catch (Exception ex) { Console.WriteLine($"Error: {ex.Message}"); }
    Console.WriteLine();
}
return 0;

class Host(Vault vault, VaultApplication app, string folder)
{
    /// <summary>
    /// Every call is made as the session's user at SysAdmin level, and the inputs are passed to the
    /// context unchanged.
    /// </summary>
    private EventHandlerRequestContext Context(params string[] inputs) =>
        new EventHandlerRequestContext(vault, vault.SessionInfo.UserID, SecurityAttribute.UserLevel.SysAdmin, inputs);

    /// <summary>
    /// Turns script text into an ID of the given kind through MFIdentifier, and throws
    /// ArgumentException when the vault does not know it.
    /// </summary>
    private int Resolve(string text, Type kind)
    {
        var identifier = new MFIdentifier(text);
        identifier.Resolve(vault, kind);
        if (!identifier.IsResolved) throw new ArgumentException($"'{text}' is not known in the vault.");
        return identifier.ID;
    }

    /// <summary>
    /// Splits 'name=value' pairs at ';' and each pair at its first '=', trimming both sides: 'Title
    /// = A; Rate=5' gives Title A and Rate 5. Null text gives no values, and a repeated name keeps
    /// its last value. The vault then turns these texts into PropertyValues.
    /// </summary>
    private PropertyValues Properties(string assignments)
    {
        var values = new JObject();
        foreach (var pair in (assignments ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            values[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
        }
        return vault.ParseProperties(values);
    }

    public void Run(string line)
    {
        // The line splits into at most four words, and the fourth keeps its spaces: 'edit Project
        // 12 Title=A b; Rate=5' leaves 'Title=A b; Rate=5' whole.
        var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        // Past the end, Word gives null instead of throwing, so optional arguments simply read as
        // null.
        string Word(int i) => i < words.Length ? words[i] : null;
        string Rest(int from) => string.Join(" ", words.Skip(from));
        ObjID Id() => new ObjID { Type = Resolve(Word(1), typeof(ObjType)), ID = int.Parse(Word(2)) };
        switch (words[0])
        {
            case "config":
                var context = Context();
                var ops = new ClientOperations();
                // The file is read relative to folder and saved as an administrator would save it.
                // Validate then checks the whole vault.
                app.SaveConfiguration(context, File.ReadAllText(Path.Combine(folder, Rest(1))), ops);
                var findings = app.Validate(vault);
                foreach (var f in findings) Console.WriteLine($"{f.Type}: {f.Reference}: {f.Description}");
                // A single Error finding marks the configuration as not valid. Warnings alone do
                // not.
                Console.WriteLine(findings.Any(f => f.Type == ValidationFindingType.Error) ? "Configuration saved; it is not valid." : "Configuration saved; it is valid.");
                break;
            case "create":
                var props = Properties(words.Length > 3 ? words[3] : "");
                // The class, resolved from word 2, is added as a lookup on the built-in class
                // property and appended to the parsed properties.
                var cls = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
                cls.TypedValue.SetValue(MFDataType.MFDatatypeLookup, Resolve(Word(2), typeof(ObjectClass)));
                props.Add(-1, cls);
                Act(() => vault.CreateObject(Resolve(Word(1), typeof(ObjType)), props));
                break;
            case "edit":
                Act(() =>
                {
                    var id = Id();
                    // An object that is already checked out is edited in that version. Otherwise
                    // it is checked out first.
                    var working = new ObjVerEx(vault, id.Type, id.ID).Info.ObjectCheckedOut ? vault.ObjectOperations.GetLatestObjVer(id, true, false) : vault.CheckOut(id);
                    try { vault.SetProperties(working, Properties(Word(3))); }
                    catch { vault.UndoCheckOut(id); throw; }
                    return vault.CheckIn(working);
                });
                break;
            case "checkout": Act(() => vault.CheckOut(Id())); break;
            // These return null, so Act prints 'Done.' instead of showing the object.
            case "delete": Act(() => { vault.DeleteObject(Id()); return null; }); break;
            case "destroy": Act(() => { vault.DestroyObject(Id()); return null; }); break;
            case "item":
                // Word 1 names the value list, and the rest of the line is the new item's name.
                var item = vault.ValueListItemOperations.AddValueListItem(Resolve(Word(1), typeof(ObjType)), new ValueListItem { Name = Rest(2) });
                Console.WriteLine($"Added item {item.ID} '{item.Name}'.");
                break;
            case "tasks":
                var outcomes = app.TaskManager.RunDueTasks(vault);
                foreach (var outcome in outcomes) Console.WriteLine(outcome);
                Console.WriteLine($"{outcomes.Count} task(s) ran.");
                break;
            case "command":
                // The inputs are the command ID and the trimmed text after it, or null when
                // nothing follows: 'command run a b' gives ('run', 'a b').
                var commandContext = Context(Word(1), words.Length > 2 ? line.Substring(line.IndexOf(Word(1)) + Word(1).Length).Trim() : null);
                var command = app.GetCommands(commandContext).FirstOrDefault(c => c.ID == Word(1)) ?? throw new ArgumentException($"No command '{Word(1)}'.");
                var result = new ClientOperations();
                command.Execute(commandContext, result);
                foreach (var message in result.Messages) Console.WriteLine($"Message: {message}");
                // Content is read dynamically, so a directive type without it throws at run time.
                foreach (var directive in result.Directives) Console.WriteLine($"{directive.GetType().Name}: {((dynamic)directive).Content}");
                if (result.LoadedConfiguration != null) Console.WriteLine($"Configuration reloaded in the console.");
                break;
            case "dashboard":
                var html = app.GetDashboardContent(Context());
                // Without a file name the HTML is printed. Otherwise it is written to that path,
                // relative to the working directory rather than to folder.
                if (Word(1) == null) Console.WriteLine(html);
                else { File.WriteAllText(Word(1), html); Console.WriteLine($"Dashboard written to {Word(1)}."); }
                break;
            case "show": Show(Id()); break;
            case "nvs":
                // Word 1 must name an MFNamedValueType member, and the rest of the line is the
                // namespace.
                var values = vault.NamedValueStorageOperations.GetNamedValues(Enum.Parse<MFNamedValueType>(Word(1)), Rest(2));
                foreach (string name in values.Names) Console.WriteLine($"{name} = {values[name]}");
                Console.WriteLine($"{values.Names.Count} value(s).");
                break;
            case "mail":
                foreach (var mail in vault.Outbox) Console.WriteLine($"To: {string.Join(";", mail.Addresses)}\nSubject: {mail.Subject}\n{mail.Body}\n");
                Console.WriteLine($"{vault.Outbox.Count} notification(s) sent.");
                break;
            default:
                throw new ArgumentException($"Unknown command '{words[0]}'.");
        }
    }

    /// <summary>
    /// Any exception is printed as 'Blocked' and swallowed, with a TargetInvocationException
    /// unwrapped to show its inner message. A null result prints 'Done.', and any other result
    /// shows the object.
    /// </summary>
    private void Act(Func<ObjVer> action)
    {
        ObjVer done;
        try { done = action(); }
        catch (Exception ex)
        {
            Console.WriteLine($"Blocked: {(ex is System.Reflection.TargetInvocationException t ? t.InnerException : ex).Message}");
            return;
        }
        if (done == null) Console.WriteLine("Done.");
        else Show(done.ObjID);
    }

    private void Show(ObjID id)
    {
        var obj = new ObjVerEx(vault, id.Type, id.ID);
        Console.WriteLine($"Object ({obj.Type}, {obj.ID}) version {obj.Version}{(obj.Info.ObjectCheckedOut ? " (checked out)" : "")}{(obj.Info.Deleted ? " (deleted)" : "")}");
        // Properties are listed by ascending definition ID. Creation and modification times are
        // left out, so the output carries no timestamps.
        foreach (var pv in obj.Properties.OrderBy(p => p.PropertyDef))
        {
            if (pv.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefCreated || pv.PropertyDef == (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModified) continue;
            Console.WriteLine($"  {vault.PropertyDefOperations.GetPropertyDef(pv.PropertyDef).Name} = {pv.TypedValue.DisplayValue}");
        }
        foreach (var file in obj.Info.Files) Console.WriteLine($"  file: {file.Title}.{file.Extension}");
    }
}
