using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Progressive mesh: CalculateProgMesh orders the vertices of a mesh by the cost of collapsing
/// each onto a neighbour (edge length times the local curvature), cheapest last, and records onto
/// which vertex each one collapses. UpdateMesh then keeps only the first vertices and maps the
/// triangles of the dropped ones onto those kept, dropping the triangles that become degenerate.
/// </summary>
public class ProgMesh
{
	#region Fields

	private Vector3[] vertices = new Vector3[0];
	private Vector3[] normals = new Vector3[0];
	private int[] triangles = new int[0];
	private int[] collapseMap = new int[0];

	#endregion

	#region Properties

	public bool Calculated { get; private set; }

	public bool Calculating { get; private set; }

	/// <summary>
	/// The number of vertices the last UpdateMesh kept.
	/// </summary>
	public int RenderNum { get; private set; }

	public int VerticesTotal
	{
		get
		{
			return this.vertices.Length;
		}
	}

	public Vector3[] FinalVertices { get; private set; }

	public Vector3[] FinalNormals { get; private set; }

	public int[] FinalTriangles { get; private set; }

	#endregion

	#region Methods

	public void CalculateProgMesh(Mesh mesh)
	{
		this.Calculating = true;
		this.Calculated = false;

		Vector3[] meshVertices = mesh.vertices;
		Vector3[] meshNormals = mesh.normals;
		int[] meshTriangles = mesh.triangles;
		// Normals are used only when there is exactly one per vertex; otherwise FinalNormals stays
		// empty.
		bool hasNormals = meshNormals != null && meshNormals.Length == meshVertices.Length;

		List<CollapseVertex> work = new List<CollapseVertex>(meshVertices.Length);
		for (int index = 0; index < meshVertices.Length; index++)
		{
			work.Add(new CollapseVertex(index, meshVertices[index]));
		}

		// A trailing incomplete triangle (fewer than three indexes left) is ignored.
		for (int index = 0; index + 2 < meshTriangles.Length; index += 3)
		{
			CollapseTriangle triangle = new CollapseTriangle(work[meshTriangles[index]], work[meshTriangles[index + 1]], work[meshTriangles[index + 2]]);
			// Degenerate triangles take no part in the costs. They are still copied into the
			// triangle list below, and UpdateMesh drops them because two corners map alike.
			if (!triangle.IsDegenerate)
			{
				triangle.Attach();
			}
		}

		// The comparer breaks cost ties by Id. Without that, SortedSet would treat two vertices of
		// equal cost as one and drop the second.
		SortedSet<CollapseVertex> queue = new SortedSet<CollapseVertex>(new CollapseVertexComparer());
		for (int index = 0; index < work.Count; index++)
		{
			work[index].ComputeCost();
			queue.Add(work[index]);
		}

		// The cheapest vertex is removed first and gets the last place.
		int[] permutation = new int[work.Count];
		int[] map = new int[work.Count];
		// Places are filled from the last down, so the first k places always hold the k vertices
		// removed last.
		for (int place = work.Count - 1; place >= 0; place--)
		{
			CollapseVertex vertex = queue.Min;
			queue.Remove(vertex);
			permutation[vertex.Id] = place;
			// -1 marks a vertex that had no neighbour left to collapse onto.
			map[vertex.Id] = (vertex.Collapse != null) ? vertex.Collapse.Id : -1;

			// The neighbours are copied because CollapseOnto clears the set. Each one leaves the
			// queue before its cost changes: changing a key inside a SortedSet would break its
			// order and make later removals miss it.
			List<CollapseVertex> neighbours = new List<CollapseVertex>(vertex.Neighbours);
			vertex.CollapseOnto(vertex.Collapse);
			for (int index = 0; index < neighbours.Count; index++)
			{
				queue.Remove(neighbours[index]);
				neighbours[index].ComputeCost();
				queue.Add(neighbours[index]);
			}
		}

		this.vertices = new Vector3[work.Count];
		this.normals = hasNormals ? new Vector3[work.Count] : new Vector3[0];
		this.collapseMap = new int[work.Count];
		for (int index = 0; index < work.Count; index++)
		{
			this.vertices[permutation[index]] = meshVertices[index];
			if (hasNormals)
			{
				this.normals[permutation[index]] = meshNormals[index];
			}

			// A collapse target was still queued when this vertex left, so it always has a smaller
			// place. That is why Map's loop ends. Vertices without a target map to place 0, which
			// is kept whenever anything is.
			this.collapseMap[permutation[index]] = (map[index] == -1) ? 0 : permutation[map[index]];
		}

		this.triangles = new int[meshTriangles.Length];
		for (int index = 0; index < meshTriangles.Length; index++)
		{
			this.triangles[index] = permutation[meshTriangles[index]];
		}

		this.Calculating = false;
		this.Calculated = true;
		// Starts with the full mesh.
		this.UpdateMesh(this.VerticesTotal);
	}

	/// <summary>
	/// Keeps the given percentage (0 to 100) of the vertices.
	/// </summary>
	public void UpdateMesh(float ratio)
	{
		// Example: 1000 vertices at ratio 25 keep Mathf.RoundToInt(250) = 250.
		this.UpdateMesh(Mathf.RoundToInt(this.VerticesTotal * Mathf.Clamp(ratio, 0f, 100f) / 100f));
	}

	/// <summary>
	/// Keeps the given number of vertices.
	/// </summary>
	public void UpdateMesh(int vertexCount)
	{
		int count = Mathf.Clamp(vertexCount, 0, this.VerticesTotal);
		List<int> kept = new List<int>(this.triangles.Length);
		for (int index = 0; index + 2 < this.triangles.Length; index += 3)
		{
			int a = this.Map(this.triangles[index], count);
			int b = this.Map(this.triangles[index + 1], count);
			int c = this.Map(this.triangles[index + 2], count);
			if (a != b && b != c && a != c)
			{
				kept.Add(a);
				kept.Add(b);
				kept.Add(c);
			}
		}

		this.RenderNum = count;
		this.FinalVertices = new Vector3[count];
		Array.Copy(this.vertices, this.FinalVertices, count);
		this.FinalNormals = new Vector3[Math.Min(count, this.normals.Length)];
		Array.Copy(this.normals, this.FinalNormals, this.FinalNormals.Length);
		this.FinalTriangles = kept.ToArray();
	}

	private int Map(int index, int count)
	{
		// With nothing kept, every corner maps to 0, so every triangle is degenerate and
		// FinalTriangles is empty.
		if (count <= 0)
		{
			return 0;
		}

		// Follows the collapse chain until it lands inside the kept range; each step goes to a
		// smaller index.
		while (index >= count)
		{
			index = this.collapseMap[index];
		}

		return index;
	}

	#endregion

	#region Nested Types

	private class CollapseVertex
	{
		public CollapseVertex(int id, Vector3 position)
		{
			this.Id = id;
			this.Position = position;
			this.Neighbours = new HashSet<CollapseVertex>();
			this.Faces = new List<CollapseTriangle>();
		}

		public int Id { get; private set; }

		public Vector3 Position { get; private set; }

		public HashSet<CollapseVertex> Neighbours { get; private set; }

		public List<CollapseTriangle> Faces { get; private set; }

		public float Cost { get; private set; }

		public CollapseVertex Collapse { get; private set; }

		/// <summary>
		/// A vertex with no neighbour costs nothing to remove.
		/// </summary>
		public void ComputeCost()
		{
			this.Collapse = null;
			// A vertex with no neighbour costs -0.01, below any edge cost (never negative), so it
			// is removed before any vertex with an edge.
			this.Cost = (this.Neighbours.Count == 0) ? -0.01f : float.MaxValue;
			foreach (CollapseVertex neighbour in this.Neighbours)
			{
				float cost = this.EdgeCost(neighbour);
				if (this.Collapse == null || cost < this.Cost)
				{
					this.Collapse = neighbour;
					this.Cost = cost;
				}
			}
		}

		/// <summary>
		/// Removes this vertex: its faces shared with target go, the others use target instead.
		/// Without a target all its faces go.
		/// </summary>
		public void CollapseOnto(CollapseVertex target)
		{
			// Iterates backwards because Detach removes the face from this list.
			for (int index = this.Faces.Count - 1; index >= 0; index--)
			{
				CollapseTriangle face = this.Faces[index];
				if (target == null || face.Has(target))
				{
					face.Detach();
				}
			}

			// Replace also removes the face from this list. When target is null, every face was
			// detached above, so Replace never sees a null target.
			for (int index = this.Faces.Count - 1; index >= 0; index--)
			{
				this.Faces[index].Replace(this, target);
			}

			foreach (CollapseVertex neighbour in new List<CollapseVertex>(this.Neighbours))
			{
				neighbour.Neighbours.Remove(this);
			}

			this.Neighbours.Clear();
		}

		/// <summary>
		/// Drops other only when no face of this vertex still uses it.
		/// </summary>
		public void RemoveIfNonNeighbour(CollapseVertex other)
		{
			if (!this.Neighbours.Contains(other))
			{
				return;
			}

			for (int index = 0; index < this.Faces.Count; index++)
			{
				if (this.Faces[index].Has(other))
				{
					return;
				}
			}

			this.Neighbours.Remove(other);
		}

		/// <summary>
		/// Edge length times curvature: for each face of this vertex, how far its normal turns from
		/// the nearest face along the edge.
		/// </summary>
		private float EdgeCost(CollapseVertex target)
		{
			float length = Vector3.Distance(this.Position, target.Position);
			float curvature = 0f;
			List<CollapseTriangle> sides = new List<CollapseTriangle>();
			for (int index = 0; index < this.Faces.Count; index++)
			{
				if (this.Faces[index].Has(target))
				{
					sides.Add(this.Faces[index]);
				}
			}

			for (int index = 0; index < this.Faces.Count; index++)
			{
				// Each term is (1 - dot) / 2: 0 for faces with the same normal, 1 for opposite
				// normals. With no face along the edge, the curvature is 1.
				float minimum = 1f;
				for (int side = 0; side < sides.Count; side++)
				{
					float dot = Vector3.Dot(this.Faces[index].Normal, sides[side].Normal);
					minimum = Mathf.Min(minimum, (1f - dot) * 0.5f);
				}

				curvature = Mathf.Max(curvature, minimum);
			}

			return length * curvature;
		}
	}

	private class CollapseTriangle
	{
		private CollapseVertex[] corners;

		public CollapseTriangle(CollapseVertex a, CollapseVertex b, CollapseVertex c)
		{
			this.corners = new CollapseVertex[] { a, b, c };
			this.ComputeNormal();
		}

		public Vector3 Normal { get; private set; }

		public bool IsDegenerate
		{
			get
			{
				// Compares corners by vertex, not by position, so two distinct vertices at one
				// point do not make a triangle degenerate.
				return this.corners[0] == this.corners[1] || this.corners[1] == this.corners[2] || this.corners[0] == this.corners[2];
			}
		}

		public bool Has(CollapseVertex vertex)
		{
			return this.corners[0] == vertex || this.corners[1] == vertex || this.corners[2] == vertex;
		}

		public void Attach()
		{
			for (int index = 0; index < 3; index++)
			{
				this.corners[index].Faces.Add(this);
				for (int other = 0; other < 3; other++)
				{
					if (other != index)
					{
						this.corners[index].Neighbours.Add(this.corners[other]);
					}
				}
			}
		}

		public void Detach()
		{
			for (int index = 0; index < 3; index++)
			{
				this.corners[index].Faces.Remove(this);
			}

			for (int index = 0; index < 3; index++)
			{
				int next = (index + 1) % 3;
				this.corners[index].RemoveIfNonNeighbour(this.corners[next]);
				this.corners[next].RemoveIfNonNeighbour(this.corners[index]);
			}
		}

		public void Replace(CollapseVertex from, CollapseVertex to)
		{
			for (int index = 0; index < 3; index++)
			{
				if (this.corners[index] == from)
				{
					this.corners[index] = to;
				}
			}

			from.Faces.Remove(this);
			to.Faces.Add(this);
			for (int index = 0; index < 3; index++)
			{
				// Neighbour links are rebuilt after the corner swap: stale links to from go first,
				// then the new corners are linked.
				from.RemoveIfNonNeighbour(this.corners[index]);
				this.corners[index].RemoveIfNonNeighbour(from);
			}

			for (int index = 0; index < 3; index++)
			{
				for (int other = 0; other < 3; other++)
				{
					if (other != index)
					{
						this.corners[index].Neighbours.Add(this.corners[other]);
					}
				}
			}

			this.ComputeNormal();
		}

		private void ComputeNormal()
		{
			Vector3 normal = Vector3.Cross(this.corners[1].Position - this.corners[0].Position, this.corners[2].Position - this.corners[1].Position);
			// A zero-area triangle gets a zero normal, whose dot with any other normal is 0,
			// counting as 0.5 in EdgeCost.
			this.Normal = (normal.magnitude > 0f) ? normal / normal.magnitude : Vector3.zero;
		}
	}

	private class CollapseVertexComparer : IComparer<CollapseVertex>
	{
		public int Compare(CollapseVertex left, CollapseVertex right)
		{
			int comparison = left.Cost.CompareTo(right.Cost);
			return (comparison != 0) ? comparison : left.Id.CompareTo(right.Id);
		}
	}

	#endregion
}
