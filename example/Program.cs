// The start: loads Storage Master into a stand-in Valheim as BepInEx would, then plays the commands
// read from standard input, one a line (README lists them). --extraslots loads ExtraSlots first.
using System.Linq;

namespace StorageMaster.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            World.LoadPlugins(args.Contains("--extraslots"));
            World world = new World();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !line.StartsWith("#"))
                {
                    System.Console.WriteLine("> " + line.Trim());
                }
                world.Run(line);
            }
        }
    }
}
