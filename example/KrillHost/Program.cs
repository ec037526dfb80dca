// KrillHost: does the host's part of starting Krill, as Rhino would (see README "Start"): a document, the plug-in
// loaded through the RhinoCommon stand-in, each argument run as a command script followed by an idle, then a redraw.
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;

var doc = RhinoDoc.Create();
var code = HostUtils.LoadPlugIn(Path.Combine(AppContext.BaseDirectory, "Krill.dll"));
if (code != LoadReturnCode.Success)
{
    Console.Error.WriteLine("KrillHost: the plug-in did not load (" + code + ").");
    return 1;
}

foreach (string script in args)
{
    RhinoApp.RunScript(script, true);
    RhinoApp.RaiseIdle();
}

doc.Views.Redraw();
HostUtils.ShutdownPlugIns();
return 0;
