// Stand-in for TextMeshPro's TextMeshProUGUI: the UI (canvas) text component.
namespace TMPro
{
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
