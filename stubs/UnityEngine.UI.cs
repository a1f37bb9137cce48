/*
 * Stand-in for the Unity engine's UI (UnityEngine.UI): graphics rebuild their vertices through
 * OnPopulateMesh when marked dirty, texts keep their text, and a button's onClick runs its
 * listeners when pressed. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> m_listeners = new List<Action>();
        public void AddListener(Action call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();
        public void Invoke() { foreach (Action a in m_listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        internal readonly List<Vector3> m_positions = new List<Vector3>();
        internal readonly List<Color> m_colors = new List<Color>();
        internal readonly List<int> m_indices = new List<int>();
        public int currentVertCount => m_positions.Count;
        public int currentIndexCount => m_indices.Count;
        public void Clear() { m_positions.Clear(); m_colors.Clear(); m_indices.Clear(); }
        /// <summary>
        /// uv0 is dropped here, unlike Unity's VertexHelper, which stores it with the vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector4 uv0) { m_positions.Add(position); m_colors.Add(color); }
        public void AddTriangle(int a, int b, int c) { m_indices.Add(a); m_indices.Add(b); m_indices.Add(c); }
    }

    public abstract class Graphic : MonoBehaviour
    {
        private static readonly HashSet<Graphic> Dirty = new HashSet<Graphic>();
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// The vertices of the last rebuild.
        public readonly VertexHelper vertices = new VertexHelper();
        public RectTransform rectTransform => (RectTransform)transform;

        public void SetVerticesDirty() => Dirty.Add(this);

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal static void RebuildDirty()
        {
            foreach (Graphic g in Dirty.ToArray())
                if (g != null && g.isActiveAndEnabled) g.OnPopulateMesh(g.vertices);
            Dirty.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
        public Graphic targetGraphic;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
}
