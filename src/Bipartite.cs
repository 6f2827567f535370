using System.Collections.Generic;
using System.Linq;

// bipartite matching algorithm: hopcroft karp

public class Bipartite{
	const int MAX = 100001;
	/// <summary>
	/// Index 0 stands for "unmatched", so left vertices run 1..n and right vertices n+1..n+m; G
	/// must be indexed the same way.
	/// </summary>
	const int NIL = 0;
	const int INF = 100000;
 
	List<List<int>> G;

	int n, m;
	public int[] match;
	int[] dist;
	
	public List<int> MinimumCover;
	public List<int> MaximumIndependentSet;
	
	public Bipartite(List<List<int>> adj, int hcount, int vcount){
		// constructor
		G = adj;
		n = hcount;
		m = vcount;
		
		// One array holds both sides' partners, indexed by vertex number, with slot 0 as the NIL
		// sentinel.
		match = new int[n + m + 1];
		dist = new int[n + m + 1];
	}
	
	bool bfs()
	{
		int i, u, v, len;
		
		var Q = new Queue<int>();

		for (i = 1; i <= n; i++)
		{
			if (match[i] == NIL)
			{
				dist[i] = 0;
				Q.Enqueue(i);
			}
			else dist[i] = INF;
		}
		// dist[NIL] becomes finite only if some layer reaches a free right vertex, which means an
		// augmenting path exists.
		dist[NIL] = INF;

		while (Q.Count > 0)
		{
			u = Q.Dequeue();
			if (u != NIL)
			{
				len = G[u].Count;
				for (i = 0; i < len; i++)
				{
					v = G[u][i];
					if (dist[match[v]] == INF)
					{
						dist[match[v]] = dist[u] + 1;
						Q.Enqueue(match[v]);
					}
				}
			}
		}
		return (dist[NIL] != INF);
	}
 
	bool dfs(int u)
	{
		if (u != NIL)
		{
			int i, v, len = G[u].Count;
			for (i = 0; i < len; i++)
			{
				v = G[u][i];
				// Only follows edges one BFS layer deeper, keeping each phase's augmenting paths
				// shortest and vertex-disjoint.
				if (dist[match[v]] == dist[u] + 1)
				{
					if (dfs(match[v]))
					{
						match[v] = u;
						match[u] = v;
						return true;
					}
				}
			}
			// A dead end is marked INF so later searches in this phase skip it.
			dist[u] = INF;
			return false;
		}
		return true;
	}
	
	public int hopcroft_karp()
	{
		int matching = 0;
		// Each phase finds a maximal set of shortest augmenting paths; it ends when BFS finds
		// none, and the count is the matching size.
		while (bfs())
			for (int i = 1; i <= n; i++)
				if (match[i] == NIL && dfs(i))
					matching++;
		return matching;
	}
	
	/// <summary>
	/// Must run after hopcroft_karp so match holds a maximum matching.
	/// </summary>
	public void CalcCover(){
		/*
				Konig's theorem:
				let T be the set of all vertices reachable via alternating paths from unmatched vertices in L
		Let K = (L \ T) U (R n T) .
		Minimum vertex cover is K
		Maximum independent set is U \ K
		*/
		
		var vlist = new List<int>();
		int count = m+n;
		for(int i=0; i<=count; i++) vlist.Add(i);
		var matchs = new List<int>(match);
		var L = vlist.Where(i => i >= 1 && i <= n).ToList();
		var R = vlist.Where(i => i > n).ToList();
		var matched = matchs.Where(i => i >= 1);
		var unmatched = vlist.Where(i => !matched.Contains(i) && i >= 1);
		
		var T = unmatched.Where(i => i <= n).ToList();
		bool changed = true;
		
		while(changed){
			changed=false;
			foreach(int i in T){
				if(i <= n){
					var adjvlist = G[i];
					var match_for_adjv = adjvlist.Where(j => match[i] != j);
					if(match_for_adjv.Count() > 0){
						foreach(int j in match_for_adjv){
							// The OR short-circuits, so after the first new vertex no more are
							// added in this pass; the break restarts the scan because T changed
							// under the loop.
							changed = changed || T.AddUnique(j);
						}
						if(changed) break;
					}
				}else{
					// A right vertex is left only along its matched edge.
					if(match[i] != NIL)
					{
						changed = T.AddUnique(match[i]);
						if(changed) break;
					}
				}
			}
			
			var K = L.Where(i => !T.Contains(i)).Union(R.Where(i => T.Contains(i)==true));
			
			
			MinimumCover = K.ToList();
			MaximumIndependentSet = vlist.Where(i => !MinimumCover.Contains(i) && i >= 1).ToList();
			
			
		}
		
	}
}
