/*
 * Applies frame-rate and background-running settings once at Awake; vSync is turned off first so
 * that Unity honours targetFrameRate.
 */
using UnityEngine;

public class AppManager : MonoBehaviour
{
    [Header("Performance")]
    [SerializeField] private int targetFrameRate = 60;
    [SerializeField] private bool runInBackground = true;

    void Awake()
    {
        ApplyPerformanceSettings();
    }

    void ApplyPerformanceSettings()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = targetFrameRate;
        Application.runInBackground = runInBackground;
    }
}
