using System.Collections.Generic;

// Splits a grid into rectangles that cover exactly its cells set to 1, none overlapping.
public static class PartitionAlgorithm
{
    public struct Rect
    {
        public int x, y, w, h;
    }

    // Greedy: each cell not yet covered starts a rectangle as wide as the free run along x, then
    // as tall as that whole run stays free along y.
    public static List<Rect> ProcessGrid(int[,] grid)
    {
        int dimx = grid.GetLength(0);
        int dimy = grid.GetLength(1);
        bool[,] covered = new bool[dimx, dimy];
        List<Rect> rects = new List<Rect>();
        for (int y = 0; y < dimy; y++) {
            for (int x = 0; x < dimx; x++) {
                if (grid[x, y] != 1 || covered[x, y]) continue;
                int w = 1;
                while (x + w < dimx && grid[x + w, y] == 1 && !covered[x + w, y]) w++;
                int h = 1;
                while (y + h < dimy) {
                    bool free = true;
                    for (int i = x; i < x + w; i++) {
                        if (grid[i, y + h] != 1 || covered[i, y + h]) { free = false; break; }
                    }
                    if (!free) break;
                    h++;
                }
                for (int j = y; j < y + h; j++) {
                    for (int i = x; i < x + w; i++) covered[i, j] = true;
                }
                rects.Add(new Rect { x = x, y = y, w = w, h = h });
            }
        }
        return rects;
    }
}
