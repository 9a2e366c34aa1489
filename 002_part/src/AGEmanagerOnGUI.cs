/*
 * Forwards every UnityGUI event to the AGEmanager on this object.
 */
using UnityEngine;

[ExecuteInEditMode]
public class AGEmanagerOnGUI : MonoBehaviour
{
    public void OnGUI()
    {
        GetComponent<AGEmanager>().UpdateEditorGUI();
    }
}
