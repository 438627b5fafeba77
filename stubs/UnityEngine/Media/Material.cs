// Stand-in for Unity's Material: only the type is named (Renderer.sharedMaterial).

namespace UnityEngine
{
    public partial class Material : Object
    {
    }
}
