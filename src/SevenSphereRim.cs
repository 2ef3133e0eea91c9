using UnityEngine;

namespace GalbeZa
{
    /// <summary>
    /// Draws the sphere as a camera-facing silhouette mesh, rebuilt before every camera renders,
    /// and owns that mesh.
    /// </summary>
    public sealed class SevenSphereRim : MonoBehaviour
    {
        Mesh mesh;
        float radius;
        MeshRenderer surface;
        Vector3[] vertices, unitVertices;

        internal static void Create(Transform parent, float radius, Material material)
        {
            SevenRimGeometry.Build(1f, out float[] rawVertices, out float[] rawColors, out int[] rawTriangles);
            // Raw data is flat, with three floats per vertex and four per colour. It is built at
            // radius 1, so positions are unit directions.
            Vector3[] directions = new Vector3[rawVertices.Length / 3];
            Color[] colors = new Color[directions.Length];
            Vector2[] uv = new Vector2[directions.Length];
            for (int i = 0; i < directions.Length; i++)
            {
                directions[i] = new Vector3(rawVertices[i * 3], rawVertices[i * 3 + 1], rawVertices[i * 3 + 2]);
                colors[i] = new Color(rawColors[i * 4], rawColors[i * 4 + 1], rawColors[i * 4 + 2], rawColors[i * 4 + 3]);
                uv[i] = new Vector2(.5f, .5f);
            }

            // This mesh is deformed to the camera-facing silhouette every frame.
            // Static geometry can be skipped during culling while its transform is
            // temporarily aligned with a camera pass, leaving the sphere invisible.
            Mesh mesh = new Mesh { name = "SevenTranslucentSphereSurface" };
            mesh.MarkDynamic();
            mesh.vertices = directions;
            mesh.colors = colors;
            mesh.uv = uv;
            mesh.triangles = rawTriangles;
            // Pad the otherwise tiny bind-pose bounds so Unity never culls the
            // moved vertices away.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * radius * 2.1f);

            GameObject sphere = new GameObject("SevenAmberSphere");
            sphere.transform.SetParent(parent, false);
            MeshFilter filter = sphere.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer surface = sphere.AddComponent<MeshRenderer>();
            surface.sharedMaterial = material;
            surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            surface.receiveShadows = false;

            SevenSphereRim component = sphere.AddComponent<SevenSphereRim>();
            component.radius = radius;
            component.surface = surface;
            component.mesh = mesh;
            // Kept as the unchanging source, because each pass writes into the separate vertices
            // buffer.
            component.unitVertices = directions;
            component.vertices = new Vector3[directions.Length];
        }

        void OnEnable() { Camera.onPreCull += FaceCamera; }
        void OnDisable() { Camera.onPreCull -= FaceCamera; }
        void OnDestroy()
        {
            // Each instance creates its own mesh in Create, so it is freed here.
            if (mesh) Destroy(mesh);
        }

        void FaceCamera(Camera camera)
        {
            if (!surface) return;
            Vector3 center = transform.parent.position;
            // Orthographic uses the view axis, a unit vector, so distance is 1 there.
            Vector3 normal = camera.orthographic ? -camera.transform.forward : camera.transform.position - center;
            float distance = normal.magnitude;
            // The 0.01 margin keeps distance above radius, so the square root below stays real.
            if (!camera.orthographic && distance <= radius + .01f) // inside the sphere
            {
                surface.enabled = false;
                return;
            }
            surface.enabled = true;
            if (distance <= .001f) return;
            transform.position = center;
            // Local +z now points at the camera, so vertex z runs along the view axis.
            transform.rotation = Quaternion.LookRotation(normal / distance, camera.transform.up);
            // Project the analytic sphere silhouette; equal screen angles, not equal fixed angles.
            float tangent = camera.orthographic ? 1 : Mathf.Sqrt(distance * distance - radius * radius);
            for (int i = 0; i < vertices.Length; i++)
            {
                if (camera.orthographic)
                {
                    vertices[i] = unitVertices[i] * radius;
                    continue;
                }
                float x = unitVertices[i].x, y = unitVertices[i].y;
                float radial = x * x + y * y;
                float surfaceRadius2 = radial * radius * radius;
                // Angular projection of a visible sphere boundary. Near the
                // center this follows its tangent circle for the full-screen
                // glow; far off-center it follows the edge of the sphere body.
                float alongNormal = (distance - radius * Mathf.Sqrt(Mathf.Max(0f, 1 - radial))) / (1 + surfaceRadius2 / (tangent * tangent));
                // With radius 1 and distance 2, tangent is √3. The centre vertex lands at z 1, the
                // near pole, and a rim vertex at (0.866x, 0.866y, 0.5), the tangent point.
                float scale = alongNormal * radius / tangent;
                vertices[i] = new Vector3(x * scale, y * scale, distance - alongNormal);
            }
            mesh.vertices = vertices;
        }
    }
}
