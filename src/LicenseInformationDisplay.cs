/*
 * Shows the current license key from a LicenseManager, masked by default, with a toggle that
 * reveals it and a button that copies it to the system clipboard. Each enable re-reads the key
 * through RefreshLicenseInformation, which resets the toggle to hidden and disables both controls
 * when there is no key. Listeners added in Awake are removed in OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LicenseInformationDisplay : MonoBehaviour
{
    [Header("License")]
    [SerializeField] private LicenseManager licenseManager;

    [Header("Display")]
    [SerializeField] private TextMeshProUGUI licenseKeyText;

    [Header("Visibility Toggle")]
    [SerializeField] private Toggle visibilityToggle;
    [SerializeField] private Image visibilityIcon;
    [SerializeField] private Sprite hiddenSprite;
    [SerializeField] private Sprite visibleSprite;

    [Header("Copy")]
    [SerializeField] private Button copyButton;

    /// <summary>
    /// The key last read. It is empty whenever no license is shown, which is what lets
    /// CopyLicenseKey refuse to copy.
    /// </summary>
    private string licenseKey = string.Empty;

    private void Awake()
    {
        if (visibilityToggle != null)
        {
            visibilityToggle.onValueChanged.AddListener(SetLicenseVisibility);
        }

        if (copyButton != null)
        {
            copyButton.onClick.AddListener(CopyLicenseKey);
        }
    }

    private void OnEnable()
    {
        RefreshLicenseInformation();

        if (licenseKeyText != null)
        {
            // Makes TextMeshPro rebuild the text mesh right away, so the new text appears without
            // waiting for its normal update.
            licenseKeyText.ForceMeshUpdate();
        }
    }

    private void OnDestroy()
    {
        if (visibilityToggle != null)
        {
            visibilityToggle.onValueChanged.RemoveListener(SetLicenseVisibility);
        }

        if (copyButton != null)
        {
            copyButton.onClick.RemoveListener(CopyLicenseKey);
        }
    }

    public void RefreshLicenseInformation()
    {
        if (licenseManager == null)
        {
            Debug.LogWarning("[LicenseInformationDisplay] LicenseManager has not been assigned.");
            SetNoLicenseState();
            return;
        }

        licenseKey = licenseManager.GetCurrentLicenseKey();

        bool hasLicense = !string.IsNullOrWhiteSpace(licenseKey);

        if (visibilityToggle != null)
        {
            // The WithoutNotify form keeps this reset from calling SetLicenseVisibility through
            // the listener; the explicit call at the end applies the hidden state instead.
            visibilityToggle.SetIsOnWithoutNotify(false);
            visibilityToggle.interactable = hasLicense;
        }

        if (copyButton != null)
        {
            copyButton.interactable = hasLicense;
        }

        if (!hasLicense)
        {
            SetNoLicenseState();
            return;
        }

        SetLicenseVisibility(false);
    }

    private void SetLicenseVisibility(bool isVisible)
    {
        if (licenseKeyText != null)
        {
            licenseKeyText.text = isVisible
                ? licenseKey
                : MaskLicenseKey(licenseKey);
        }

        if (visibilityIcon != null)
        {
            visibilityIcon.sprite = isVisible ? visibleSprite : hiddenSprite;
        }
    }

    private void CopyLicenseKey()
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return;
        }

        GUIUtility.systemCopyBuffer = licenseKey;
    }

    /// <summary>
    /// Also clears licenseKey, so a later copy or reveal has nothing to expose.
    /// </summary>
    private void SetNoLicenseState()
    {
        licenseKey = string.Empty;

        if (licenseKeyText != null)
        {
            licenseKeyText.text = "No license found";
        }

        if (visibilityIcon != null)
        {
            visibilityIcon.sprite = hiddenSprite;
        }

        if (visibilityToggle != null)
        {
            visibilityToggle.interactable = false;
        }

        if (copyButton != null)
        {
            copyButton.interactable = false;
        }
    }

    /// <summary>
    /// Replaces letters and digits with '*' everywhere except the last four characters, leaving
    /// separators in place: "ABCD-EFGH-1234" has 10 masked positions and becomes "****-****-1234".
    /// A key of four characters or fewer comes back unchanged.
    /// </summary>
    private string MaskLicenseKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        int visibleCharacters = Mathf.Min(4, key.Length);
        int maskedCharacters = key.Length - visibleCharacters;

        char[] characters = key.ToCharArray();

        for (int index = 0; index < maskedCharacters; index++)
        {
            if (char.IsLetterOrDigit(characters[index]))
            {
                characters[index] = '*';
            }
        }

        return new string(characters);
    }
}
