/*
 * Stores a sparse 3D grid as a dictionary of fixed-size blocks keyed by block coordinate. Each
 * cell holds an int index into a shared sample table plus its own value of type T. Reads look the
 * index up through PSample, so each yielded element pairs the looked-up sample with the cell's
 * value. Plain enumeration walks all blocks, Range clips to a world-space box, and Face takes one
 * plane along an axis. Range and Face split a world coordinate into a block coordinate and a local
 * offset inside BlockSize.
 */
using zaldarel;
using zaldarel.Geometry;
using zaldarel.Num;
using System;
using System.Collections.Generic;

namespace zaldarel
{
	public partial class VoxelPartSample<TSample, T> : IMatrix3DInf<(TSample Sample, T)>
	{
		/// <summary>
		/// Edge length of a block in cells; the arithmetic below puts world coordinate w in block
		/// floor(w / BlockSize).
		/// </summary>
		[Serialize]
		public int BlockSize;
		/// <summary>
		/// Maps a block coordinate to its cells, each storing (index into Sample, value).
		/// </summary>
		[Serialize]
		public Dictionary<Vector<int>, Matrix3D<(int, T)>> Block;
		
		/// <summary>
		/// The table that the per-cell indices point into; the Sample property reads and replaces
		/// it.
		/// </summary>
		public Matrix3DInf<TSample>.ISample PSample { get; set; }
		[Serialize]
		public TSample[] Sample
		{
			get => PSample.Array;
			// Assigning an array wraps it in a new ListSample, so the previous PSample instance is
			// dropped.
			protected set => PSample = new Matrix3DInf<TSample>.ListSample(value);
		}
		public (TSample Sample, T) this[double x, double y, double z]
		{
			get => this.ElementAt(x, y, z);
		}
		public (TSample Sample, T) this[in Vector<double> pos]
		{
			get => this[pos.x, pos.y, pos.z];
		}
		public void Clear()
		{
			Block = new Dictionary<Vector<int>, Matrix3D<(int, T)>>();
			// Empties the sample table as well, so the blocks and the indices into the table are
			// reset together.
			PSample.Clear();
		}
		public VoxelPartSample(int BlockSize = 8, Matrix3DInf<TSample>.ISample Sample = null)
		{
			Block = new Dictionary<Vector<int>, Matrix3D<(int, T)>>();
			this.BlockSize = BlockSize;
			// With no table passed in, a DictionarySample is created.
			PSample = Sample ?? new Matrix3DInf<TSample>.DictionarySample();
		}
		/// <summary>
		/// Yields every cell of every block in dictionary order, tagged with its block coordinate,
		/// with the stored index replaced by Sample[Index].
		/// </summary>
		private IEnumerable<(Vector<int> BlockPos, (TSample Sample, T) Element)> Range()
		{
			foreach (var Chunk in Block)
				foreach (var (Position, (Index, Value)) in Chunk.Value)
					yield return (Chunk.Key, (Sample[Index], Value));
		}
		public IEnumerator<(Vector<int> BlockPos, (TSample Sample, T) Element)> GetEnumerator() => Range().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		public IEnumerable<(Vector<int> BlockPos, (TSample Sample, T) Element)> Range(Vector<int> Min, Vector<int> Max)
		{
			// The query box is clamped to the cell bounds spanned by the existing block
			// coordinates, so the loops only cover blocks that can exist.
			Vector<int> BlockMin = Block.Keys.Reduce(Vector.Min);
			Vector<int> BlockMax = Block.Keys.Reduce(Vector.Max);
			Min = Vector.Max(Min, BlockMin * BlockSize);
			Max = Vector.Min(Max, BlockMax * BlockSize + BlockSize);
			// The start block is floor(Min / BlockSize) per axis: Min.x = -9 with BlockSize 8
			// gives (-9 + 1) / 8 - 1 = -2, and Min.x = 9 gives 1. Loops run x, then z, then y, and
			// skip coordinates absent from Block.
			for (Vector<int> blockPos = new Vector<int>() { x = Min.x < 0 ? (Min.x + 1) / BlockSize - 1 : Min.x / BlockSize, y = Min.y < 0 ? (Min.y + 1) / BlockSize - 1 : Min.y / BlockSize, z = Min.z < 0 ? (Min.z + 1) / BlockSize - 1 : Min.z / BlockSize, }; blockPos.x <= (Max.x + BlockSize - 1) / BlockSize; blockPos.x++)
				for (blockPos.z = Min.z < 0 ? (Min.z + 1) / BlockSize - 1 : Min.z / BlockSize; blockPos.z <= (Max.z + BlockSize - 1) / BlockSize; blockPos.z++)
					for (blockPos.y = Min.y < 0 ? (Min.y + 1) / BlockSize - 1 : Min.y / BlockSize; blockPos.y <= (Max.y + BlockSize - 1) / BlockSize; blockPos.y++)
						if (Block.TryGetValue(blockPos, out var operatorRow))
							foreach (var (Position, (Index, Value)) in operatorRow.Range(new Vector<int>() { x = blockPos.x == Min.x.Divide(BlockSize) ? Min.x.Mod(BlockSize) : 0, y = blockPos.y == Min.y.Divide(BlockSize) ? Min.y.Mod(BlockSize) : 0, z = blockPos.z == Min.z.Divide(BlockSize) ? Min.z.Mod(BlockSize) : 0, }, new Vector<int>() { x = blockPos.x == Max.x.Divide(BlockSize) ? Max.x.Mod(BlockSize) : BlockSize - 1, y = blockPos.y == Max.y.Divide(BlockSize) ? Max.y.Mod(BlockSize) : BlockSize - 1, z = blockPos.z == Max.z.Divide(BlockSize) ? Max.z.Mod(BlockSize) : BlockSize - 1, }))
								if ((!(Position + blockPos * BlockSize).CMP(blockPos * BlockSize, (x, y, z) => x < y)) && (!(Position + blockPos * BlockSize).CMP(blockPos * BlockSize + BlockSize, (x, y, z) => x >= y)))
									yield return (blockPos, (Sample[Index], Value));
		}
		/// <summary>
		/// The arguments carry no in modifier, so overload resolution picks the by-value Range,
		/// which can reassign its own copies of Min and Max.
		/// </summary>
		public IEnumerable<(Vector<int> BlockPos, (TSample Sample, T) Element)> Range(in Vector<int> Min, in Vector<int> Max) => Range(Min, Max);
		public IEnumerable<(Vector<int> BlockPos, (TSample Sample, T) Element)> Face(byte Axis, int Position)
		{
			if (Block.Count == 0)
				yield break;
			// Floor of Position / BlockSize: Position = -3 with BlockSize 8 gives 0 - 1 = -1,
			// while -8 gives exactly -1.
			int BlockPos = Position / BlockSize - (Position < 0 && Position % BlockSize != 0 ? 1 : 0);
			// Axes 0, 1 and 2 test a block's x, y or z coordinate against BlockPos.
			Func<Vector<int>, bool> InBlock = Axis == 0 ?
					blockPos => blockPos.x == BlockPos :
				Axis == 1 ?
					blockPos => blockPos.y == BlockPos :
				Axis == 2 ?
					(Func<Vector<int>, bool>)(blockPos => blockPos.z == BlockPos) :
				null;
			foreach (var Chunk in Block)
				if (InBlock(Chunk.Key))
					foreach (var (ElementPos, (Index, Value)) in Chunk.Value.Face(Axis, Position % BlockSize + (Position < 0 && Position % BlockSize != 0 ? BlockSize : 0)))
						yield return (Chunk.Key, (Sample[Index], Value));
		}
		IEnumerable<(Vector<int> BlockPos, (TSample Sample, T) Element)> IMatrix3DInf<(TSample Sample, T)>.Range(in Vector<int> Min, in Vector<int> Max) => Range(in Min, in Max);
		#region Set
		/// <summary>
		/// Routes the interface's Set to the class's own Set with the same arguments.
		/// </summary>
		void IMatrix3DInf<(TSample Sample, T)>.Set(IMatrix3D<(TSample Sample, T)> Operator, in Vector<int> Pos, bool EmptyAsRemove) => Set(Operator, in Pos, EmptyAsRemove);
		#endregion
	}
}
