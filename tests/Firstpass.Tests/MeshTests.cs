using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class MeshTests
{
	/// <summary>
	/// The surface of the cube [0, n]^3 as a lattice: n x n quads a face, wound outwards.
	/// </summary>
	private static Mesh CreateLatticeCube(int n)
	{
		List<Vector3> vertices = new List<Vector3>();
		Dictionary<Vector3, int> indices = new Dictionary<Vector3, int>();
		List<int> triangles = new List<int>();
		Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
		Vector3[] us = { Vector3.up, Vector3.forward, Vector3.forward, Vector3.right, Vector3.right, Vector3.up };
		Vector3[] vs = { Vector3.forward, Vector3.up, Vector3.right, Vector3.forward, Vector3.up, Vector3.right };
		for (int face = 0; face < 6; face++)
		{
			// The corner where u and v start, on the side the normal points to.
			Vector3 origin = Vector3.zero;
			for (int axis = 0; axis < 3; axis++)
			{
				if (normals[face][axis] > 0f)
				{
					origin[axis] = n;
				}
			}

			int[,] grid = new int[n + 1, n + 1];
			for (int i = 0; i <= n; i++)
			{
				for (int j = 0; j <= n; j++)
				{
					Vector3 point = origin + us[face] * i + vs[face] * j;
					int index;
					if (!indices.TryGetValue(point, out index))
					{
						index = vertices.Count;
						indices.Add(point, index);
						vertices.Add(point);
					}

					grid[i, j] = index;
				}
			}

			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < n; j++)
				{
					triangles.AddRange(new[] { grid[i, j], grid[i + 1, j], grid[i + 1, j + 1] });
					triangles.AddRange(new[] { grid[i, j], grid[i + 1, j + 1], grid[i, j + 1] });
				}
			}
		}

		Mesh mesh = new Mesh();
		mesh.name = "Cube" + n;
		mesh.vertices = vertices.ToArray();
		mesh.triangles = triangles.ToArray();
		return mesh;
	}

	[Fact]
	public void ProgMesh_KeepsTheCornersLongestAndMeshOpBuildsReducedColliders()
	{
		Mesh cube = CreateLatticeCube(2);
		Assert.Equal(26, cube.vertexCount);
		ProgMesh progMesh = new ProgMesh();
		progMesh.CalculateProgMesh(cube);
		Assert.True(progMesh.Calculated);
		Assert.Equal(48 * 3, progMesh.FinalTriangles.Length);

		// Face centres and edge middles lie flat and go first: eight vertices left are the corners,
		// and the faces close into the twelve triangles of a box.
		progMesh.UpdateMesh(8);
		Assert.Equal(8, progMesh.RenderNum);
		foreach (Vector3 vertex in progMesh.FinalVertices)
		{
			Assert.True((vertex.x == 0f || vertex.x == 2f) && (vertex.y == 0f || vertex.y == 2f) && (vertex.z == 0f || vertex.z == 2f), vertex.ToString());
		}
		Assert.Equal(12 * 3, progMesh.FinalTriangles.Length);
		progMesh.UpdateMesh(50f);
		Assert.Equal(13, progMesh.RenderNum);
		Assert.All(progMesh.FinalTriangles, index => Assert.InRange(index, 0, 12));

		// More than 255 vertices: the collider gets a mesh reduced to 255 plus a share of 4245.
		PlayerLoop.Reset();
		GameObject large = new GameObject("Large");
		large.AddComponent<MeshFilter>().mesh = CreateLatticeCube(8);
		GameObject small = new GameObject("Small");
		small.AddComponent<MeshFilter>().mesh = cube;
		MeshOp.AddReducedMeshColliders(new[] { large, small }, "progmesh");
		Mesh collider = large.GetComponent<MeshCollider>().sharedMesh;
		Assert.Equal(255 + (int)(4245 * (386 / 65000f)), collider.vertexCount);
		Assert.Equal("_CM_Cube8", collider.name);
		Assert.Equal(26, small.GetComponent<MeshCollider>().sharedMesh.vertexCount);
	}

	[Fact]
	public void MeshBuilder_BatchesByMaterialAndBezierCurveGivesItsPoints()
	{
		PlayerLoop.Reset();
		AGEmeshBuilder builder = new GameObject("Builder").AddComponent<AGEmeshBuilder>();
		Material model = new Material(Shader.Find("Diffuse"));
		Material atlas = new Material(model);
		builder.Init(model);
		builder.BeginRender(atlas);
		builder.CheckMaterialSwitch(atlas);
		Assert.Equal(2, builder.RenderCount);
		Texture2D texture = new Texture2D(4, 4);
		Material dynamic = builder.RegisterDynamicTexture(texture);
		Assert.Same(dynamic, builder.RegisterDynamicTexture(texture));
		Assert.Same(texture, dynamic.mainTexture);
		builder.CheckMaterialSwitch(dynamic);
		Assert.Equal(3, builder.RenderCount);
		Assert.Equal(1, builder.DynamicMaterialCount);
		builder.ReleaseAllDynamicTextures();
		Assert.Equal(0, builder.DynamicMaterialCount);

		BezierCurve bezier = new BezierCurve(new[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 2f, 0f), new Vector3(2f, 0f, 0f) }, 0.01f, 20f, 1f);
		Assert.Equal(new Vector3(1f, 1f, 0f), bezier.GetPointAtTime(0.5f));
		Assert.Equal(new Vector3(2f, 0f, 0f), bezier.GetPointAtTime(1f));

		BezierCurve line = new BezierCurve(new[] { Vector3.zero, new Vector3(10f, 0f, 0f) }, 0.1f, 20f, 1f);
		line.BuildCurve();
		Vector3 position;
		Quaternion rotation;
		line.GetCurvePositionAndRotation(3f, out position, out rotation);
		Assert.Equal(3f, position.x, 3);
		Assert.Equal(0f, position.y, 3);
		// Sampled up to t = 1: the line is 10 long and a point just short of the end lies on it.
		Assert.Equal(10f, line.CurveLength, 3);
		line.GetCurvePositionAndRotation(9.5f, out position, out rotation);
		Assert.Equal(9.5f, position.x, 3);
	}
}
