// Stand-in for Photon Voice's Recorder: the local player's voice input. With SourceType AudioClip it
// sends its clip to the room while recording and transmission are both enabled, frame by frame at
// the clip's rate, and reports each clip it finished sending. The microphone source has no device
// here, so it sends nothing.
using Photon.Pun;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        public enum InputSourceType { Microphone, AudioClip, Factory }

        public InputSourceType SourceType { get; set; } = InputSourceType.Microphone;
        public AudioClip AudioClip { get; set; }
        public bool LoopAudioClip { get; set; } = true;
        public bool RecordingEnabled { get; set; }
        public bool TransmitEnabled { get; set; }
        /// <summary>Sample frames of the current clip sent so far.</summary>
        public int FramesSent { get; private set; }

        AudioClip sending;
        double position, due;
        bool finished;

        void Update()
        {
            if (SourceType != InputSourceType.AudioClip || AudioClip == null) { sending = null; return; }
            if (!ReferenceEquals(sending, AudioClip))
            {
                sending = AudioClip;
                position = due = 0;
                FramesSent = 0;
                finished = false;
            }
            if (finished || !RecordingEnabled || !TransmitEnabled || !PhotonNetwork.InRoom) return;
            due += Time.deltaTime * sending.frequency;
            int frames = (int)due;
            due -= frames;
            FramesSent += frames;
            position += frames;
            if (position < sending.samples) return;
            if (LoopAudioClip) { position -= sending.samples; return; }
            finished = true;
            FramesSent -= (int)position - sending.samples;
            Debug.Log($"[voice] {gameObject.name} sent audio clip \"{sending.name}\" to the room ({(float)FramesSent / sending.frequency:0.00} s)");
        }
    }
}
