using UnityEngine;

[AddComponentMenu("Atmo/Instantiater")]
public class Instantiater : MonoBehaviour
{
    public string resourceName = string.Empty;

    public string boneName;

    bool applied = false;
    /// <summary>
    /// Runs once per component; later calls from Apply or Awake do nothing.
    /// </summary>
    void DoInstantiate(Transform where) // also does search for bone names if needed
    {
        if (applied)
            return;

        where = FindBone(where);

        GameObject go = AtmoResources.Get(resourceName);
        if (go == null)
        {
            // Under WebCC, missing gender sound resources are skipped silently instead of logged.
            if (WebCC.IsActive)
                if (resourceName == "ci_gender_male_sounds" || resourceName == "ci_gender_female_sounds")
                    return; // CC doesn't have sounds (memory leaks). SOunds are only for dialogs (where we lose control of the pieces of audio)

            DebugEx.LogError("Resource not found to instantiate: " + resourceName);
            return;
        }

        GameObject instance = (GameObject)Instantiate(go, where.position, where.rotation);
        instance.transform.parent = where;

        applied = true;
    }
    /// <summary>
    /// Creates the resources of every Instantiater in the hierarchy, including inactive ones, each
    /// under its bone relative to the root.
    /// </summary>
    public static void Apply(GameObject go)   // for NetInstantiate
    {
        if (go == null)
        {
            DebugEx.LogError("Cannot instantiate on a null reference");
            return;
        }

        // ~works with the recursively created GO prefabs
        // because we don't support inheriting
        foreach (Instantiater i in go.GetComponentsInChildren<Instantiater>(true))
            i.DoInstantiate(go.transform);
    }

    private void Awake()
    {
        DoInstantiate(transform);
    }

    Transform FindBone(Transform root) // adheres the root if no bone is specified
    {
        if (string.IsNullOrEmpty(boneName))
            return root;

        Transform bone = root.FindInChildren(boneName);
        // A missing bone falls back to the root rather than failing.
        return bone ? bone : root;
    }
}
