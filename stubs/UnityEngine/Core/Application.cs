// Stand-in for Unity's Application, QualitySettings and SystemInfo: paths, version, platform, reachability, device id.
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static partial class Application
    {
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "DrainPlan");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // The project's bundle version: the newest save layout the program's code knows (2.0.8).
        public static string version => "2.0.8";

        public static string unityVersion => "2022.3.20f1";
        /// <summary>
        /// This is always true here, while Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>
        /// Only the three desktop player values can come out here; Unity also reports editor,
        /// mobile and web platforms.
        /// </summary>
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimePlatform.LinuxPlayer;

        public static NetworkReachability internetReachability
        {
            get
            {
                if (Environment.GetEnvironmentVariable("OFFLINE") == "1") return NetworkReachability.NotReachable;
                try
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                        if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            return NetworkReachability.ReachableViaLocalAreaNetwork;
                }
                catch (NetworkInformationException) { }
                return NetworkReachability.NotReachable;
            }
        }
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static partial class SystemInfo
    {
        private static string s_DeviceId;

        public static string deviceUniqueIdentifier
        {
            get
            {
                if (s_DeviceId != null) return s_DeviceId;
                string seed = null;
                try { if (File.Exists("/etc/machine-id")) seed = File.ReadAllText("/etc/machine-id").Trim(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (string.IsNullOrEmpty(seed)) seed = Environment.MachineName;
                byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
                s_DeviceId = Convert.ToHexString(hash).ToLowerInvariant();
                return s_DeviceId;
            }
        }

        public static string operatingSystem => RuntimeInformation.OSDescription;
    }
}
