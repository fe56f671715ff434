/*
 * Starts the plugin in a stand-in world and reads typed lines until the input ends or "quit", when
 * the game saves the character.
 * Arguments: [config folder] [--client] [--no-epicmmo] [--epicloot].
 */
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = args.FirstOrDefault(a => !a.StartsWith("--")) ?? System.IO.Path.Combine("BepInEx", "config");
            Host.Start(folder, args.Contains("--client"), !args.Contains("--no-epicmmo"), args.Contains("--epicloot"));
            Host.Out("Ready. Verbs: press <key>, click <label> [#n], screen, look, use, altuse, kill <prefab> [stars], die, biome <name>, wait <s>, quit; anything else is a console command.");
            string line;
            while ((line = System.Console.ReadLine()) != null && Host.Run(line)) { }
            if (line == null) Game.instance.SavePlayerProfile(true);
        }
    }
}
