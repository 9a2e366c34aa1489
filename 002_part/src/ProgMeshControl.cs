/*
 * Lets a user reduce the detail of the attached mesh at runtime. Start builds a ProgMesh from the
 * MeshFilter's mesh. The draggable window shows a 0–100 slider while no calculation is running,
 * and changing it sets alteredMesh. Update applies the new ratio only once ProgMesh reports it is
 * calculated and not busy, writing the result back into the same mesh. A button adds a collider
 * that uses the current mesh.
 */
using System;
using System.Globalization;
using UnityEngine;

public class ProgMeshControl : MonoBehaviour
{
  private const int DialogueWidth = 350;
  private const int DialogueHeight = 150;
  private const int Dialoguex = 100;
  private const int Dialoguey = 100;

  private ProgMesh progMesh;
  private Mesh mesh;
  private MeshFilter msf;
  private Mesh originalMesh;
  private float ratio = 100.0f;
  private float oldratio = 100.0f;
  private Rect dialogueBox;
  private bool alteredMesh = false;

  public GUISkin FileIoSkin;

  public void UpdateMesh()
  {
    progMesh.UpdateMesh (ratio);
    // Clear empties the mesh before the new arrays are assigned, so the triangles never refer to
    // vertices that no longer exist.
    mesh.Clear ();
    mesh.vertices = progMesh.FinalVertices;
    mesh.normals = progMesh.FinalNormals;
    mesh.triangles = progMesh.FinalTriangles;
    GetComponent<MeshFilter> ().mesh = mesh;
  }

  private void Init()
  {
    oldratio = ratio;
    progMesh = new ProgMesh ();
    mesh = GetComponent<MeshFilter> ().mesh;
    progMesh.CalculateProgMesh (mesh);
  }

  private void Start()
  {
    dialogueBox = new Rect (Dialoguex, Dialoguey, DialogueWidth, DialogueHeight);
    Init ();
  }

  /// <summary>
  /// Deferring to Update means several slider changes between frames cause only one rebuild.
  /// </summary>
  private void Update () {
    if (progMesh.Calculated && !progMesh.Calculating && alteredMesh)
    {
      UpdateMesh();
      alteredMesh = false;
    }
  }

  private void OnGUI()
  {
    // GUI.Window returns the dragged rectangle, so storing it keeps the window where the user
    // moved it.
    dialogueBox = GUI.Window(0, dialogueBox, Display, "");
  }
  
  private void Display(int windowID)
  {
    GUILayout.BeginArea (new Rect (10, 10, 330, 130));
    GUI.Label (new Rect (0, 0, 200, 25), progMesh.RenderNum.ToString(CultureInfo.InvariantCulture));
    if (!progMesh.Calculating)
    {
      ratio = GUI.HorizontalSlider (new Rect (50, 15, 300, 45), ratio, 0.0f, 100.0f);
      if (Math.Abs(oldratio - ratio) > float.Epsilon)
      {
        oldratio = ratio;
        alteredMesh = true;
      }
    }
    if (GUI.Button(new Rect(0,60,100,40),"Add Collider"))
    {
      gameObject.AddComponent<MeshCollider>();
      // Each press calls AddComponent again, but GetComponent returns the first MeshCollider
      // found.
      GetComponent<MeshCollider>().sharedMesh = GetComponent<MeshFilter>().mesh;
    }
    
    GUILayout.EndArea ();
    // Make the window draggable
    GUI.DragWindow();
  }
}
