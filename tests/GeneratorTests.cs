/*
 * Loads the mod the way the example does, on the stand-in server with the repo's src/ and
 * stubs/lblocks/, drives the generator block through its interaction methods and the server ticks,
 * and checks the logged lines and the placed blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using ProjectLGen;
using ProjectLGen.Blocks;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Xunit;

namespace ProjectLGen.Tests;

public class GeneratorTests
{
    /// <summary>
    /// One unit offset for each of the six faces of a maze cell, used both to find the wall between
    /// two cells and to step to the neighbouring cell.
    /// </summary>
    private static readonly (int X, int Y, int Z)[] Sides =
        [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

    /// <summary>
    /// Set once for the class by walking up from the test output folder until a folder holds
    /// ProjectLGen.slnx; if no ancestor has it, GetDirectoryName reaches null and Path.Combine
    /// throws.
    /// </summary>
    private static readonly string Root = FindRoot();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own empty host,
    /// logger, tick listeners and world.
    /// </summary>
    private readonly ServerHost host = new();

    private static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "ProjectLGen.slnx")))
            folder = Path.GetDirectoryName(folder);
        return folder;
    }

    /// <summary>
    /// src is loaded with the mod system, so its block class is registered before its block files
    /// are read; the rock folder only adds blocks. Returns null if no generator block was loaded.
    /// </summary>
    private Block Load(bool withRocks = true)
    {
        host.LoadMod(Path.Combine(Root, "src"), new ProjectL_GenModSystem());
        if (withRocks)
            host.LoadMod(Path.Combine(Root, "stubs", "lblocks"));
        return host.World.GetBlock(new AssetLocation("projectlgen:generator"));
    }

    /// <summary>
    /// Lets go after one second, with an empty hand, at (x, 0, 0); a test can pass a client-side
    /// world instead of the host's.
    /// </summary>
    private void Release(Block generator, int x, IWorldAccessor world = null)
    {
        generator.OnBlockInteractStop(1f, world ?? host.World, new Player(),
            new BlockSelection { Position = new BlockPos(x, 0, 0) });
    }

    /// <summary>
    /// Runs the ticks and returns the lines they logged.
    /// </summary>
    private List<string> Tick(int count)
    {
        // Only the lines that the ticks add are returned, not those logged earlier.
        int before = host.Logger.Lines.Count;
        host.RunTicks(count);
        return host.Logger.Lines.Skip(before).ToList();
    }

    [Fact]
    public void LoadingLogsAndCreatesTheGeneratorBlock()
    {
        Assert.IsType<BlockLGenerator>(Load());
        Assert.Equal(["ProjectL loaded"], host.Logger.Lines);
    }

    [Fact]
    public void StartingNeedsAnEmptyHandTheServerASelectionAndAnIdleGenerator()
    {
        Block generator = Load();
        var selection = new BlockSelection { Position = new BlockPos(0, 0, 0) };

        Assert.False(generator.OnBlockInteractStart(host.World, new Player("stick"), selection));
        Assert.True(generator.OnBlockInteractStart(host.World, new Player(), selection));
        Assert.True(generator.OnBlockInteractStep(5f, host.World, new Player(), selection));
        Assert.False(generator.OnBlockInteractStep(5.05f, host.World, new Player(), selection));

        // Letting go on a client-side world starts nothing, so the tick after it logs nothing.
        Release(generator, 0, new World(host, EnumAppSide.Client));
        Assert.Empty(Tick(1));
        // A null selection is logged and starts nothing; the first of the next two releases starts
        // a run, and the second is refused because a run is going.
        generator.OnBlockInteractStop(1f, host.World, new Player(), null);
        Release(generator, 0);
        Release(generator, 0);
        Tick(1);

        Assert.Equal(
            ["ProjectL loaded", "Missing block selection", "Maze generation started", "Generator already running",
                "Generating maze 0.1%"],
            host.Logger.Lines);
    }

    [Fact]
    public void AWholeMazeIsGeneratedBuiltConnectedAndLooped()
    {
        Block generator = Load();
        Release(generator, 0);

        // Generation ends on tick 840: 420000 cells, the 100 x 42 x 100 of the reached array,
        // joined by 419999 connections, one fewer than the cells.
        Assert.DoesNotContain(Tick(839), line => line.StartsWith("Maze generation finished"));
        Assert.Equal(["Maze generation finished. Nodes=420000 Connections=419999", "Building maze 0.0%"], Tick(1));
        Assert.DoesNotContain("Maze complete", Tick(83));
        Assert.Equal(["Maze building finished", "Maze complete"], Tick(1));
        Assert.Empty(Tick(1));

        // Walks the cells through the cleared centres of the walls between them.
        int tuff = host.World.GetBlock(new AssetLocation("lblocks:lrock-tuff")).Id;
        int basalt = host.World.GetBlock(new AssetLocation("lblocks:lrock-basalt")).Id;
        var reached = new bool[100, 42, 100];
        var queue = new Queue<(int X, int Y, int Z)>([(0, 0, 0)]);
        reached[0, 0, 0] = true;
        int cells = 0, openSides = 0;
        while (queue.TryDequeue(out var cell))
        {
            cells++;
            foreach (var side in Sides)
            {
                int x = cell.X * 6 + side.X * 3, y = cell.Y * 6 + side.Y * 3, z = cell.Z * 6 + side.Z * 3;
                Assert.Equal(basalt, host.World.GetBlockId(new BlockPos(x + side.Y * 3, y + side.Z * 3, z + side.X * 3)));
                int wall = host.World.GetBlockId(new BlockPos(x, y, z));
                if (wall != 0)
                {
                    Assert.Equal(tuff, wall);
                    continue;
                }
                openSides++;
                var next = (X: cell.X + side.X, Y: cell.Y + side.Y, Z: cell.Z + side.Z);
                if (!reached[next.X, next.Y, next.Z])
                {
                    reached[next.X, next.Y, next.Z] = true;
                    queue.Enqueue(next);
                }
            }
        }
        Assert.Equal(420000, cells);
        // Each opening is counted from both of its cells, so halving gives the number of openings;
        // more than 419999 means the maze has loops.
        Assert.True(openSides / 2 > 419999);

        // Once the maze is complete, letting go elsewhere starts a new run from the beginning.
        Release(generator, 1000);
        Assert.Equal(["Generating maze 0.1%"], Tick(1));
    }

    [Fact]
    public void WithoutTheRockBlocksTheMazeCompletesAndPlacesNothing()
    {
        Block generator = Load(withRocks: false);
        Release(generator, 0);

        // One tick past the 840 that generation takes, the run has logged the missing blocks and
        // finished, and the area around the first cells stays empty.
        List<string> lines = Tick(841);

        Assert.Contains("Missing maze blocks", lines);
        Assert.Equal("Maze complete", lines[^1]);
        for (int x = -3; x <= 9; x++)
            for (int y = -3; y <= 9; y++)
                for (int z = -3; z <= 9; z++)
                    Assert.Equal(0, host.World.GetBlockId(new BlockPos(x, y, z)));
    }

    [Fact]
    public void UnloadingDuringARunStopsItAndANewInteractionStartsAfresh()
    {
        var generator = (BlockLGenerator)Load();
        Release(generator, 0);
        Tick(2);

        // Unloading mid-run leaves the generator idle with no tick output, and the next release
        // starts again from the first step.
        generator.OnUnloaded(host);

        Assert.Equal("Idle", generator.GetProgressText());
        Assert.Empty(Tick(2));
        Release(generator, 0);
        Assert.Equal(["Generating maze 0.1%"], Tick(1));
    }
}
