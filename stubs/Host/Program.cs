// The host example: stands in for the game and for BepInEx's loader. It boots the stand-in game,
// loads the plugin as BepInEx does and runs the actions a user gives, one a line, from a script
// file or standard input.
//   dotnet run --project stubs/Host -- --game DIR [SCRIPT]
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = null, script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
                else script = args[i];
            }
            if (game == null)
            {
                Console.Error.WriteLine("usage: Host --game DIR [SCRIPT]");
                return 2;
            }
            var session = new HostSession(game, Console.Out);
            TextReader input = script == null ? Console.In : new StreamReader(script);
            string line;
            while ((line = input.ReadLine()) != null)
                session.Execute(line);
            return 0;
        }
    }
}
