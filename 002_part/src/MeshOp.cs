/*
 * Adds MeshCollider components to a set of GameObjects. Only the "progmesh" method does anything.
 * Meshes over 255 vertices get a reduced copy from ProgMesh as their collider, smaller meshes
 * reuse their render mesh, and objects with no MeshFilter or mesh are logged.
 */
using UnityEngine;

public class MeshOp : MonoBehaviour {

  #region Colliders


  public static void AddReducedMeshColliders(GameObject[] gs, string method)
  {
    switch (method)
    {
      case "progmesh":
        for (var i = 0; i < gs.Length; i++)
        {
          if (gs[i].GetComponent<MeshFilter>() != null && gs[i].GetComponent<MeshFilter>().mesh != null)
          {
            var merge = gs[i].GetComponent<MeshFilter>().mesh;
            var newname = "_CM_" + merge.name;
            if (merge.vertices.Length > 255)
            {
              var pmesh = new ProgMesh();
              pmesh.CalculateProgMesh(merge);
              // The target grows linearly from 255 toward 4500 as the vertex count nears 65000.
              // For example, 13000 vertices gives 255 + 4245 × 0.2 = 1104.
              var destvert = Mathf.FloorToInt(255 + (4500 - 255) * (pmesh.VerticesTotal / 65000f));  // number of vert in percent of 65000
              // Small meshes could get a target above their own count, so it is capped at the
              // total.
              if (destvert > pmesh.VerticesTotal) destvert = pmesh.VerticesTotal;
              pmesh.UpdateMesh(destvert);  // destination number of vert
              // The collider gets a separate Mesh, so the rendered mesh keeps its full detail.
              var z = new Mesh(){vertices = pmesh.FinalVertices,normals=pmesh.FinalNormals,triangles=pmesh.FinalTriangles};
              gs[i].AddComponent<MeshCollider>();
              gs[i].GetComponent<MeshCollider>().sharedMesh = z;
              gs[i].GetComponent<MeshCollider>().sharedMesh.name = newname;
            }
            else
            {
              gs[i].AddComponent<MeshCollider>();
              gs[i].GetComponent<MeshCollider>().sharedMesh = gs[i].GetComponent<MeshFilter>().mesh;
            }
          }
          else
          {
            Diagnostics.LogError("Transform Only :" + gs[i].name);
          }
        }
        break;
    }
  }

  #endregion
}
