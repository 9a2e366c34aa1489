using System.IO;
using UnityEngine;

/// <summary>
/// Writes the meshes and textures of a project into its folders: a mesh as a binary file (its
/// vertices, normals, UVs and triangle indices, each preceded by its count), a texture
/// as a PNG.
/// </summary>
public static class ProjectModelSave
{
	#region Methods

	public static void WriteMesh(Mesh mesh, string path)
	{
		Vector3[] vertices = mesh.vertices;
		Vector3[] normals = mesh.normals;
		Vector2[] uvs = mesh.uv;
		int[] triangles = mesh.triangles;
		using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
		{
			writer.Write(vertices.Length);
			for (int index = 0; index < vertices.Length; index++)
			{
				ProjectModelSave.Write(writer, vertices[index]);
			}

			writer.Write(normals.Length);
			for (int index = 0; index < normals.Length; index++)
			{
				ProjectModelSave.Write(writer, normals[index]);
			}

			writer.Write(uvs.Length);
			for (int index = 0; index < uvs.Length; index++)
			{
				writer.Write(uvs[index].x);
				writer.Write(uvs[index].y);
			}

			writer.Write(triangles.Length);
			for (int index = 0; index < triangles.Length; index++)
			{
				writer.Write(triangles[index]);
			}
		}
	}

	public static void WriteTexture(Texture2D texture, string path)
	{
		File.WriteAllBytes(path, texture.EncodeToPNG());
	}

	private static void Write(BinaryWriter writer, Vector3 vector)
	{
		writer.Write(vector.x);
		writer.Write(vector.y);
		writer.Write(vector.z);
	}

	#endregion
}
