using UnityEngine;

/// <summary>
/// A flat disc in one colour, used for the planet core and the sky rings.
/// </summary>
public class PlanetMesh : MonoBehaviour {
  /// <summary>
  /// Builds a disc of the given radius from segments wedges around a centre vertex.
  /// </summary>
  public void Create(float radius, int segments, Color colour) {
    Vector3[] vertices = new Vector3[segments + 1];
    Color[] colours = new Color[segments + 1];
    int[] triangles = new int[segments * 3];
    colours[0] = colour;
    for (int i = 0; i < segments; i++) {
      float a = 2 * Mathf.PI * i / segments;
      vertices[i + 1] = new Vector3(radius * Mathf.Sin(a), radius * Mathf.Cos(a), 0);
      colours[i + 1] = colour;
      triangles[i * 3] = 0;
      triangles[i * 3 + 1] = i + 1;
      triangles[i * 3 + 2] = (i + 1) % segments + 1;
    }

    Mesh mesh = new Mesh();
    mesh.vertices = vertices;
    mesh.triangles = triangles;
    mesh.colors = colours;
    GetComponent<MeshFilter>().mesh = mesh;
  }
}
