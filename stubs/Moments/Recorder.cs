// Stand-in for Moments, the GIF recorder (Moments.Recorder), not its code: while it records it keeps the
// frames of the last seconds (blank, as nothing is rendered); Save hands them to the Sdcb.SimdCodecs.Gif
// encoder on a worker thread, writes the GIF under persistentDataPath and, paused again, calls back from that
// thread with its path (null when no frame was kept).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Sdcb.SimdCodecs.Gif;
using UnityEngine;

namespace Moments
{
    public enum RecorderState { Recording, Paused, PreProcessing }

    public sealed class Recorder : MonoBehaviour
    {
        const int Width = 320, FramesPerSecond = 15, BufferSeconds = 3;

        public Action<int, string> OnFileSaved;
        volatile RecorderState m_State = RecorderState.Paused;
        readonly Queue<byte[]> m_Frames = new Queue<byte[]>();
        float m_NextFrameTime;
        int m_Workers;
        bool m_SavePending;

        public RecorderState State { get { return m_State; } private set { m_State = value; } }

        static int Height { get { return Width * Screen.height / Screen.width; } }

        public void Record() { State = RecorderState.Recording; }

        /// <summary>The frames kept so far are saved from the next frame on.</summary>
        public void Save()
        {
            State = RecorderState.PreProcessing;
            m_SavePending = true;
        }

        void Encode(byte[][] frames)
        {
            int worker = ++m_Workers, height = Height;
            string path = Path.Combine(Application.persistentDataPath, DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".gif");
            new Thread(() =>
            {
                if (frames.Length > 0)
                {
                    var delay = TimeSpan.FromSeconds(1.0 / FramesPerSecond);
                    var gif = Array.ConvertAll(frames, frame => new GifAnimationFrame(frame, delay));
                    File.WriteAllBytes(path, GifEncoder.EncodeAnimation(gif, Width, height, 4, new GifEncodeOptions()));
                }
                State = RecorderState.Paused;
                if (OnFileSaved != null) OnFileSaved(worker, frames.Length > 0 ? path : null);
            }).Start();
        }

        void Update()
        {
            if (m_SavePending)
            {
                m_SavePending = false;
                Encode(m_Frames.ToArray());
                m_Frames.Clear();
            }
            if (State != RecorderState.Recording || Time.unscaledTime < m_NextFrameTime) return;
            m_NextFrameTime = Time.unscaledTime + 1f / FramesPerSecond;
            // a blank frame: opaque black
            var frame = new byte[Width * Height * 4];
            for (int i = 3; i < frame.Length; i += 4) frame[i] = 255;
            m_Frames.Enqueue(frame);
            if (m_Frames.Count > FramesPerSecond * BufferSeconds) m_Frames.Dequeue();
        }
    }
}
