/*
 * A Unity component that holds one public integer field, axis, and has no behaviour.
 */
using UnityEngine;

public class GizmoHandle : MonoBehaviour
{
    public int axis;
    public GizmoHandle() {}
}
