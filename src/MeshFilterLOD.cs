/*
 * Before each render, picks a mesh from the array by distance to the main camera. The component is
 * disabled while invisible or when the array is empty.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[AddComponentMenu("Atmo/MeshFilterLOD")]
public class MeshFilterLOD : MonoBehaviour {

    public Mesh[] meshes;
    public static float distanceFactor = 0.2f;

	public MeshFilter meshFilter { get { return (MeshFilter)GetComponent(typeof(MeshFilter)); } }

    void Start() {
        enabled = meshes.Length > 0;
    }

    void OnWillRenderObject(){
        if(meshes.Length > 0){
            int lod = 0;
            if(Camera.main){
                float distance = Vector3.Distance(Camera.main.transform.position, transform.position);
                // The index grows with the square root of the distance: at 100 units, 10 × 0.2
                // gives index 2, clamped to the last mesh.
                lod = (int)Mathf.Clamp(Mathf.Sqrt(distance)*distanceFactor, 0, meshes.Length - 1);
            }
            meshFilter.sharedMesh = meshes[lod];
        }else{
            enabled = false;
        }
    }

    public void OnBecameVisible(){
        enabled = meshes.Length > 0;
    }

    public void OnBecameInvisible(){
        enabled = false;
    }
}
