using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Leaves a trail behind a moving part, such as a weapon's blade. The mesh that its MeshFilter has
/// at start is read as a line of points (the edge of the blade); while the component is enabled it
/// remembers where those points were each time the part has moved at least minDistance, for `time`
/// seconds, and the MeshFilter shows the band that joins them. Weapon enables it while a swing's
/// trail runs; disabled, the trail is dropped.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public class ExtrudedMeshTrail : MonoBehaviour
{
	public float time = 0.5f;
	public float minDistance = 0.1f;

	class Section
	{
		public Vector3 position;
		public Vector3[] points;
		public float time;
	}

	private List<Section> sections = new List<Section>();
	private Vector3[] sourcePoints;
	private Mesh trailMesh;
	private MeshFilter meshFilter;

	void Awake()
	{
		meshFilter = GetComponent<MeshFilter>();
		Mesh sourceMesh = meshFilter.sharedMesh;
		sourcePoints = sourceMesh ? sourceMesh.vertices : new Vector3[0];
		trailMesh = new Mesh();
		trailMesh.name = "Trail";
		meshFilter.sharedMesh = trailMesh;
	}

	void OnDisable()
	{
		sections.Clear();
		if (trailMesh)
		{
			trailMesh.Clear();
		}
	}

	void LateUpdate()
	{
		float now = Time.time;
		while (sections.Count > 0 && now > sections[sections.Count - 1].time + time)
		{
			sections.RemoveAt(sections.Count - 1);
		}
		// The newest section is first.
		if (sections.Count == 0 || (sections[0].position - transform.position).sqrMagnitude >= minDistance * minDistance)
		{
			Section section = new Section();
			section.position = transform.position;
			section.time = now;
			section.points = new Vector3[sourcePoints.Length];
			for (int i = 0; i < sourcePoints.Length; i++)
			{
				section.points[i] = transform.TransformPoint(sourcePoints[i]);
			}
			sections.Insert(0, section);
		}
		BuildMesh();
	}

	void BuildMesh()
	{
		trailMesh.Clear();
		int count = sourcePoints.Length;
		if (sections.Count < 2 || count < 2)
		{
			return;
		}
		Vector3[] vertices = new Vector3[sections.Count * count];
		Vector2[] uv = new Vector2[vertices.Length];
		for (int s = 0; s < sections.Count; s++)
		{
			for (int i = 0; i < count; i++)
			{
				// The mesh is drawn by this transform, so the remembered world points are brought
				// back into its space.
				vertices[s * count + i] = transform.InverseTransformPoint(sections[s].points[i]);
				uv[s * count + i] = new Vector2((float)s / (sections.Count - 1), (float)i / (count - 1));
			}
		}
		int[] triangles = new int[(sections.Count - 1) * (count - 1) * 6];
		int t = 0;
		for (int s = 0; s < sections.Count - 1; s++)
		{
			for (int i = 0; i < count - 1; i++)
			{
				int a = s * count + i;
				int b = a + count;
				triangles[t++] = a;
				triangles[t++] = b;
				triangles[t++] = a + 1;
				triangles[t++] = a + 1;
				triangles[t++] = b;
				triangles[t++] = b + 1;
			}
		}
		trailMesh.vertices = vertices;
		trailMesh.uv = uv;
		trailMesh.triangles = triangles;
		trailMesh.RecalculateNormals();
		trailMesh.RecalculateBounds();
	}
}
