/*
 * The host's part, played on the stand-in server: loads the first folder as the mod with
 * ProjectL_GenModSystem and each further folder as another mod, then reads commands from standard
 * input, one a line, until input ends:
 *   interact X Y Z SECONDS [ITEM]   hold use on the generator block at X Y Z, then let go
 *   tick N                          run N server ticks
 *   unload                          unload the generator block
 *   show Y X1 Z1 X2 Z2              print layer Y, '.' where empty, else the block code's letter
 */
using System;
using System.Globalization;
using System.Linq;
using GameHost;
using ProjectLGen;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

var host = new ServerHost();
host.LoadMod(args[0], new ProjectL_GenModSystem());
foreach (string folder in args.Skip(1))
{
    host.LoadMod(folder);
}
Block generator = host.World.GetBlock(new AssetLocation("projectlgen:generator"));

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    int Number(int index) => int.Parse(words[index]);

    switch (words[0])
    {
        case "interact":
            var player = new Player(words.Length > 5 ? words[5] : null);
            var selection = new BlockSelection { Position = new BlockPos(Number(1), Number(2), Number(3)) };
            if (!generator.OnBlockInteractStart(host.World, player, selection))
            {
                Console.WriteLine("The interaction did not start");
                break;
            }
            float seconds = float.Parse(words[4], CultureInfo.InvariantCulture), held = 0f;
            for (int step = 1; held < seconds; step++)
            {
                held = step * 0.05f;
                if (!generator.OnBlockInteractStep(held, host.World, player, selection))
                    break;
            }
            generator.OnBlockInteractStop(held, host.World, player, selection);
            break;

        case "tick":
            host.RunTicks(Number(1));
            break;

        case "unload":
            generator.OnUnloaded(host);
            break;

        case "show":
            int y = Number(1), x1 = Number(2), x2 = Number(4), z2 = Number(5);
            for (int z = Number(3); z <= z2; z++)
            {
                var row = Enumerable.Range(x1, x2 - x1 + 1).Select(x =>
                {
                    int id = host.World.GetBlockId(new BlockPos(x, y, z));
                    return id == 0 ? '.' : host.World.Blocks[id - 1].Code.Path.Split('-')[^1][0];
                });
                Console.WriteLine(string.Concat(row));
            }
            break;

        default:
            Console.WriteLine($"Unknown command: {words[0]}");
            break;
    }
}
