/*
 * Marker layout node; it adds nothing to LayoutNode's default loading.
 */
using UnityEngine;

public class LayoutNode_Selector : LayoutNode
{
}
