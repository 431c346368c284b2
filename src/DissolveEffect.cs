/*
 * Feeds elapsed time divided by effectLength into the child mesh's _CurrTime shader value; 2.5 s
 * of 5 gives 0.5, and the value is not clamped.
 */
using UnityEngine;

public class DissolveEffect : MonoBehaviour
{

    public float effectLength = 5f;
    float startTime;

    void Start()
    {
        startTime = Time.time;
    }

    void Update()
    {
        MeshRenderer mesh = GetComponentInChildren<MeshRenderer>();

        if (mesh != null)
        {
            mesh.material.SetFloat("_CurrTime", ((Time.time - startTime) / effectLength));
        }
    }
}
