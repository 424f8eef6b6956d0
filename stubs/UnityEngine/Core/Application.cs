// Stand-in for UnityEngine.Application and its enums (engine core). The paths are settable (the
// player and the tests set them), Quit() asks StandInLoop to stop, logMessageReceived is raised
// by Debug; it reports a Linux player of version 1.0.0.267 in English.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WSAPlayerX64 = 19
    }

    public enum SystemLanguage
    {
        Belarusian = 3,
        Catalan = 5,
        Chinese = 6,
        English = 10,
        French = 14,
        German = 15,
        Italian = 21,
        Lithuanian = 25,
        Russian = 30,
        Spanish = 34,
        ChineseSimplified = 40,
        ChineseTraditional = 41
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_streamingAssetsPath;

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// dataPath and persistentDataPath can be set in this stub, unlike Unity, where both are
        /// read-only and the player supplies them.
        /// </summary>
        public static string dataPath { get; set; } = Directory.GetCurrentDirectory();
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "standin-persistent");

        public static string streamingAssetsPath
        {
            get { return s_streamingAssetsPath ?? dataPath + "/StreamingAssets"; }
            set { s_streamingAssetsPath = value; }
        }

        /// <summary>
        /// These are fixed values in this stub, unlike Unity, which takes the version, the editor
        /// and platform flags and the language from the build and the running system.
        /// </summary>
        public static string version => "1.0.0.267";
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            StandInLoop.quitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
