using System.Collections.Generic;
using System.Linq;
using Xunit;

public class BipartiteTests
{
    // Left vertices 1..3, right vertices 4..5: 1-4, 1-5, 2-4, 3-4.
    static List<List<int>> Graph()
    {
        return new List<List<int>> {
            new List<int>(),
            new List<int> { 4, 5 },
            new List<int> { 4 },
            new List<int> { 4 },
        };
    }

    [Fact]
    public void MatchingCoverAndIndependentSet()
    {
        var g = Graph();
        var b = new Bipartite(g, 3, 2);
        Assert.Equal(2, b.hopcroft_karp());
        b.CalcCover();

        // König: a minimum cover is as large as a maximum matching, and it touches every edge.
        Assert.Equal(2, b.MinimumCover.Count);
        for (int u = 1; u <= 3; u++)
            foreach (int v in g[u])
                Assert.True(b.MinimumCover.Contains(u) || b.MinimumCover.Contains(v));

        Assert.Equal(new[] { 2, 3, 5 }, b.MaximumIndependentSet.OrderBy(x => x));
    }
}
