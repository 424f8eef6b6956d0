/*
 * Builds an 11 by 11 grid of passenger path nodes spaced 1 unit apart on the ground plane. Each
 * node connects to its left neighbour and to the up to three neighbours in the row below, so every
 * pair of adjacent and diagonal cells gets linked once from the later node.
 */
using Pathfinding;
using UnityEngine;

public class TestRoute : Route
{
    private int rowSize = 11;

    public override PathNode.Mask mask => PathNode.Mask.Passenger;

    public override void Scan()
    {
        base.Scan();

        float cellSize = 1f;
        for (int z = 0; z < rowSize; z++)
        {
            for (int x = 0; x < rowSize; x++)
            {
                PathNode node = new PathNode(mask, new Vector3(x * cellSize, 0, z * cellSize), PathNode.Type.Regular);
                nodes.Add(node);

                if (z > 0)
                {
                    // Nodes are added row by row, so every neighbour looked up in the previous row
                    // or to the left already exists.
                    node.AddConnections(Get(x, z - 1), mask);

                    if (x > 0)
                    {
                        node.AddConnections(Get(x - 1, z - 1), mask);
                    }

                    if (x < rowSize - 1)
                    {
                        node.AddConnections(Get(x + 1, z - 1), mask);
                    }
                }

                if (x > 0)
                {
                    node.AddConnections(Get(x - 1, z), mask);
                }
            }
        }
    }

    private PathNode Get(int x, int z)
    {
        if (x < 0)
        {
            x = 0;
        }

        if (x > rowSize - 1)
        {
            x = rowSize - 1;
        }

        if (z < 0)
        {
            z = 0;
        }

        if (z > rowSize - 1)
        {
            z = rowSize - 1;
        }

        // Coordinates are first clamped into the grid. The row-major index for (3, 2) is 2 * 11 +
        // 3 = 25.
        return nodes[z * rowSize + x];
    }
}
