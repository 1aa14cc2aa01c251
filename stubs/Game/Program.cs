// Stand-in for the game (arma3_x64.exe, also copied as arma3.exe) and, built as
// ts3client_win64.exe, for the TeamSpeak 3 client: neither can be had here. It starts, writes
// each argument it received, one per line, to "<its own name>.args" beside itself, and exits.
using System.IO;
using System.Reflection;

static class Program
{
    static void Main(string[] args)
    {
        File.WriteAllLines(Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".args"), args);
    }
}
