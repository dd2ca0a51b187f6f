// Stand-in for the Fentario game client Main.exe, a host program that is not rebuilt here.
// It says what it is, prints the folder it was started in and the [Window], [Audio] and
// [CONNECTION SETTINGS] values of the config.ini beside it, then exits. Built with mcs.
using System;
using System.IO;

internal static class MainStandIn
{
    private static void Main()
    {
        Console.WriteLine("Fentario client stand-in (Main.exe): not the game, it shows what it was started with.");
        Console.WriteLine("Folder: " + Environment.CurrentDirectory);
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
        if (!File.Exists(configPath))
        {
            Console.WriteLine("No config.ini beside Main.exe.");
            return;
        }
        bool shown = false;
        foreach (string raw in File.ReadAllLines(configPath))
        {
            string line = raw.Trim();
            if (line.StartsWith("["))
            {
                shown = line == "[Window]" || line == "[Audio]" || line == "[CONNECTION SETTINGS]";
            }
            if (shown && line.Length > 0)
            {
                Console.WriteLine(line);
            }
        }
    }
}
