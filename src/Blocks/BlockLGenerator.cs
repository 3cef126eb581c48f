/*
 * Grows a three-dimensional maze on a 100 by 42 by 100 grid of cells spaced six blocks apart,
 * starting from the cell where the holding interaction ended. A randomized depth-first search
 * carves passages using an explicit stack. A few extra openings are then added between visited
 * neighbours, and each visited cell is built as six 7 by 7 stone walls with round holes where
 * passages lie. ProcessMaze spreads this work over many calls: 500 new cells per call while
 * generating, then 5000 grid slots per call while building. All state sits on the block object, so
 * only one maze runs at a time.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ProjectLGen.Blocks;

/// <summary>
/// Values start at 1, so the value minus one is the bit position in OpenSides.
/// </summary>
internal enum SIDE : byte
{
    UP = 1,
    DOWN = 2,
    NORTH = 3,
    SOUTH = 4,
    WEST = 5,
    EAST = 6,
}
public class BlockLGenerator : Block
{
    private const int Width = 100;
    private const int Height = 42;
    private const int Length = 100;

    private const int CellSize = 6;
    /// <summary>
    /// 100 * 100 * 42 = 420,000 cells, with one array entry per cell.
    /// </summary>
    private const int NodeCount = Width * Length * Height;

    /// <summary>
    /// Scratch space that GetAvailable fills and GenerateStep reads straight after; its contents
    /// hold only until the next call.
    /// </summary>
    private readonly int[] neighbourBuffer = new int[6];
    private IWorldAccessor world;
    private BlockPos origin;
    private MazeNode[] nodes;
    /// <summary>
    /// One byte per cell, nonzero once the search has reached it; nodes entries are filled only for
    /// visited cells, and the rest keep default values.
    /// </summary>
    private byte[] visited;
    /// <summary>
    /// Holds the current search path as cell indices, so the depth-first search runs without
    /// recursion.
    /// </summary>
    private Stack<int> generationStack;

    private int generatedNodes;
    private int connections;
    private bool generationFinished;
    private GeneratorState state = GeneratorState.Idle;
    private Random random;
    private int buildIndex;
    private bool buildFinished;
    private int tuffId;
    private int basaltId;
    /// <summary>
    /// Fixed order used by every loop over the six sides.
    /// </summary>
    private static readonly SIDE[] Directions =
    [
        SIDE.UP,
        SIDE.DOWN,
        SIDE.NORTH,
        SIDE.SOUTH,
        SIDE.WEST,
        SIDE.EAST
    ];

    /// <summary>
    /// X, Y and Z hold the cell's block position, and OpenSides keeps one bit per side; for example
    /// EAST (6) sets bit 5, which is value 32.
    /// </summary>
    private struct MazeNode
    {
        public int X, Y, Z;

        public byte OpenSides;

        public MazeNode(BlockPos pos)
        {
            X = pos.X;
            Y = pos.Y;
            Z = pos.Z;
            OpenSides = 0;
        }

        public void Open(SIDE side)
        {
            OpenSides |= (byte)(1 << ((byte)side - 1));
        }

        public bool IsOpen(SIDE side)
        {
            return (OpenSides & (1 << ((byte)side - 1))) != 0;
        }
    }

    /// <summary>
    /// Allocates fresh arrays on every start but reuses the stack. Origin is set to start first, so
    /// Index(start) maps to 0 and the first cell is the grid's lowest corner.
    /// </summary>
    private void InitMaze(BlockPos start)
    {
        origin = start;

        nodes = new MazeNode[NodeCount];
        visited = new byte[NodeCount];

        if (generationStack == null)
        {
            generationStack = new Stack<int>(1024);
        }
        else
        {
            generationStack.Clear();
        }

        int startIndex = Index(start);

        if (startIndex < 0)
        {
            throw new Exception("Generator origin outside maze bounds");
        }

        nodes[startIndex] = new MazeNode(start);

        visited[startIndex] = 1;

        generationStack.Push(startIndex);

        generatedNodes = 1;
        connections = 0;
        generationFinished = false;
    }

    /// <summary>
    /// Block offsets are divided by 6 and packed with x fastest, then z, then y; for example an
    /// offset of (18, 6, 12) gives 3 + 100 * (2 + 100 * 1) = 10203.
    /// </summary>
    private int Index(BlockPos pos)
    {
        int x = (pos.X - origin.X) / CellSize;
        int y = (pos.Y - origin.Y) / CellSize;
        int z = (pos.Z - origin.Z) / CellSize;

        if (x < 0 || x >= Width || y < 0 || y >= Height || z < 0 || z >= Length)
        {
            return -1;
        }

        return x + Width * (z + Length * y);
    }

    /// <summary>
    /// Reverses the packing in Index: 10203 splits into x 3, z 2 and y 1, and the method returns
    /// origin plus (18, 6, 12).
    /// </summary>
    private BlockPos Position(int index)
    {
        int x = index % Width;
        int yz = index / Width;

        int z = yz % Length;
        int y = yz / Length;

        return new BlockPos(
            origin.X + x * CellSize,
            origin.Y + y * CellSize,
            origin.Z + z * CellSize
        );
    }

    private bool InBounds(int index)
    {
        return index >= 0 && index < NodeCount;
    }

    /// <summary>
    /// Decodes the index, steps one cell and returns -1 when that leaves the grid; for cell
    /// (0,0,0), DOWN, NORTH and WEST all give -1.
    /// </summary>
    private int MoveIndex(int index, SIDE side)
    {
        int x = index % Width;
        int yz = index / Width;

        int z = yz % Length;
        int y = yz / Length;

        switch (side)
        {
            case SIDE.UP:
                y++;
                break;
            case SIDE.DOWN:
                y--;
                break;
            case SIDE.NORTH:
                z--;
                break;
            case SIDE.SOUTH:
                z++;
                break;
            case SIDE.WEST:
                x--;
                break;
            case SIDE.EAST:
                x++;
                break;
        }

        if (x < 0 || x >= Width ||
            y < 0 || y >= Height ||
            z < 0 || z >= Length)
        {
            return -1;
        }

        return x + Width * (z + Length * y);
    }

    /// <summary>
    /// The final return is reached only for values outside the six named sides.
    /// </summary>
    private static SIDE Opposite(SIDE side)
    {
        switch (side)
        {
            case SIDE.UP:
                return SIDE.DOWN;

            case SIDE.DOWN:
                return SIDE.UP;

            case SIDE.NORTH:
                return SIDE.SOUTH;

            case SIDE.SOUTH:
                return SIDE.NORTH;

            case SIDE.WEST:
                return SIDE.EAST;

            case SIDE.EAST:
                return SIDE.WEST;
        }

        return SIDE.UP;
    }

    /// <summary>
    /// Opens the passage on both cells so that each sees it from its own side; connections counts
    /// passages, not open sides.
    /// </summary>
    private void Connect(int a, int b, SIDE side)
    {
        nodes[a].Open(side);

        nodes[b].Open(Opposite(side));

        connections++;
    }

    /// <summary>
    /// Collects the unvisited in-grid neighbours into neighbourBuffer and returns how many it
    /// found, from 0 to 6.
    /// </summary>
    private int GetAvailable(int index, out int count)
    {
        count = 0;

        foreach (var side in Directions)
        {
            int neighbour = MoveIndex(index, side);

            if (neighbour < 0)
                continue;

            if (visited[neighbour] != 0)
                continue;

            neighbourBuffer[count++] = neighbour;
        }

        return count;
    }
    /// <summary>
    /// Decodes both indices the way Index packs them. The quotient by 10000 is the vertical layer,
    /// and the remainder of index/100 by 100 is the z row. A higher layer therefore gives UP and a
    /// higher row gives SOUTH, in the same sense MoveIndex uses. The two cells are assumed to be
    /// adjacent.
    /// </summary>
    private SIDE DirectionBetween(int from, int to)
    {
        int ax = from % Width;
        int ay = (from / Width) / Length;
        int az = (from / Width) % Length;

        int bx = to % Width;
        int by = (to / Width) / Length;
        int bz = (to / Width) % Length;

        if (by > ay) return SIDE.UP;
        if (by < ay) return SIDE.DOWN;

        if (bz > az) return SIDE.SOUTH;
        if (bz < az) return SIDE.NORTH;

        if (bx > ax) return SIDE.EAST;

        return SIDE.WEST;
    }
    public void StartGeneration(BlockPos start)
    {
        InitMaze(start);
    }

    /// <summary>
    /// Each pass either backtracks by popping a dead end or carves into one random unvisited
    /// neighbour and pushes it. Only carves count toward amount, so one call may pop many cells.
    /// The grid is connected, so when the stack empties all 420,000 cells have been visited.
    /// </summary>
    public bool GenerateStep(Random random, int amount, IWorldAccessor world)
    {
        if (generationFinished)
        {
            return true;
        }

        int processed = 0;

        while (processed < amount && generationStack.Count > 0)
        {
            int current = generationStack.Peek();

            GetAvailable(current, out int count);

            if (count == 0)
            {
                generationStack.Pop();
                continue;
            }

            // Picks uniformly among the count entries just written; stale entries past count are
            // never read.
            int next = neighbourBuffer[random.Next(count)];

            SIDE side = DirectionBetween(current, next);

            // The target's node is created only at this point, which is why unvisited cells hold
            // no position.
            nodes[next] = new MazeNode(Position(next));

            Connect(current, next, side);

            visited[next] = 1;

            generationStack.Push(next);

            generatedNodes++;

            processed++;
        }

        // An empty stack means the search has backtracked past the start cell.
        if (generationStack.Count == 0)
        {
            generationFinished = true;

            world.Api.Logger.Debug(
                $"Maze generation finished. Nodes={generatedNodes} Connections={connections}");
        }

        return generationFinished;
    }

    /// <summary>
    /// Runs over every visited cell in a single call. Each side gets a chance-weighted try at
    /// opening a wall to an already visited neighbour, so 0.05 tries about one side in twenty.
    /// Connect opens both cells, so when the loop later reaches the neighbour it sees that side
    /// open and skips it.
    /// </summary>
    private void AddLoops(Random random, double chance)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            if (visited[i] == 0)
                continue;

            foreach (var side in Directions)
            {
                // Rolls before any other check, so edge sides and sides that are already open also
                // use up a roll.
                if (random.NextDouble() > chance)
                    continue;

                int neighbour = MoveIndex(i, side);

                if (neighbour < 0)
                    continue;

                if (visited[neighbour] == 0)
                    continue;

                if (nodes[i].IsOpen(side))
                    continue;

                Connect(i, neighbour, side);
            }
        }
    }

    private enum GeneratorState
    {
        Idle,
        Generating,
        Building,
        Finished
    }

    /// <summary>
    /// Called once per tick. It returns false until a start sets world, and in Idle or Finished it
    /// only reports whether the state is Finished.
    /// </summary>
    public bool ProcessMaze()
    {
        if (world == null)
            return false;

        switch (state)
        {
            case GeneratorState.Generating:

                // Carves 500 new cells per call; on the call that finishes, loops are added and
                // block ids are looked up before the state switches to Building.
                if (GenerateStep(random, 500, world))
                {

                    AddLoops(random, 0.05d);

                    StartBuild(world);

                    state = GeneratorState.Building;
                }

                break;

            case GeneratorState.Building:

                // Each call covers 5000 grid slots, so building takes 420,000 / 5000 = 84 calls.
                if (BuildStep(world, 5000))
                {
                    state = GeneratorState.Finished;
                }

                break;
        }
        return state == GeneratorState.Finished;
    }

    /// <summary>
    /// Resolves both wall block ids once. If either asset is missing, it logs and marks the build
    /// finished, so the next BuildStep returns true and places nothing.
    /// </summary>
    public void StartBuild(IWorldAccessor world)
    {
        buildIndex = 0;
        buildFinished = false;

        Block tuff = world.GetBlock(new AssetLocation("lblocks:lrock-tuff"));
        Block basalt = world.GetBlock(new AssetLocation("lblocks:lrock-basalt"));

        if (tuff == null || basalt == null)
        {
            world.Api.Logger.Error("Missing maze blocks");
            buildFinished = true;
            return;
        }

        tuffId = tuff.Id;
        basaltId = basalt.Id;
    }
    /// <summary>
    /// Scans slots in index order and builds only the visited ones; unvisited slots still count
    /// toward amount, so the work per call is bounded by slot count.
    /// </summary>
    public bool BuildStep(IWorldAccessor world, int amount)
    {
        if (buildFinished)
            return true;

        int processed = 0;

        while (buildIndex < nodes.Length && processed < amount)
        {
            if (visited[buildIndex] != 0)
            {
                BuildNode(world, nodes[buildIndex]);
            }

            buildIndex++;
            processed++;
        }

        if (buildIndex >= nodes.Length)
        {
            buildFinished = true;
            world.Api.Logger.Debug("Maze building finished");
        }

        return buildFinished;
    }
    /// <summary>
    /// Every cell writes all six faces. Neighbouring cells share a face plane six blocks apart, so
    /// the later cell rewrites the same blocks, and because Connect opened both cells' sides the
    /// two results agree.
    /// </summary>
    private void BuildNode(IWorldAccessor world, MazeNode node)
    {
        BlockPos center = new(node.X, node.Y, node.Z);

        foreach (var side in Directions)
        {
            BuildWall(
                world,
                center,
                side,
                node.IsOpen(side)
            );
        }
    }
    /// <summary>
    /// Places a 7 by 7 square three blocks out from the centre along the axis of side. distanceSq
    /// equals 9 plus a squared plus b squared. On an open side, values below 18 clear the block to
    /// id 0; values of 18 or more give basalt, and everything else gives tuff. For example, a 2 and
    /// b 2 give 17, which is cleared or tuff, while a 3 and b 0 give 18, which is always basalt.
    /// </summary>
    private void BuildWall(IWorldAccessor world, BlockPos center, SIDE side, bool open)
    {
        IBlockAccessor accessor = world.BlockAccessor;

        for (int a = -3; a <= 3; a++)
        {
            for (int b = -3; b <= 3; b++)
            {
                int x = center.X;
                int y = center.Y;
                int z = center.Z;

                switch (side)
                {
                    case SIDE.UP:
                        x += a;
                        z += b;
                        y += 3;
                        break;

                    case SIDE.DOWN:
                        x += a;
                        z += b;
                        y -= 3;
                        break;

                    case SIDE.NORTH:
                        x += a;
                        y += b;
                        z -= 3;
                        break;

                    case SIDE.SOUTH:
                        x += a;
                        y += b;
                        z += 3;
                        break;

                    case SIDE.WEST:
                        z += a;
                        y += b;
                        x -= 3;
                        break;

                    case SIDE.EAST:
                        z += a;
                        y += b;
                        x += 3;
                        break;
                }
                int dx = x - center.X;
                int dy = y - center.Y;
                int dz = z - center.Z;
                int distanceSq = dx * dx + dy * dy + dz * dz;
                BlockPos pos = new(x, y, z);

                if (open && distanceSq < 18)
                {
                    accessor.SetBlock(0, pos);
                }
                else if (distanceSq > 17)
                {
                    accessor.SetBlock(basaltId, pos);
                }
                else
                {
                    accessor.SetBlock(tuffId, pos);
                }
            }
        }
    }

    /// <summary>
    /// Returning false when the active hotbar slot holds an item stops the interaction from
    /// starting, so only an empty hand can start a maze.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        if (player.InventoryManager.ActiveHotbarSlot != null &&
        !player.InventoryManager.ActiveHotbarSlot.Empty)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps the hold going for up to five seconds, then returns false to end it.
    /// </summary>
    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        return secondsUsed <= 5F;
    }
    /// <summary>
    /// Starts only on the server, and secondsUsed is not checked, so releasing early also starts a
    /// maze. A running generator blocks a new start, while a Finished one restarts from the new
    /// position.
    /// </summary>
    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        if (world.Side != EnumAppSide.Server)
            return;

        if (selection == null)
        {
            world.Api.Logger.Error("Missing block selection");
            return;
        }
        if (state != GeneratorState.Idle && state != GeneratorState.Finished)
        {
            world.Api.Logger.Notification("Generator already running");
            return;
        }
        // A new unseeded Random gives a different maze on each run.
        random = new Random();

        // ProcessMaze does nothing until world is set here.
        this.world = world;

        StartGeneration(selection.Position);

        state = GeneratorState.Generating;

        ProjectL_GenModSystem.Instance?.Register(this);

        world.Api.Logger.Debug("Maze generation started");
    }
    /// <summary>
    /// Removes the generator from the tick list, releases the grid arrays and returns the state to
    /// Idle.
    /// </summary>
    public override void OnUnloaded(ICoreAPI api)
    {
        ProjectL_GenModSystem.Instance?.Unregister(this);
        base.OnUnloaded(api);
        state = GeneratorState.Idle;

        nodes = null;
        visited = null;
        generationStack?.Clear();
    }

    /// <summary>
    /// Gives a fraction from 0 to 1 for the current phase: generation counts carved cells, and
    /// building counts scanned slots.
    /// </summary>
    public float GetProgress()
    {
        switch (state)
        {
            case GeneratorState.Generating:
                return GetGenerationProgress();

            case GeneratorState.Building:
                return GetBuildProgress();

            case GeneratorState.Finished:
                return 1f;
        }

        return 0f;
    }

    private float GetGenerationProgress()
    {
        if (nodes == null)
            return 0f;

        // For example, 210,000 carved cells gives 0.5.
        return (float)generatedNodes / NodeCount;
    }

    private float GetBuildProgress()
    {
        if (nodes == null)
            return 0f;

        return (float)buildIndex / nodes.Length;
    }
    /// <summary>
    /// Formats progress with one decimal place; for example, 0.5 while generating becomes
    /// "Generating maze 50.0%".
    /// </summary>
    public string GetProgressText()
    {
        float progress = GetProgress();

        return state switch
        {
            GeneratorState.Generating =>
                $"Generating maze {(progress * 100f):0.0}%",

            GeneratorState.Building =>
                $"Building maze {(progress * 100f):0.0}%",

            GeneratorState.Finished =>
                "Maze complete",

            _ => "Idle"
        };
    }
}
