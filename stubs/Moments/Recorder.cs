// Stand-in for Moments, the GIF recorder (Moments.Recorder): it keeps its state; nothing is rendered, so there
// are no frames to record, and a save reports no file (a null path) on the frame after Save.
using System;
using UnityEngine;

namespace Moments
{
    public enum RecorderState { Recording, Paused, PreProcessing }

    public sealed class Recorder : MonoBehaviour
    {
        public Action<int, string> OnFileSaved;
        RecorderState m_State = RecorderState.Paused;
        bool m_SavePending;

        public RecorderState State { get { return m_State; } private set { m_State = value; } }

        public void Record() { State = RecorderState.Recording; }

        public void Save()
        {
            if (State != RecorderState.Recording) return;
            State = RecorderState.PreProcessing;
            m_SavePending = true;
        }

        void Update()
        {
            if (!m_SavePending) return;
            m_SavePending = false;
            State = RecorderState.Paused;
            if (OnFileSaved != null) OnFileSaved(0, null);
        }
    }
}
