// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
using System.Reflection;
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

// Rhino's BlockEdit: opens the selected block instance's definition in the block editor (Krill runs it by script).
sealed class BlockEditCommand : Command
{
    public override string EnglishName => "BlockEdit";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) =>
        doc != null && doc.Objects.GetSelectedObjects(false, false).OfType<Rhino.DocObjects.InstanceObject>().Any() ? Result.Success : Result.Nothing;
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
            if (Command.Find("BlockEdit") == null) Command.Register(new BlockEditCommand());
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
