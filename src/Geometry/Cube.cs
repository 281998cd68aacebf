/*
 * Builds an axis-aligned cube centred on the origin with edge length width. It stores 24 vertices
 * in six groups of four, one group per face, so faces do not share vertex entries. The constructor
 * runs Create once, and Create fills the vertex list and 12 index triangles, two per group. Mesh
 * turns those index triangles into Triangle objects, and Polygons reorders each group into one
 * four-sided polygon. Both read the live lists, so edits made through Vertices or Faces show up in
 * them.
 */
using System;
using System.Collections.Generic;

using zaldarel.Num;

namespace zaldarel.Geometry
{
	public class Cube<T> where T : IComparable<T>
	{
		private T width;
		/// <summary>
		/// Each block of four starts with two diagonally opposite corners of one face, followed by
		/// the other two corners. Faces and Polygons both depend on that layout.
		/// </summary>
		private List<Vector<T>> vertices;
		private List<int[]> faces;

		public T Width
		{
			get
			{
				return this.width;
			}
		}
		public List<Vector<T>> Vertices
		{
			get
			{
				return this.vertices;
			}
		}
		public List<int[]> Faces
		{
			get
			{
				return this.faces;
			}
		}
		public List<IPolygon<T>> Polygons
		{
			get
			{
				List<IPolygon<T>> list = new List<IPolygon<T>>();
				// Within a group, the index order i, i+3, i+1, i+2 walks the outline of the face.
				// For the x = -size group that order is (-,-,-), (-,-,+), (-,+,+), (-,+,-).
				for (int i = 0; i < 24; i += 4)
				{
					Vector<T>[] vertices = new Vector<T>[]
					{
						this.vertices[i],
						this.vertices[i + 3],
						this.vertices[i + 1],
						this.vertices[i + 2]
					};
					list.Add(new Polygon<T>(vertices, null));
				}
				return list;
			}
		}
		public Mesh<T> Mesh
		{
			get
			{
				Triangle<T>[] array = new Triangle<T>[this.faces.Count];
				for (int i = 0; i < this.faces.Count; i++)
				{
					array[i] = new Triangle<T>(this.vertices[this.faces[i][0]], this.vertices[this.faces[i][1]], this.vertices[this.faces[i][2]]);
				}
				return new Mesh<T>(array);
			}
		}

		public Cube(T width)
		{
			this.width = width;
			this.Create();
		}

		private void Create()
		{
			this.vertices = new List<Vector<T>>();
			this.faces = new List<int[]>();
			// This is half the width, so width 2 puts every corner at plus or minus 1.
			T size = this.width.Divide(2.To<int, T>());
			T negativeSize = size.Negative();
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, size, size));
			this.vertices.Add(new Vector<T>(negativeSize, size, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, size));
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(size, size, negativeSize));
			this.vertices.Add(new Vector<T>(size, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, size, negativeSize));
			this.vertices.Add(new Vector<T>(size, negativeSize, size));
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(size, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, size));
			this.vertices.Add(new Vector<T>(size, negativeSize, size));
			this.vertices.Add(new Vector<T>(size, size, negativeSize));
			this.vertices.Add(new Vector<T>(size, size, size));
			this.vertices.Add(new Vector<T>(size, negativeSize, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, size, size));
			this.vertices.Add(new Vector<T>(size, negativeSize, size));
			this.vertices.Add(new Vector<T>(size, size, size));
			this.vertices.Add(new Vector<T>(negativeSize, negativeSize, size));
			this.vertices.Add(new Vector<T>(negativeSize, size, size));
			this.vertices.Add(new Vector<T>(size, size, negativeSize));
			this.vertices.Add(new Vector<T>(negativeSize, size, negativeSize));
			this.vertices.Add(new Vector<T>(size, size, size));
			// Both triangles share the diagonal from i to i+1, so together they cover the face.
			for (int i = 0; i < 24; i += 4)
			{
				this.faces.Add(new int[]
				{
					i,
					i + 1,
					i + 2
				});
				this.faces.Add(new int[]
				{
					i + 1,
					i,
					i + 3
				});
			}
		}
	}
}
