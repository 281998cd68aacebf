/*
 * Stores a sparse 3D grid of T as a dictionary of StaticVoxelSampled chunks keyed by chunk
 * coordinate, each chunk spanning ChunkSize cells per axis. Enumeration walks every chunk, Range
 * clips to a world-space box, and Face takes one plane along an axis. Range and Face map a world
 * coordinate to a floor-divided chunk coordinate and a non-negative offset inside that chunk.
 * Yielded pairs carry the chunk coordinate and the element, not the element's position.
 */
using zaldarel;
using zaldarel.Geometry;
using zaldarel.Num;
using System;
using System.Collections.Generic;

namespace zaldarel
{
	public partial class VoxelSampled<T> : IMatrix3DInf<T>
	{
		/// <summary>
		/// Cells per chunk along each axis; set from the constructor's BlockSize argument.
		/// </summary>
		[Serialize]
		public int ChunkSize;
		/// <summary>
		/// Maps a chunk coordinate to its contents; queries visit only the chunks present here.
		/// </summary>
		[Serialize]
		public Dictionary<Vector<int>, StaticVoxelSampled<T>> Chunk;
		public T this[double x, double y, double z]
		{
			get => this.ElementAt(x, y, z);
		}
		public T this[in Vector<double> pos]
		{
			get => this[pos.x, pos.y, pos.z];
		}
		public void Clear()
		{
			// Replaces the dictionary rather than clearing it, so a reference to the old
			// dictionary taken earlier still sees the old chunks.
			Chunk = new Dictionary<Vector<int>, StaticVoxelSampled<T>>();
		}
		public VoxelSampled(int BlockSize = 8)
		{
			Chunk = new Dictionary<Vector<int>, StaticVoxelSampled<T>>();
			ChunkSize = BlockSize;
		}
		/// <summary>
		/// Yields each chunk's elements in dictionary order and drops the in-chunk position.
		/// </summary>
		public IEnumerable<(Vector<int> ChunkPos, T Element)> Range()
		{
			foreach (var chunk in Chunk)
				foreach (var (Position, Element) in chunk.Value)
					yield return (chunk.Key, Element);
		}
		public IEnumerator<(Vector<int> ChunkPos, T Element)> GetEnumerator() => Range().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		public IEnumerable<(Vector<int> ChunkPos, T Element)> Range(Vector<int> Min, Vector<int> Max)
		{
			// Clamps the query to the cell bounds spanned by the existing chunk coordinates before
			// walking chunks.
			Vector<int> ChunkMin = Chunk.Keys.Reduce(Vector.Min);
			Vector<int> ChunkMax = Chunk.Keys.Reduce(Vector.Max);
			Min = Vector.Max(Min, ChunkMin * ChunkSize);
			Max = Vector.Min(Max, ChunkMax * ChunkSize + ChunkSize);
			// The start chunk per axis is floor(Min / ChunkSize): Min.y = -1 with ChunkSize 8
			// gives 0 / 8 - 1 = -1. The bound (Max + ChunkSize - 1) / ChunkSize rounds up, so Max
			// = 17 reaches chunk 3.
			for (Vector<int> ChunkPos = new Vector<int>() { x = Min.x < 0 ? (Min.x + 1) / ChunkSize - 1 : Min.x / ChunkSize, y = Min.y < 0 ? (Min.y + 1) / ChunkSize - 1 : Min.y / ChunkSize, z = Min.z < 0 ? (Min.z + 1) / ChunkSize - 1 : Min.z / ChunkSize, }; ChunkPos.x <= (Max.x + ChunkSize - 1) / ChunkSize; ChunkPos.x++)
				for (ChunkPos.z = Min.z < 0 ? (Min.z + 1) / ChunkSize - 1 : Min.z / ChunkSize; ChunkPos.z <= (Max.z + ChunkSize - 1) / ChunkSize; ChunkPos.z++)
					for (ChunkPos.y = Min.y < 0 ? (Min.y + 1) / ChunkSize - 1 : Min.y / ChunkSize; ChunkPos.y <= (Max.y + ChunkSize - 1) / ChunkSize; ChunkPos.y++)
						if (Chunk.TryGetValue(ChunkPos, out var operatorRow))
							foreach (var (Position, Element) in operatorRow.Range(new Vector<int>() { x = ChunkPos.x == Min.x.Divide(ChunkSize) ? Min.x.Mod(ChunkSize) : 0, y = ChunkPos.y == Min.y.Divide(ChunkSize) ? Min.y.Mod(ChunkSize) : 0, z = ChunkPos.z == Min.z.Divide(ChunkSize) ? Min.z.Mod(ChunkSize) : 0, }, new Vector<int>() { x = ChunkPos.x == Max.x.Divide(ChunkSize) ? Max.x.Mod(ChunkSize) : ChunkSize - 1, y = ChunkPos.y == Max.y.Divide(ChunkSize) ? Max.y.Mod(ChunkSize) : ChunkSize - 1, z = ChunkPos.z == Max.z.Divide(ChunkSize) ? Max.z.Mod(ChunkSize) : ChunkSize - 1, }))
								if ((!(Position + ChunkPos * ChunkSize).CMP(ChunkPos * ChunkSize, (x, y, z) => x < y)) && (!(Position + ChunkPos * ChunkSize).CMP(ChunkPos * ChunkSize + ChunkSize, (x, y, z) => x >= y)))
									yield return (ChunkPos, Element);
		}
		/// <summary>
		/// Hands the in arguments to the by-value Range, which clamps its own copies.
		/// </summary>
		IEnumerable<(Vector<int> ChunkPos, T Element)> IMatrix3DInf<T>.Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
		public IEnumerable<(Vector<int> ChunkPos, T Element)> Face(byte Axis, int Position)
		{
			if (Chunk.Count == 0)
				yield break;
			// Floor division: Position = 12 with ChunkSize 8 gives chunk 1, and Position = -12
			// gives -1 - 1 = -2.
			int ChunkPos = Position / ChunkSize - (Position < 0 && Position % ChunkSize != 0 ? 1 : 0);
			// Axes 0, 1 and 2 compare a chunk's x, y or z coordinate with ChunkPos.
			Func<Vector<int>, bool> InChunk = Axis == 0 ?
					chunkPos => chunkPos.x == ChunkPos :
				Axis == 1 ?
					chunkPos => chunkPos.y == ChunkPos :
				Axis == 2 ?
					(Func<Vector<int>, bool>)(chunkPos => chunkPos.z == ChunkPos) :
				null;
			foreach (var chunk in Chunk)
				if (InChunk(chunk.Key))
					foreach (var (ElementPos, Element) in chunk.Value.Face(Axis, Position % ChunkSize + (Position < 0 && Position % ChunkSize != 0 ? ChunkSize : 0)))
						yield return (chunk.Key, Element);
		}
		#region Set
		/// <summary>
		/// Routes the interface's Set to this class's Set with the same arguments.
		/// </summary>
		void IMatrix3DInf<T>.Set(IMatrix3D<T> Operator, in Vector<int> Pos, bool EmptyAsRemove) => Set(Operator, in Pos, EmptyAsRemove);
		#endregion
	}
}
