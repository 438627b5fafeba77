using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// A toggle for dropdown fields: a click flips it, and its content object is shown only while it is
/// on. Setting isOn to the value it already has changes nothing and raises no event.
/// </summary>
public class CustomToggle : MonoBehaviour, IPointerClickHandler
{
    [Tooltip("Shown while the toggle is on (the dropdown's content).")]
    public GameObject content;

    [SerializeField] private bool _isOn;

    public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

    public bool isOn
    {
        get => _isOn;
        set
        {
            if (_isOn == value) return;
            _isOn = value;
            ApplyState();
            onValueChanged?.Invoke(_isOn);
        }
    }

    private void Awake()
    {
        ApplyState();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        isOn = !isOn;
    }

    private void ApplyState()
    {
        if (content != null && content.activeSelf != _isOn)
            content.SetActive(_isOn);
    }
}
