// Stand-in for Rhino's RhinoCommon API (the host program that loads Krill); see README "Stand-ins".
namespace Rhino;

public static class RhinoApp
{
    public static void WriteLine(string message) => Console.WriteLine(message);
}
