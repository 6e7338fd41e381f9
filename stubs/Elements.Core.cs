// Stand-in for the Resonite engine, written for this project.
namespace Elements.Core;

public static class UniLog
{
    public static void Log(string message) => Console.WriteLine(message);
    public static void Error(string message) => Console.Error.WriteLine(message);
}
