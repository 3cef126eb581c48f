/*
 * Stand-in of the game's server-side modding API (Vintagestory.API.Server): the event API's game
 * tick listeners, kept for the stand-in server in ServerHost.cs to run.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public class ServerEventApi
{
    /// <summary>
    /// Each listener with its interval in milliseconds.
    /// </summary>
    public List<(Action<float> Listener, int IntervalMs)> TickListeners { get; } = new();

    public void RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval)
    {
        TickListeners.Add((onGameTick, millisecondInterval));
    }
}

public interface ICoreServerAPI : ICoreAPI
{
    ServerEventApi Event { get; }
}
