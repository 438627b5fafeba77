// Stand-in for Unity's Renderer and LineRenderer: they keep their settings and positions; nothing is drawn.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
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
        public bool enabled { get; set; } = true;

        public int sortingOrder { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        // The positions array each line renderer owns: a copy made
        // by Instantiate starts from the original's positions and copies them before its first change.
        private static readonly ConditionalWeakTable<LineRenderer, Vector3[]> ownedPositions = new ConditionalWeakTable<LineRenderer, Vector3[]>();

        private Vector3[] positions = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 1f) };

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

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
