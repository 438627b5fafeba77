// Stand-in for Unity's legacy UnityEngine.UI.Text: a string drawn in the rect, measured plainly.
namespace UnityEngine.UI
{
    public partial class Text : MaskableGraphic
    {
        [SerializeField] [TextArea(3, 10)] protected string m_Text = string.Empty;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private bool m_RichText = true;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                if (value == null) value = "";
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set
            {
                if (m_FontSize == value) return;
                m_FontSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public bool supportRichText
        {
            get { return m_RichText; }
            set
            {
                if (m_RichText == value) return;
                m_RichText = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        private string shownText
        {
            get { return m_RichText ? TextMeasure.StripTags(m_Text) : m_Text ?? ""; }
        }

        public virtual float preferredWidth
        {
            get { return TextMeasure.Size(shownText, m_FontSize, 0f).x; }
        }

        public virtual float preferredHeight
        {
            get { return TextMeasure.Size(shownText, m_FontSize, rectTransform.rect.width).y; }
        }
    }
}
