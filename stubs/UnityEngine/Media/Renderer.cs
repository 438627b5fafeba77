// Stand-in for Unity's Renderer and LineRenderer: they keep their settings and positions; nothing is drawn.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3,
        Static = 4
    }

    public partial class Renderer : Component
    {
        // The material each renderer owns. Kept outside the fields, so a copy made by Instantiate
        // shares the original's material until it asks for its own through `material`, as in Unity.
        private static readonly ConditionalWeakTable<Renderer, Material> ownedMaterials = new ConditionalWeakTable<Renderer, Material>();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        // This renderer's own material: the first read copies the shared one ("(Instance)" added to
        // its name), or makes a default material when there is none.
        public Material material
        {
            get
            {
                Material owned;

                if (sharedMaterial == null || !ownedMaterials.TryGetValue(this, out owned) || owned != sharedMaterial)
                {
                    Material instance = sharedMaterial != null
                        ? new Material(sharedMaterial)
                        : new Material(Shader.Find("Sprites/Default"));
                    instance.name = (sharedMaterial != null ? sharedMaterial.name : "Default-Material") + " (Instance)";
                    sharedMaterial = instance;
                    ownedMaterials.AddOrUpdate(this, instance);
                }

                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;

                if (value != null)
                {
                    ownedMaterials.AddOrUpdate(this, value);
                }
            }
        }

        public int sortingOrder { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingLayerID { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        // The positions array each line renderer owns (see Renderer.ownedMaterials): a copy made
        // by Instantiate starts from the original's positions and copies them before its first change.
        private static readonly ConditionalWeakTable<LineRenderer, Vector3[]> ownedPositions = new ConditionalWeakTable<LineRenderer, Vector3[]>();

        private Vector3[] positions = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float widthMultiplier { get; set; } = 1f;

        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public LineAlignment alignment { get; set; } = LineAlignment.View;

        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        // Growing keeps the existing positions and adds zero ones; shrinking drops the last ones.
        public int positionCount
        {
            get { return positions.Length; }
            set
            {
                int count = Math.Max(0, value);

                if (count == positions.Length)
                {
                    return;
                }

                Vector3[] resized = new Vector3[count];
                Array.Copy(positions, resized, Math.Min(count, positions.Length));
                positions = resized;
                ownedPositions.AddOrUpdate(this, positions);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }

            OwnPositions();
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return new Vector3(0f, 0f, 0f);
            }

            return positions[index];
        }

        // As in Unity, positionCount is not changed: only that many positions are taken.
        public void SetPositions(Vector3[] newPositions)
        {
            if (newPositions == null)
            {
                throw new ArgumentNullException("positions");
            }

            OwnPositions();
            Array.Copy(newPositions, positions, Math.Min(newPositions.Length, positions.Length));
        }

        // Copies as many positions as fit and returns how many were copied.
        public int GetPositions(Vector3[] result)
        {
            if (result == null)
            {
                throw new ArgumentNullException("positions");
            }

            int count = Math.Min(result.Length, positions.Length);
            Array.Copy(positions, result, count);
            return count;
        }

        private void OwnPositions()
        {
            Vector3[] owned;

            if (!ownedPositions.TryGetValue(this, out owned) || owned != positions)
            {
                positions = (Vector3[])positions.Clone();
                ownedPositions.AddOrUpdate(this, positions);
            }
        }
    }
}
