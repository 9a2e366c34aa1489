/// <summary>
/// One corner of a face read from a geometry file: indices into the vertex, UV and normal pools of
/// a GeometryBuffer.
/// </summary>
public struct FaceIndices
{
	public int VertexIndex;
	public int VertexTexture;
	public int VertexNormal;
}
