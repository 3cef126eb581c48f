/*
 * Stand-in of the game's server, for the example and the tests: it loads mod folders the way the
 * game does, keeps the registered block classes, the blocks and the tick listeners, runs server
 * ticks, and holds placed blocks by position in chunks of arrays. It is not the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GameHost;

public class ServerHost : ICoreServerAPI
{
    private readonly Dictionary<string, Type> blockClasses = new();

    public ServerHost()
    {
        World = new World(this, EnumAppSide.Server);
    }

    public Logger Logger { get; } = new();

    public ServerEventApi Event { get; } = new();

    public World World { get; }

    public void RegisterBlockClass(string className, Type blockType)
    {
        blockClasses[className] = blockType;
    }

    /// <summary>
    /// A folder with modinfo.json hands system its Mod and starts it on the server; then every
    /// assets/DOMAIN/blocktypes/*.json gives one block, of the registered class that "class" names.
    /// </summary>
    public void LoadMod(string folder, ModSystem system = null)
    {
        string infoFile = Path.Combine(folder, "modinfo.json");
        if (system != null && File.Exists(infoFile))
        {
            string modId = ReadJson(infoFile).GetProperty("modid").GetString();
            system.Mod = new Mod { Logger = Logger, Info = new ModInfo { ModID = modId } };
            system.Start(this);
            system.StartServerSide(this);
        }

        string assets = Path.Combine(folder, "assets");
        if (!Directory.Exists(assets))
            return;

        foreach (string domainFolder in Directory.GetDirectories(assets))
        {
            string blockTypes = Path.Combine(domainFolder, "blocktypes");
            if (!Directory.Exists(blockTypes))
                continue;

            foreach (string file in Directory.GetFiles(blockTypes, "*.json"))
            {
                JsonElement json = ReadJson(file);
                Block block = json.TryGetProperty("class", out JsonElement className) &&
                    blockClasses.TryGetValue(className.GetString(), out Type type)
                    ? (Block)Activator.CreateInstance(type)
                    : new Block();
                string code = Path.GetFileName(domainFolder) + ":" + json.GetProperty("code").GetString();
                World.AddBlock(block, new AssetLocation(code));
            }
        }
    }

    /// <summary>
    /// Each tick calls every listener with its interval in seconds.
    /// </summary>
    public void RunTicks(int count)
    {
        for (int i = 0; i < count; i++)
        {
            foreach (var (listener, intervalMs) in Event.TickListeners)
                listener(intervalMs / 1000f);
        }
    }

    private static JsonElement ReadJson(string file)
    {
        var options = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        return JsonDocument.Parse(File.ReadAllText(file), options).RootElement;
    }
}

/// <summary>
/// Block ids start at 1; 0 is empty. Placed blocks sit in 32 x 32 x 32 chunks, made on first use.
/// </summary>
public class World : IWorldAccessor, IBlockAccessor
{
    private const int ChunkBits = 5;
    private const int ChunkMask = (1 << ChunkBits) - 1;

    private readonly Dictionary<string, Block> blocksByCode = new();
    private readonly Dictionary<(int, int, int), int[]> chunks = new();
    private (int, int, int) lastKey;
    private int[] lastChunk;

    public World(ICoreAPI api, EnumAppSide side)
    {
        Api = api;
        Side = side;
    }

    public ICoreAPI Api { get; }

    public EnumAppSide Side { get; }

    public IBlockAccessor BlockAccessor => this;

    public List<Block> Blocks { get; } = new();

    public void AddBlock(Block block, AssetLocation code)
    {
        Blocks.Add(block);
        block.Id = Blocks.Count;
        block.Code = code;
        blocksByCode[code.ToString()] = block;
    }

    public Block GetBlock(AssetLocation code)
    {
        return blocksByCode.GetValueOrDefault(code.ToString());
    }

    public void SetBlock(int blockId, BlockPos pos)
    {
        int[] chunk = Chunk(pos, blockId != 0);
        if (chunk != null)
            chunk[Offset(pos)] = blockId;
    }

    public int GetBlockId(BlockPos pos)
    {
        return Chunk(pos, false)?[Offset(pos)] ?? 0;
    }

    private int[] Chunk(BlockPos pos, bool create)
    {
        var key = (pos.X >> ChunkBits, pos.Y >> ChunkBits, pos.Z >> ChunkBits);
        if (lastChunk != null && key == lastKey)
            return lastChunk;

        if (!chunks.TryGetValue(key, out int[] chunk))
        {
            if (!create)
                return null;
            chunk = new int[1 << (3 * ChunkBits)];
            chunks[key] = chunk;
        }
        lastKey = key;
        lastChunk = chunk;
        return chunk;
    }

    private static int Offset(BlockPos pos)
    {
        return (pos.X & ChunkMask) | (pos.Y & ChunkMask) << ChunkBits | (pos.Z & ChunkMask) << (2 * ChunkBits);
    }
}

public class Player : IPlayer
{
    /// <summary>
    /// Item names what the active hotbar slot holds; null leaves the hand empty.
    /// </summary>
    public Player(string item = null)
    {
        InventoryManager.ActiveHotbarSlot.Item = item;
    }

    public PlayerInventoryManager InventoryManager { get; } = new();
}
