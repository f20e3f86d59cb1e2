// Stand-ins for Anti-Cheat Toolkit's detectors (CodeStage.AntiCheat.Detectors): a detector registers its
// callback and runs until stopped or until it fires, which it does once. ObscuredCheatingDetector fires when an
// obscured value is read whose decoy was changed; SpeedHackDetector never fires.
using System;
using UnityEngine;

namespace CodeStage.AntiCheat.Detectors
{
    public abstract class ActDetectorBase : MonoBehaviour
    {
        protected Action detectionCallback;
        public bool IsRunning { get; protected set; }

        protected void Begin(Action callback)
        {
            detectionCallback = callback;
            IsRunning = true;
        }

        protected void End()
        {
            detectionCallback = null;
            IsRunning = false;
        }

        /// <summary>The detector of type T in the scene, made on a GameObject of its own when there is none.</summary>
        protected static T GetOrCreate<T>(ref T instance) where T : ActDetectorBase
        {
            if (instance == null)
            {
                var go = new GameObject(typeof(T).Name);
                DontDestroyOnLoad(go);
                instance = go.AddComponent<T>();
            }
            return instance;
        }
    }

    public class ObscuredCheatingDetector : ActDetectorBase
    {
        static ObscuredCheatingDetector s_Instance;

        /// <summary>The running detector, or null before StartDetection.</summary>
        public static ObscuredCheatingDetector Instance { get { return s_Instance == null ? null : s_Instance; } }

        public static void StartDetection(Action callback) { GetOrCreate(ref s_Instance).Begin(callback); }
        public static void StopDetection() { if (s_Instance != null) s_Instance.End(); }

        /// <summary>An obscured value was read; when its decoy differed, the running detector stops and calls back.</summary>
        internal static void Check(bool isCheating)
        {
            if (!isCheating || Instance == null || !s_Instance.IsRunning)
                return;
            var callback = s_Instance.detectionCallback;
            s_Instance.End();
            if (callback != null)
                callback();
        }
    }

    public class SpeedHackDetector : ActDetectorBase
    {
        static SpeedHackDetector s_Instance;

        public static SpeedHackDetector Instance { get { return s_Instance == null ? null : s_Instance; } }

        public static void StartDetection(Action callback) { GetOrCreate(ref s_Instance).Begin(callback); }
        public static void StopDetection() { if (s_Instance != null) s_Instance.End(); }
    }
}
