/*
 * Merges the visible faces of a voxel block into rectangles and turns each rectangle into a quad
 * with texture coordinates. NormalAxes gives every face direction two in-plane axes, and Face,
 * FRect and the projection helpers all rely on them. DivideBlockIntoRects groups faces by plane
 * and hands each group to DividePlanarRegionIntoRects. That method projects the group onto a 2D
 * occupancy grid, lets PartitionAlgorithm.ProcessGrid split the grid into rectangles, and turns
 * each rectangle back into an FRect anchored at its far corner cell, the corner FRect.ToQuad
 * expects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public static class BlockSculpt
{
	/// <summary>
	/// Only the five directions added in the static constructor have axes, so looking up any other
	/// direction throws KeyNotFoundException.
	/// </summary>
	public static Dictionary<Direction,Direction[]> NormalAxes= new Dictionary<Direction,Direction[]> ();
	static BlockSculpt()
	{
		NormalAxes.Add (Direction.Up, new Direction[]{ Direction.East, Direction.North });
		NormalAxes.Add (Direction.West, new Direction[]{ Direction.South, Direction.Up });
		NormalAxes.Add (Direction.South, new Direction[]{ Direction.East, Direction.Up });
		NormalAxes.Add (Direction.East, new Direction[]{ Direction.North, Direction.Up });
		NormalAxes.Add (Direction.North, new Direction[]{ Direction.East, Direction.Up });
	}

	/// <summary>
	/// Grid cells are 18 pixels apart with a 1-pixel inset, and rows count down from the top of a
	/// 512-pixel texture. Up uses the row above the side faces. When tx is 1 or above 10, South,
	/// East and North take the next three cells to the right. For example, tx=1, ty=0 gives Up
	/// (19,495)/512 and South (37,477)/512.
	/// </summary>
	static Dictionary<Direction,Vector2> CalcUVOrigin(int tx, int ty)
	{
		var result = new Dictionary<Direction,Vector2> ();
		if (tx == 0) {
			result.Add (Direction.Up, new Vector2 (tx * 18 + 1, 8 + (28 - ty - 1) * 18+ 1)/512f);
			result.Add (Direction.West, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.South, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.East, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.North, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
		} else if (tx == 1) {
			result.Add (Direction.Up, new Vector2 (tx*18 + 1, 8 + (28 - ty - 1) * 18 + 1)/512f);
			result.Add (Direction.West, new Vector2 (tx * 18 + 1, 8 + (28 - ty - 2) * 18 + 1)/512f);
			result.Add (Direction.South, new Vector2 ((tx+1)*18 + 1, 8 + (28 - ty - 2) * 18 + 1)/512f);
			result.Add (Direction.East, new Vector2 ((tx+2)*18 + 1, 8 + (28-ty-2)*18 +1)/512f);
			result.Add (Direction.North, new Vector2 ((tx+3)*18 + 1, 8+(28-ty-2)*18 + 1)/512f);
		} else if (tx <= 10) {
			result.Add (Direction.Up, new Vector2 (tx * 18+1, 8 + (28 - ty - 1) * 18 +1)/512f);
			result.Add (Direction.West, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.South, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.East, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
			result.Add (Direction.North, new Vector2 (tx * 18+1, 8 + (28 - ty - 2) * 18+1)/512f);
		} else {
			result.Add (Direction.Up, new Vector2 (tx*18 + 1, 8 + (28 - ty - 1) * 18 + 1)/512f);
			result.Add (Direction.West, new Vector2 (tx * 18 + 1, 8 + (28 - ty - 2) * 18 + 1)/512f);
			result.Add (Direction.South, new Vector2 ((tx+1)*18 + 1, 8 + (28 - ty - 2) * 18 + 1)/512f);
			result.Add (Direction.East, new Vector2 ((tx+2)*18 + 1, 8 + (28-ty-2)*18 +1)/512f);
			result.Add (Direction.North, new Vector2 ((tx+3)*18 + 1, 8+(28-ty-2)*18 + 1)/512f);
		}
		return result;
	}

	public static Mesh Sculpt(int tileset,int tx,int ty,Texture2D tex)
	{
		return null;
	}

	/// <summary>
	/// Compares element by element and returns false at the first length or byte mismatch.
	/// </summary>
	static bool ByteArrayCompare(byte[] a1, byte[] a2)
	{
		if (a1.Length != a2.Length)
			return false;
		for (int i = 0; i < a1.Length; i++)
			if (a1 [i] != a2 [i])
				return false;
		return true;
	}

	static Mesh GenMinMesh(int tx,int ty)
	{
		Mesh mesh = new Mesh ();
		return mesh;
	}

	struct Face
	{
		public readonly Coord c;
		public readonly Direction d;
		public Face(Coord _c,Direction _d)
		{
			c = _c;
			d = _d;
		}
		/// <summary>
		/// Two faces are coplanar only if they point the same way and sit at the same coordinate
		/// along that normal.
		/// </summary>
		public static bool Coplanar(Face a, Face b)
		{
			if (a.d != b.d)
				return false;
			return a.c.AmountInDirection (a.d) == b.c.AmountInDirection (a.d);
		}
		public override string ToString ()
		{
			return "("+c+","+d+")";
		}

		public Vector3[] ToQuad()
		{
			Vector3[] verts = new Vector3[4];

			// Takes the centre of the face on the voxel, then scales a 16-step grid into a unit
			// cube centred on the origin.
			Vector3 origin=c.ToVector (true)+Vector3.one/2+DirectionUtil.ToVector(d)/2;

			Vector3 dx = DirectionUtil.ToVector (NormalAxes [d] [0])/2;
			Vector3 dy = DirectionUtil.ToVector (NormalAxes [d] [1])/2;

			origin /= 16;
			dx /= 16;
			dy /= 16;

			origin -= Vector3.one / 2;
			var cross = Vector3.Cross (dx, dy);
			// Flips dx when dx×dy points against the normal, so the vertex winding always agrees
			// with the face direction.
			if (Vector3.Dot (cross, DirectionUtil.ToVector (d)) < 0) {	
				dx = -dx;
			}

			verts [0] = origin - dx- dy;
			verts [1] = origin + dx- dy;
			verts [2] = origin + dx+ dy;
			verts [3] = origin - dx+ dy;
			return verts;
		}
	};
	struct FRect
	{
		public readonly Face start;
		public readonly int dimx;
		public readonly int dimy;
		public FRect(Face _start,int _dimx,int _dimy)
		{
			start = _start;
			dimx = _dimx;
			dimy = _dimy;
		}
		/// <summary>
		/// start is the rectangle's far corner cell. Both branches span from one half-step past
		/// start back through 2*dim-1 half-steps (dimx=3 gives +1 to -5, six half-steps, three
		/// cells); the branches differ only in vertex order, which keeps the winding consistent.
		/// </summary>
		public Vector3[] ToQuad(out Vector2[] uvs, Vector3 faceorigin,Vector2 uvorigin)
		{
			Vector3[] verts = new Vector3[4];
			uvs = new Vector2[4];
			Vector3 origin=start.c.ToVector (true)+Vector3.one/2+DirectionUtil.ToVector(start.d)/2;

			Vector3 dx = DirectionUtil.ToVector (NormalAxes [start.d] [0])/2;
			Vector3 dy = DirectionUtil.ToVector (NormalAxes [start.d] [1])/2;
			Vector2 duvx = Vector2.right/1024;
			Vector2 duvy = Vector2.up/1024;

			origin /= 16;
			dx /= 16;
			dy /= 16;

			origin -= Vector3.one / 2;
			var cross = Vector3.Cross (dx, dy);
			if (Vector3.Dot (cross, DirectionUtil.ToVector (start.d)) < 0) {	
				verts [0] = origin + dx- (2*dimy-1)*dy;
				verts [1] = origin - dx*(2*dimx-1) - (2*dimy-1)*dy;
				verts [2] = origin - dx*(2*dimx-1)+ dy;
				verts [3] = origin + dx+ dy;
			} else {
				verts [0] = origin - dx*(2*dimx-1) - dy*(2*dimy-1);
				verts [1] = origin + dx - dy*(2*dimy-1);
				verts [2] = origin + dx + dy;
				verts [3] = origin - dx*(2*dimx-1)+ dy;
			}

			// Measures each vertex from faceorigin in half-cell units along dx and dy, and each
			// half-cell is 1/1024 of the texture.
			for (int i = 0; i < 4; i++) {
				Vector3 v = verts [i] - faceorigin;
				float u = Vector3.Dot (v, dx) / dx.sqrMagnitude;
				float vm = Vector3.Dot (v, dy) / dy.sqrMagnitude;
				uvs [i] = uvorigin + duvx * u + duvy * vm;
			}

			// Shrinks the UV quad by 1% about its centre so sampling stays inside the tile.
			Vector2 center = (uvs [0] + uvs [1] + uvs [2] + uvs [3]) / 4;
			for (int i = 0; i < 4; i++)
				uvs [i] = (uvs [i] - center) * 0.99f + center;
			return verts;
		}
		public bool Contains(Face f)
		{
			if (f.d != start.d)
				return false;
			Coord cur = start.c;
			Coord d1 = DirectionUtil.ToCoord (NormalAxes [start.d] [0]);
			Coord d2 = DirectionUtil.ToCoord (NormalAxes [start.d] [1]);
			// Scans dimx by dimy cells from start, stepping along the positive first axis and the
			// positive second axis.
			for (int x = 0; x < dimx; x++) {
				for (int y = 0; y < dimy; y++) {
					if (cur.Equals (f.c))
						return true;
					cur += d2;
				}
				cur -= dimy * d2;
				cur += d1;
			}
			return false;
		}
	}

	/// <summary>
	/// The dot products with the face's two in-plane axes give its 2D position in the plane.
	/// </summary>
	static Pair<int> ProjectFace(Face f)
	{
		var Axis = NormalAxes [f.d];
		int x = Coord.Dot (f.c, DirectionUtil.ToCoord (Axis [0]));
		int y = Coord.Dot (f.c, DirectionUtil.ToCoord (Axis [1]));
		return new Pair<int>(x, y);
	}

	/// <summary>
	/// Expects a non-empty list of faces that share one direction and one plane.
	/// </summary>
	static List<FRect> DividePlanarRegionIntoRects(List<Face> faces)
	{
		List<Pair<int>> projected = new List<Pair<int>> ();
		Direction ax = faces [0].d;
		Direction x = NormalAxes [ax] [0];
		Direction y = NormalAxes [ax] [1];
		// Keeps only the plane's offset along the normal. The in-plane offsets are added back for
		// each rectangle.
		Coord c = Coord.Dot (faces [0].c, DirectionUtil.ToCoord (ax))*DirectionUtil.ToCoord(ax);
		foreach (Face f in faces)
			projected.Add(ProjectFace(f));
		int minx = 1000;
		int maxx = -1000;
		int miny = 1000;
		int maxy = -1000;
		foreach (var p in projected) {
			if (p.x < minx)
				minx = p.x;
			if (p.x > maxx)
				maxx = p.x;
			if (p.y < miny)
				miny = p.y;
			if (p.y > maxy)
				maxy = p.y;
		}
		int dimx = maxx - minx + 1;
		int dimy = maxy - miny + 1;
		// With projected cells (2,5) and (3,5), minx is 2 and dimx is 2, so map[0,0] and map[1,0]
		// are set.
		int[,] map = new int[dimx,dimy];
		for (int i=0;i<projected.Count;i++) {
			var p = projected[i];
			map [p.x - minx, p.y - miny] = 1;
		}
		List<FRect> result = new List<FRect> ();
		foreach (var brect in PartitionAlgorithm.ProcessGrid (map)) {
			// Anchors at the rectangle's last cell, x+w-1 and y+h-1, because FRect.ToQuad extends
			// backward from start.
			Coord origin = c + (brect.x + brect.w - 1 + minx) * DirectionUtil.ToCoord (x) + (brect.y + brect.h - 1 + miny) * DirectionUtil.ToCoord (y);
			Face f = new Face (origin, ax);
			FRect r = new FRect ( f,brect.w, brect.h);
			result.Add (r);
		}
		return result;
	}

	static List<FRect> DivideBlockIntoRects(List<Face> faces)
	{
		List<Face> remaining = new List<Face> (faces);
		List<FRect> rects = new List<FRect> ();
		// Each pass removes at least its seed face, so the loop ends. Faces are matched by struct
		// value equality.
		while (remaining.Count > 0) {
			Face planeseedface = remaining [0];
			var planarfaces = remaining.Where (f => Face.Coplanar (f, planeseedface)).ToList ();
			var planarrects = DividePlanarRegionIntoRects (planarfaces);
			rects.AddRange (planarrects);
			foreach (Face f in planarfaces)
				remaining.Remove (f);
		}
		return rects;
	}
}
