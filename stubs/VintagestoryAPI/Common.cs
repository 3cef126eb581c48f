/*
 * Stand-in of the game's modding API (Vintagestory.API.Common): only the members that the mod
 * calls, plus what the stand-in server in ServerHost.cs needs to fill them in.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide
{
    Server,
    Client
}

/// <summary>
/// Prints each line with its level and keeps the messages, in order, for the host to read.
/// </summary>
public class Logger
{
    public List<string> Lines { get; } = new();

    public void Notification(string message) => Log("Notification", message);

    public void Debug(string message) => Log("Debug", message);

    public void Error(string message) => Log("Error", message);

    private void Log(string level, string message)
    {
        Lines.Add(message);
        Console.WriteLine($"[{level}] {message}");
    }
}

public class ModInfo
{
    public string ModID { get; init; }
}

public class Mod
{
    public Logger Logger { get; init; }

    public ModInfo Info { get; init; }
}

public abstract class ModSystem
{
    public Mod Mod { get; set; }

    public virtual void Start(ICoreAPI api)
    {
    }

    public virtual void StartServerSide(Server.ICoreServerAPI api)
    {
    }
}

public interface ICoreAPI
{
    Logger Logger { get; }

    void RegisterBlockClass(string className, Type blockType);
}

/// <summary>
/// Written as "domain:path".
/// </summary>
public class AssetLocation
{
    public AssetLocation(string code)
    {
        Domain = code.Split(':')[0];
        Path = code[(code.IndexOf(':') + 1)..];
    }

    public string Domain { get; }

    public string Path { get; }

    public override string ToString() => Domain + ":" + Path;
}

public class Block
{
    public int Id { get; set; }

    public AssetLocation Code { get; set; }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return false;
    }

    public virtual bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return false;
    }

    public virtual void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
    }

    public virtual void OnUnloaded(ICoreAPI api)
    {
    }
}

public class BlockSelection
{
    public BlockPos Position { get; set; }
}

public interface IBlockAccessor
{
    void SetBlock(int blockId, BlockPos pos);

    int GetBlockId(BlockPos pos);
}

public interface IWorldAccessor
{
    ICoreAPI Api { get; }

    EnumAppSide Side { get; }

    IBlockAccessor BlockAccessor { get; }

    /// <summary>
    /// Null when no block has that code.
    /// </summary>
    Block GetBlock(AssetLocation code);
}

/// <summary>
/// Item is the code of what the slot holds, or null when it is empty.
/// </summary>
public class ItemSlot
{
    public string Item { get; set; }

    public bool Empty => Item == null;
}

public class PlayerInventoryManager
{
    public ItemSlot ActiveHotbarSlot { get; } = new();
}

public interface IPlayer
{
    PlayerInventoryManager InventoryManager { get; }
}
