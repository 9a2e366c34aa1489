/*
 * Turns parsed mesh data into Unity meshes. Positions, UVs and normals go into shared lists, while
 * faces are grouped into objects and named groups. The Push methods add to the current object and
 * current group, dropping empty groups and faceless objects as new ones begin. ResolveLimit can
 * split oversized objects into one object per group, and Check reports whether any object is still
 * too large. PopulateMeshes then fills one GameObject per object, turning each group into a
 * submesh with its own material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GeometryBuffer
{
    /// <summary>
    /// ResolveLimit replaces this list with a new one, so a reference taken to the old list will
    /// not show the split objects.
    /// </summary>
    public List<ObjectData> Objects;
    /// <summary>
    /// Shared by all objects; the indices in each FaceIndices are used directly as zero-based
    /// positions in these three lists.
    /// </summary>
    public List<Vector3> Vertices;
    public List<Vector2> Uvs;
    public List<Vector3> Normals;
    /// <summary>
    /// Set by PushMaterialGroup when a group is visited again and never cleared; it makes
    /// PopulateMeshes rebuild each object's AllFaces in group order.
    /// </summary>
    private bool reorderfaces = false;

    public GeometryBuffer()
    {
        Objects = new List<ObjectData>();
        // Faces pushed before any object or group is declared land here; PushObject removes the
        // default object if it ends with no faces, and PopulateMeshes never renames a GameObject
        // after this name.
        var defaultObject = new ObjectData {Name = "_spc_default"};
        current = defaultObject;
        Objects.Add(defaultObject);

        var defaultGroup = new GroupData {Name = "_spc_default", MaterialName = "_spc_default"};
        currentGroupData = defaultGroup;
        defaultObject.Groups.Add(defaultGroup);
        
        Vertices = new List<Vector3>();
        Uvs = new List<Vector2>();
        Normals = new List<Vector3>();
    }
    

    #region Nested type: ObjectData

    

    public class ObjectData
    {
        public ObjectData()
        {
            Groups = new List<GroupData>();
            AllFaces = new List<FaceIndices>();
        }

        public string Name;
        public List<GroupData> Groups;
        /// <summary>
        /// Holds the same FaceIndices entries as the groups, in the order they were pushed.
        /// </summary>
        public List<FaceIndices> AllFaces;

    }

    #endregion

    #region Nested type: groupData

    public class GroupData
    {
        public GroupData()
        {
            Faces = new List<FaceIndices>();
        }

        public string Name;
        public string MaterialName;
        public List<FaceIndices> Faces;

        public bool Empty
        {
            get { return Faces.Count == 0; }
        }
    }

    #endregion

    #region Properties
    public int NumObjects
    {
        get { return Objects.Count; }
    }

    public bool IsEmpty
    {
        get { return Vertices.Count == 0; }
    }

    public bool HasUVs
    {
        get { return Uvs.Count > 0; }
    }

    public bool HasNormals
    {
        get { return Normals.Count > 0; }
    }

    #endregion

    #region Push(...)

    /// <summary>
    /// Every Push method writes through these two references, which the constructor and PushObject
    /// set.
    /// </summary>
    ObjectData current;
    GroupData currentGroupData;

    /// <summary>
    /// An empty current group is discarded and the previous object is dropped when it has no faces,
    /// so an object declared with no faces leaves no entry.
    /// </summary>
    public void PushObject(string name)
    {

        if (currentGroupData.Empty)
        {
            current.Groups.Remove(currentGroupData);
        }

        if (current.AllFaces.Count == 0)
        {
            Objects.Remove(current);
        }

        // The new object gets its own default group at once, so PushFace works before any group is
        // named.
        var od = new ObjectData { Name = name };
        Objects.Add(od);

        var defaultGroup = new GroupData { Name = "_spc_default", MaterialName = "_spc_default" };
        od.Groups.Add(defaultGroup);
        currentGroupData = defaultGroup;
        current = od;
    }

    public void PushGroup(string name)
    {

        // Dropping the outgoing group when it is empty means several group declarations in a row
        // leave only the last one.
        if (currentGroupData.Empty)
        {
            current.Groups.Remove(currentGroupData);
        }

        // The group keeps the default material until PushMaterialGroup renames it.
        var cg = new GroupData { Name = name, MaterialName = "_spc_default" };
        currentGroupData = cg;
        current.Groups.Add(cg);
    }

    public void PushMaterialGroup(string name)
    {
		bool found = false;
    	// Matches on group name, not material name, and does not break, so if two groups share a
    	// name the last one becomes current. A revisit means later faces of that group follow
    	// other groups' faces in AllFaces, so reorderfaces is raised.
    	foreach (var g in current.Groups) {
			if (g.Name == name) {
				currentGroupData = g;
				currentGroupData.MaterialName = name;
				found = true;
				reorderfaces = true;
			}
		}
        if (found) {
			return;
		}
		
		// Only reached when no group of that name exists, so a group that is reused is never
		// removed here.
		if (currentGroupData.Empty)
        {
            current.Groups.Remove(currentGroupData);
        }

        var cg = new GroupData { Name = name, MaterialName = name };
        currentGroupData = cg;
        current.Groups.Add(cg);
    }
	
	public string[] ReturnMaterialNames() {
		// The first pass sizes the array and the second fills it. There is one entry per group
		// across all objects, duplicates kept, e.g. groups A, B in one object and A in another
		// give {A, B, A}.
		var count = 0;
		foreach (var od in Objects)
        {
			count += od.Groups.Count;
		}
		var materialnames = new string[count];
		count = 0;
		foreach (var od in Objects)
        {
			foreach (var g in od.Groups) {
				materialnames[count] = g.MaterialName;
				count++;
			}
		}
		return materialnames;
	}

    public void PushVertex(Vector3 v)
    {
        
        Vertices.Add(v);
    }

    public void PushUV(Vector2 v)
    {
        Uvs.Add(v);
    }

    public void PushNormal(Vector3 v)
    {
        Normals.Add(v);
    }

    public void PushFace(FaceIndices f)
    {
        // The same entry goes into both lists, so a group's Faces and the object's AllFaces share
        // references.
        currentGroupData.Faces.Add(f);
        current.AllFaces.Add(f);
    }

    #endregion

    #region misc methods

    /// <summary>
    /// Returns true and replaces Objects when every oversized object can be split. Returns false
    /// and leaves Objects unchanged when a group in an oversized object is too big by itself.
    /// </summary>
    public bool ResolveLimit()
    {
        var clist = new List<ObjectData>();
        var allGroupsFit = true;
        var success = false;
        foreach (var od in Objects)
        {
            if (od.AllFaces.Count > 65000)
            {
                foreach (var gd in od.Groups)
                {
                    if (gd.Faces.Count > 65000)
                    {
                        allGroupsFit = false;
                        Diagnostics.Log("Group with more than 65000 Verts");
                    }
                }
                if (allGroupsFit)
                {
                    Diagnostics.Log("Trying to Resolve");
                    // Each group becomes its own object and reuses the group's face list, e.g. a
                    // 70000-face object with groups of 40000 and 30000 faces becomes two objects.
                    foreach (var gd in od.Groups)
                    {
                        var y = new ObjectData()
                        {
                            Name = gd.Name,
                            AllFaces = gd.Faces,
                        };
                        y.Groups.Add(gd);
                        clist.Add(y);
                    }
                }
                else
                {
                    // allGroupsFit is now false, so the partly built clist is thrown away below.
                    break;
                }
            }
            else
            {
                clist.Add(od);
            }
        }
        if (allGroupsFit)
        {
            Objects = clist;
            success = true;
        }
        return success;
    }

    public bool Check(bool autoResolveVLimit, bool debugOut)
    {
          var contextOk = true;
         
          if (debugOut)
          {
              Diagnostics.Log("OBJ has " + Objects.Count + " object(s)");
              Diagnostics.Log("OBJ has " + Vertices.Count + " vertice(s)");
              Diagnostics.Log("OBJ has " + Uvs.Count + " uv(s)");
              Diagnostics.Log("OBJ has " + Normals.Count + " normal(s)");  
          }
          
          foreach (var od in Objects)
          {
              if (debugOut)
              {
              Diagnostics.Log(od.Name + " has " + od.Groups.Count + " group(s)" + od.AllFaces.Count + "faces");
              }
              // A stricter limit than ResolveLimit's 65000. An object with 64500 faces passes
              // ResolveLimit untouched but still makes Check return false.
              if (od.AllFaces.Count >= 64000)
              {
                  contextOk = false;
              }
              foreach (var gd in od.Groups)
              {
                  if (debugOut)
                  {
                  Diagnostics.Log(od.Name + "/" + gd.Name + " has " + gd.Faces.Count + " faces(s)");
                  }
              }
          }
          return contextOk;
    }
    

    /// <summary>
    /// Fills gs[i] from Objects[i], so callers must create exactly NumObjects GameObjects, each
    /// with a MeshFilter and renderer. A count mismatch returns without changing anything.
    /// </summary>
    public void PopulateMeshes(GameObject[] gs, Dictionary<string, Material> mats)
    {
        if (gs.Length != NumObjects)
        {
            return;
        }

        for (var i = 0; i < gs.Length; i++)
        {
            var od = Objects[i];
            // Submesh triangle ranges below assume AllFaces is the concatenation of the groups'
            // faces in group order. Without a revisit, faces are only ever pushed to the newest
            // group, so push order already matches.
            if (reorderfaces) {
              od.AllFaces = new List<FaceIndices>();
				foreach (var gr in od.Groups) {
					    foreach (var fi in gr.Faces) {
							od.AllFaces.Add(fi);
					    }
				}
			}

            // Names are copied when there are several GameObjects, or when a single GameObject
            // carries the "_spc_rename_" marker name.
            if (od.Name != "_spc_default" && gs.Length != 1)
            {
                gs[i].name = od.Name;
            }

            if (od.Name != "_spc_default" && gs.Length == 1 && gs[0].name == "_spc_rename_")
            {
                gs[i].name = od.Name;
            }

            // Each face entry becomes its own mesh vertex, with no sharing, so triangle indices
            // are simply consecutive positions in this array.
            var vertices = new Vector3[od.AllFaces.Count];
            var uvs = new Vector2[od.AllFaces.Count];
            var normals = new Vector3[od.AllFaces.Count];

            var index = 0;
            foreach (var f in od.AllFaces)
            {
                vertices[index] = Vertices[f.VertexIndex];
                // HasUVs and HasNormals look at the whole buffer, so once any UV exists, every
                // face entry's VertexTexture is used as an index.
                if (HasUVs)
                {
                    uvs[index] = Uvs[f.VertexTexture];
                }
                if (HasNormals)
                {
                    normals[index] = Normals[f.VertexNormal];
                }
                index++;
            }

            var m = (gs[i].GetComponent(typeof(MeshFilter)) as MeshFilter).mesh;
            m.vertices = vertices;
            if (HasUVs)
            {
                m.uv = uvs;
            }
            if (HasNormals)
            {
                m.normals = normals;
            }
            var succesTangents = false;

			if (od.Groups.Count == 1)
			{
				var gr = od.Groups[0];

				// One group covers every unrolled vertex, so the triangles are 0..n-1. The
				// Dictionary indexer throws KeyNotFoundException if the material name is not in
				// mats.
				var triangles = new int[gr.Faces.Count];
				for (var j = 0; j < triangles.Length; j++)
				{
					triangles[j] = j;
				}

				m.triangles = triangles;
			  
				gs[i].renderer.material = mats[gr.MaterialName];
				gs[i].renderer.material.name = gr.MaterialName;
			  
				if (mats[gr.MaterialName].shader.name.Contains("Cyrotor "))
				{
					succesTangents = true;
				}
			}
			else
			{
				var submeshCount = od.Groups.Count;
				var materials = new Material[submeshCount];
				m.subMeshCount = submeshCount;
        
				// currentGroup carries the running offset into the unrolled vertices. With groups
				// of 3 and 6 faces, submesh 0 gets 0,1,2 and submesh 1 gets 3..8.
				var currentGroup = 0;
				for (var j = 0; j < submeshCount; j++)
				{
					materials[j] = mats[od.Groups[j].MaterialName];
					materials[j].name = od.Groups[j].MaterialName;
					var triangles = new int[od.Groups[j].Faces.Count];
					var count = od.Groups[j].Faces.Count + currentGroup;
					

					var p = 0;
					while (currentGroup < count)
					{
						triangles[p] = currentGroup;

						currentGroup++;
						p++;
					}

					m.SetTriangles(triangles, j);
					
					if (materials[j].shader.name.Contains("Cyrotor"))
						{
							succesTangents = true;
						}
				}
      
				gs[i].renderer.materials = materials;
			}

            // Without imported normals Unity derives them from the triangles; because no vertices
            // are shared, this gives flat per-face shading.
            if (!HasNormals)
			{
				m.RecalculateNormals();
			}

            if (succesTangents)
            {
            }
        }
    }

    /// <summary>
    /// Builds per-vertex tangents from triangle positions and UVs. It needs mesh.uv and
    /// mesh.normals to be as long as mesh.vertices, and a triangle list whose length is a multiple
    /// of 3.
    /// </summary>
    public void TangentSolver(Mesh mesh)
    {
        var tan1 = new Vector3[mesh.vertices.Length];
        var tan2 = new Vector3[mesh.vertices.Length];
        var tangents = new Vector4[mesh.vertices.Length];

        for (var i = 0; i < mesh.triangles.Length; i += 3)
        {
            var i1 = mesh.triangles[i + 0];
            var i2 = mesh.triangles[i + 1];
            var i3 = mesh.triangles[i + 2];
            
            var v1 = mesh.vertices[i1];
            var v2 = mesh.vertices[i2];
            var v3 = mesh.vertices[i3];

            var w1 = mesh.uv[i1];
            var w2 = mesh.uv[i2];
            var w3 = mesh.uv[i3];

            var x1 = v2.x - v1.x;
            var x2 = v3.x - v1.x;
            var y1 = v2.y - v1.y;
            var y2 = v3.y - v1.y;
            var z1 = v2.z - v1.z;
            var z2 = v3.z - v1.z;

            var s1 = w2.x - w1.x;
            var s2 = w3.x - w1.x;
            var t1 = w2.y - w1.y;
            var t2 = w3.y - w1.y;

            // r is the determinant of the UV edge matrix. When it is near zero the UVs are
            // degenerate, val becomes 0, and the triangle adds nothing to its vertices.
            var r = s1 * t2 - s2 * t1;

            var val = Math.Abs(r) < float.Epsilon ? 0.0f : 1.0f / r;
            var sdir = new Vector3((t2 * x1 - t1 * x2) * val, (t2 * y1 - t1 * y2) * val,
                                    (t2 * z1 - t1 * z2) * val);
            var tdir = new Vector3((s1 * x2 - s2 * x1) * val, (s1 * y2 - s2 * y1) * val,
                                    (s1 * z2 - s2 * z1) * val);

            
            // Contributions add up across every triangle that uses a vertex, averaging the
            // directions before they are normalized.
            tan1[i1] += sdir;
            tan1[i2] += sdir;
            tan1[i3] += sdir;

            tan2[i1] += tdir;
            tan2[i2] += tdir;
            tan2[i3] += tdir;
        }


        for (var a = 0; a < tan1.Length; a++)
        {
            var n = mesh.normals[a];
            var t = tan1[a];

            // Makes the tangent unit length and perpendicular to the normal. w records whether the
            // bitangent built from the cross product agrees with the accumulated UV t direction
            // (+1) or opposes it (-1).
            Vector3.OrthoNormalize(ref n, ref t);
            tangents[a].x = t.x;
            tangents[a].y = t.y;
            tangents[a].z = t.z;

            // calculate handedness
            tangents[a].w = (Vector3.Dot(Vector3.Cross(n, t), tan2[a]) < 0.0f) ? -1.0f : 1.0f;
        }

        mesh.tangents = tangents;
    }
   
    #endregion
}
