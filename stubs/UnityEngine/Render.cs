// Stand-in for Unity's rendering side: meshes with bounds, filters and renderers that hold them,
// materials, sprites, and cameras. Nothing is drawn.
namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class Material : Object
    {
    }

    public class Sprite : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main { get { return FindFirstObjectByType<Camera>(); } }
    }
}
