// KrillHost: does the host's part of starting Krill (see README "Start").
Console.WriteLine("KrillHost: the RhinoCommon stand-in's plug-in loader is not in place yet.");
