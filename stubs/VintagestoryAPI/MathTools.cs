/*
 * Stand-in of the game's modding API (Vintagestory.API.MathTools): a block position.
 */
namespace Vintagestory.API.MathTools;

public class BlockPos
{
    public BlockPos(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public int X { get; set; }

    public int Y { get; set; }

    public int Z { get; set; }
}
