using UnityEngine;

/// <summary>
/// Reports the version of the running program.
/// </summary>
public class UpdateManager : MonoBehaviour
{
    public string GetCurrentVersion()
    {
        return Application.version;
    }
}
