/*
 * Finds components by walking a transform hierarchy: upward for the first holder of a type,
 * starting at the given object, or downward level by level to gather every component in a
 * repeatable order. At each level each parent's children are sorted by name and each transform's
 * components by type name, with FixedJoints further ordered by connected body name. For hashing,
 * network view components are skipped and any tie found while sorting empties the result, since
 * tied items could come out in either order. The comparers report ties through two static fields
 * reset at the start of each gather.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class ComponentEx : MonoBehaviour
{
    public static Component FindInParents(GameObject go, Type type)
    {
        // The loop includes go itself and ends after the root, whose parent is null.
        for (Transform t = go.transform; t; t = t.parent)
        {
            Component component = t.GetComponent(type);
            if (component) return component;
        }
        return null;
    }

    public static T FindInParents<T> (GameObject go) where T : Component
    {
        for (Transform t = go.transform; t; t = t.parent)
        {
            T component = t.GetComponent<T>();
            if (component) return component;
        }
        return null;
    }

    static string componentComparisonOwner = string.Empty;
    static bool zeroComparison = false;

    public static T[] GetSortedComponentsInChildren<T>(GameObject go, bool forHash) where T : Component
    {
        List<T> list = new List<T>();

        if (go)
        {
            // Reset per call, since the comparers only ever set it to true.
            zeroComparison = false;
            componentComparisonOwner = go.name;
            List<Transform> parents = new List<Transform>();
            parents.Add(go.transform);

            // For a root with children "B" and "A", the root's components come first, then A's,
            // then B's, then A's children before B's children.
            while (parents.Count > 0)
            {
                List<Transform> newSortedParents = new List<Transform>();

                foreach (Transform existingTransform in parents)
                {
                    T[] components = existingTransform.GetComponents<T>();
                    if (forHash)
                    {
                        List<T> list2 = new List<T>();
                        foreach (T component in components)
                        {
                            Type t = component.GetType();
                            // Only these exact types are dropped, not subclasses.
                            if (t == typeof(NetworkView) || t == typeof(NetworkViewEx)) continue;
                            list2.Add(component);
                        }
                        components = list2.ToArray();
                    }

                    Array.Sort(components, ComponentComparison);
                    foreach (T component in components)
                    {
                        list.Add(component);
                    }
                    List<Transform> childs = new List<Transform>();

                    foreach (Transform child in existingTransform)
                    {
                        childs.Add(child);
                    }

                    childs.Sort(TransformComparison);
                    newSortedParents.AddRange(childs);
                }

                parents = newSortedParents;
            }

            if (zeroComparison && forHash)
            {
                DebugEx.LogWarning("A comparison has returned zero in: " + go.name);
                list.Clear();
            }
        }
        else
            DebugEx.LogError("GameObject paramenter is null");

        return list.ToArray();
    }

    static int ComponentComparison(Component c1, Component c2)
    {
        // The reference check returns 0 without flagging a tie, since sorting may compare an
        // element with itself; nulls sort after non-null components.
        if (c1 == c2)
            return 0;

        if (c1 == null && c2 == null)
            return 0;

        if (c1 == null)
            return 1;

        if (c2 == null)
            return -1;

        int result = c1.GetType().Name.CompareTo(c2.GetType().Name);

        if (result == 0)
        {
            // If we have multiple FixedJoints, we can use connectedBody
            FixedJoint fj1 = c1 as FixedJoint;
            FixedJoint fj2 = c2 as FixedJoint;

            if (fj1 && fj2)
            {
                // A joint with no connected body sorts after one that has a body.
                if (fj1.connectedBody == null && fj2.connectedBody != null)
                    return 1;
                else if (fj1.connectedBody != null && fj2.connectedBody == null)
                    return -1;
                else if (fj1.connectedBody != null && fj2.connectedBody != null)
                {
                    int result2 = fj1.connectedBody.name.CompareTo(fj2.connectedBody.name);

                    if (result2 != 0)
                        return result2;
                }
            }

            DebugEx.LogWarning("ComponentComparison is zero in go: " + componentComparisonOwner + " name: " + c1.name + " type: " + c1.GetType().Name);
            // Also reached when two joints' bodies share a name or both are null.
            zeroComparison = true;
        }

        return result;
    }

    static int TransformComparison(Transform t1, Transform t2)
    {
        if (t1 == t2)
            return 0;

        // Equal child names flag a tie and log with the transform as context.
        int result = t1.name.CompareTo(t2.name);

        if (result == 0)
        {
            DebugEx.LogWarning("TransformComparison is zero in go: " + componentComparisonOwner + " name: " + t1.name, t1);
            zeroComparison = true;
        }

        return result;
    }
}
