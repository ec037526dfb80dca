// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Reflection;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino.Commands;

public enum Result
{
    Success = 0,
    Cancel = 1,
    Nothing = 2,
    Failure = 3,
    UnknownCommand = 4,
    CancelModelessDialog = 5,
    ExitRhino = 0x0fffffff,
}

public enum RunMode
{
    Interactive = 0,
    Script = 1,
}

[Flags]
public enum Style
{
    None = 0,
    Hidden = 1,
    ScriptRunner = 2,
    Transparent = 4,
    DoNotRepeat = 8,
    NotUndoable = 16,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute : Attribute
{
    public CommandStyleAttribute(Style styles) { Styles = styles; }
    public Style Styles { get; }
}

public class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(Command command, RhinoDoc doc, Result result)
    {
        CommandEnglishName = command.EnglishName;
        Document = doc;
        CommandResult = result;
    }
    public string CommandEnglishName { get; }
    public RhinoDoc Document { get; }
    public Result CommandResult { get; }
}

public class UndoRedoEventArgs : EventArgs
{
    internal enum Kind { BeginUndo, EndUndo, BeginRedo, EndRedo }
    readonly Kind _kind;
    internal UndoRedoEventArgs(RhinoDoc doc, Kind kind) { Document = doc; _kind = kind; }
    public RhinoDoc Document { get; }
    public bool IsEndUndo => _kind == Kind.EndUndo;
    public bool IsEndRedo => _kind == Kind.EndRedo;
}

public class CustomUndoEventArgs : EventArgs
{
    internal CustomUndoEventArgs(RhinoDoc doc, object tag) { Document = doc; Tag = tag; }
    public RhinoDoc Document { get; }
    public object Tag { get; }
}

public abstract class Command
{
    static readonly List<Command> _registry = new List<Command>();

    protected Command()
    {
        var guid = GetType().GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>();
        Id = guid != null && Guid.TryParse(guid.Value, out var g) ? g : Guid.NewGuid();
    }

    public abstract string EnglishName { get; }
    public Guid Id { get; }
    public PlugIn PlugIn { get; internal set; }
    internal Style Styles => GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles ?? Style.None;

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;
    public static event EventHandler<UndoRedoEventArgs> UndoRedo;

    internal static void RaiseUndoRedo(UndoRedoEventArgs e) => UndoRedo?.Invoke(null, e);

    internal static int Depth { get; private set; }

    // The objects selected when the command started (Rhino's preselection), taken before BeginCommand is raised.
    internal RhinoObject[] PreSelection { get; private set; }

    internal static void Register(Command command)
    {
        _registry.RemoveAll(c => string.Equals(c.EnglishName, command.EnglishName, StringComparison.OrdinalIgnoreCase));
        _registry.Add(command);
    }

    internal static void Unregister(Command command) => _registry.Remove(command);

    internal static Command Find(string englishName) =>
        _registry.FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

    // Runs the command as Rhino does: BeginCommand, an undo record named after it, RunCommand, EndCommand.
    internal Result Execute(RhinoDoc doc, RunMode mode)
    {
        Depth++;
        uint undo = 0;
        var result = Result.Failure;
        try
        {
            PreSelection = doc?.Objects.GetSelectedObjects(false, false).ToArray() ?? Array.Empty<RhinoObject>();
            BeginCommand?.Invoke(this, new CommandEventArgs(this, doc, Result.Success));
            if (doc != null && (Styles & Style.NotUndoable) == 0) undo = doc.BeginUndoRecord(EnglishName);
            try
            {
                result = RunCommand(doc, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Unknown error in command {EnglishName}: {ex.Message}");
                Console.Error.WriteLine(ex);
                result = Result.Failure;
            }
            if (undo != 0) doc.EndUndoRecord(undo);
            EndCommand?.Invoke(this, new CommandEventArgs(this, doc, result));
        }
        finally
        {
            Depth--;
        }
        return result;
    }
}

// Rhino's own Undo and Redo commands.
[CommandStyle(Style.NotUndoable)]
sealed class UndoCommand : Command
{
    public override string EnglishName => "Undo";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc != null && doc.Undo() ? Result.Success : Result.Nothing;
}

[CommandStyle(Style.NotUndoable)]
sealed class RedoCommand : Command
{
    public override string EnglishName => "Redo";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => doc != null && doc.Redo() ? Result.Success : Result.Nothing;
}

// Rhino's Point command: adds a point object at the picked location.
sealed class PointCommand : Command
{
    public override string EnglishName => "Point";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var gp = new Rhino.Input.Custom.GetPoint();
        gp.SetCommandPrompt("Location of point object");
        if (gp.Get() != GetResult.Point) return Result.Cancel;
        doc.Objects.Add(new Rhino.Geometry.Point(gp.Point()));
        return Result.Success;
    }
}

// Rhino's BlockEdit: opens the preselected block instance's definition in the block editor (Krill runs it by script);
// the document keeps the instance and the objects it held, so an exit command knows what the edit added.
sealed class BlockEditCommand : Command
{
    public override string EnglishName => "BlockEdit";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var instance = PreSelection.OfType<InstanceObject>().FirstOrDefault();
        if (instance == null) return Result.Nothing;
        doc.BlockEditing = (instance, doc.Objects.Select(o => o.Id).ToHashSet());
        return Result.Success;
    }
}

// Rhino's block editor exits: BlockEditClose and BlockEditApply keep the edit (the objects added during it move into
// the definition, in its space), RefCancel drops them.
sealed class BlockEditExitCommand : Command
{
    readonly string _name;
    readonly bool _keep;

    internal BlockEditExitCommand(string name, bool keep) { _name = name; _keep = keep; }

    public override string EnglishName => _name;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var (instance, before) = doc?.BlockEditing ?? default;
        if (instance == null) return Result.Nothing;
        doc.BlockEditing = default;
        var added = doc.Objects.Where(o => !before.Contains(o.Id)).ToArray();
        var def = instance.InstanceDefinition;
        instance.InstanceXform.TryGetInverse(out var toDefinition);
        var geometry = def.GetObjects().Select(m => m.Geometry).Concat(added.Select(o =>
        {
            var g = o.Geometry.Duplicate();
            g.Transform(toDefinition);
            return g;
        })).ToArray();
        var attributes = def.GetObjects().Concat(added).Select(o => o.Attributes).ToArray();
        doc.Objects.Delete(added.Select(o => o.Id), true);
        if (_keep && added.Length > 0) doc.InstanceDefinitions.ModifyGeometry(def.Index, geometry, attributes);
        return Result.Success;
    }
}

// Rhino's Copy: duplicates the preselected objects in place (raising the transform events of a copy), selects the copies
// and puts the originals on the clipboard; Paste adds a copy of each object on the clipboard and selects them.
sealed class CopyCommand : Command
{
    internal const string ClipboardType = "rhino/object-ids";

    public override string EnglishName => "Copy";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var selected = PreSelection.Where(o => !o.IsDeleted).ToArray();
        if (selected.Length == 0) return Result.Nothing;
        var copies = selected.Select(o => doc.Objects.Transform(o, Transform.Identity, false)).ToArray();
        new Eto.Forms.Clipboard().SetData(System.Text.Encoding.UTF8.GetBytes(string.Join(",", selected.Select(o => o.Id))), ClipboardType);
        doc.Objects.UnselectAll();
        doc.Objects.Select(copies);
        return Result.Success;
    }
}

sealed class PasteCommand : Command
{
    public override string EnglishName => "Paste";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        byte[] data = new Eto.Forms.Clipboard().GetData(CopyCommand.ClipboardType);
        var sources = data == null ? Array.Empty<RhinoObject>()
            : System.Text.Encoding.UTF8.GetString(data).Split(',').Select(id => doc?.Objects.FindId(Guid.Parse(id))).Where(o => o != null).ToArray();
        if (sources.Length == 0) return Result.Nothing;
        var pasted = sources.Select(o => doc.Objects.AddObject(o is InstanceObject
            ? new InstanceObject((InstanceReferenceGeometry)o.Geometry.Duplicate(), o.Attributes.Duplicate())
            : new RhinoObject(o.Geometry.Duplicate(), o.Attributes.Duplicate()))).ToArray();
        doc.Objects.UnselectAll();
        doc.Objects.Select(pasted);
        return Result.Success;
    }
}

// Runs a script: command names (with _ and - prefixes) followed by the tokens their getters read.
static class ScriptRunner
{
    static bool _builtinsRegistered;

    internal static List<string> Tokenize(string script)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(script)) return tokens;
        int i = 0;
        while (i < script.Length)
        {
            if (char.IsWhiteSpace(script[i])) { i++; continue; }
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            while (i < script.Length && (quoted || !char.IsWhiteSpace(script[i])))
            {
                if (script[i] == '"') quoted = !quoted;
                else sb.Append(script[i]);
                i++;
            }
            tokens.Add(sb.ToString());
        }
        return tokens;
    }

    internal static bool Run(string script, bool echo)
    {
        if (!_builtinsRegistered)
        {
            _builtinsRegistered = true;
            if (Command.Find("Undo") == null) Command.Register(new UndoCommand());
            if (Command.Find("Redo") == null) Command.Register(new RedoCommand());
            if (Command.Find("Point") == null) Command.Register(new PointCommand());
            if (Command.Find("BlockEdit") == null) Command.Register(new BlockEditCommand());
            foreach (var (name, keep) in new[] { ("BlockEditClose", true), ("BlockEditApply", true), ("RefCancel", false) })
                if (Command.Find(name) == null) Command.Register(new BlockEditExitCommand(name, keep));
            if (Command.Find("Copy") == null) Command.Register(new CopyCommand());
            if (Command.Find("Paste") == null) Command.Register(new PasteCommand());
        }
        var queue = new Queue<string>(Tokenize(script));
        ScriptInput.Push(queue);
        try
        {
            bool ok = true;
            while (queue.Count > 0)
            {
                string token = queue.Dequeue();
                string name = token.TrimStart('!', ' ');
                bool scripted = false;
                while (name.Length > 0 && (name[0] == '_' || name[0] == '-'))
                {
                    if (name[0] == '-') scripted = true;
                    name = name.Substring(1);
                }
                if (name.Length == 0 || ScriptInput.IsEnter(token)) continue;
                var command = Command.Find(name);
                if (command == null)
                {
                    RhinoApp.WriteLine($"Unknown command: {name}");
                    ok = false;
                    break;
                }
                if (echo) RhinoApp.WriteLine($"Command: {token}");
                command.Execute(RhinoDoc.ActiveDoc, scripted ? RunMode.Script : RunMode.Interactive);
            }
            return ok;
        }
        finally
        {
            ScriptInput.Pop();
        }
    }
}
