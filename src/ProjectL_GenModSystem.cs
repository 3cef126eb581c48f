/*
 * Registers the maze generator block class and, on the server, drives every active generator from
 * a 50 ms tick, advancing each one, logging its progress and dropping it once it reports
 * completion.
 */
using ProjectLGen.Blocks;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ProjectLGen;

public class ProjectL_GenModSystem : ModSystem
{
    /// <summary>
    /// Set only in StartServerSide, so generators can register with this system only on the server.
    /// </summary>
    public static ProjectL_GenModSystem Instance;
    private readonly List<BlockLGenerator> generators = new();
    private ICoreServerAPI serverApi;

    public override void Start(ICoreAPI api)
    {
        base.Mod.Logger.Notification("ProjectL loaded");

        api.RegisterBlockClass(Mod.Info.ModID + ".generator", typeof(BlockLGenerator));
    }
    public void Register(BlockLGenerator generator)
    {
        if (!generators.Contains(generator))
            generators.Add(generator);
    }

    public void Unregister(BlockLGenerator generator)
    {
        generators.Remove(generator);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        Instance = this;
        serverApi = api;
        api.Event.RegisterGameTickListener(Tick, 50);
    }
    private void Tick(float dt)
    {
        // Walks backwards so that RemoveAt on a finished generator does not skip the entry after
        // it.
        for (int i = generators.Count - 1; i >= 0; i--)
        {
            var generator = generators[i];

            bool finished = generator.ProcessMaze();
            serverApi.Logger.Debug(generator.GetProgressText());
            if (finished)
            {
                generators.RemoveAt(i);
            }
        }
    }
}
