// Stand-in for the game's player avatar and its voice: PlayerAvatar (chat messages sent to every
// player's copy of the avatar by RPC), PlayerVoiceChat (turns the local recorder's recording and
// transmission on while the level is played) and TTSVoice (speaks text as a synthetic waveform
// played through the AudioSource on its object).
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice.Unity;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName = "Player";
    public PlayerVoiceChat voiceChat;
    public bool isCrouching;

    void Awake() { photonView = GetComponent<PhotonView>(); }

    /// <summary>Sends a chat message to every player's copy of this avatar.</summary>
    public void ChatMessageSend(string _message, string _localeCode)
    {
        string locale = _localeCode ?? (LocalizationManager.instance != null ? LocalizationManager.instance.TTSLocaleGetCode() : "en-US");
        photonView.RPC("ChatMessageSendRPC", RpcTarget.All, _message, isCrouching, locale);
    }

    /// <summary>
    /// A chat message arrives: it is shown, and while the level is played the avatar's TTS voice
    /// speaks it.
    /// </summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSendRPC(string _message, bool crouching, string _localeCode)
    {
        Debug.Log($"[chat] {playerName}: {_message}");
        if (GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main && voiceChat != null && voiceChat.ttsVoice != null)
            voiceChat.ttsVoice.TTSSpeakNow(_message, crouching, _localeCode);
    }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public TTSVoice ttsVoice;
    public bool microphoneEnabled = true;
    private Recorder recorder;

    internal void SetRecorder(Recorder r) { recorder = r; }

    void Update() { TransmitEnabledTick(); }

    /// <summary>The local player's voice is recorded and sent only in a room while the level is played.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TransmitEnabledTick()
    {
        if (recorder == null) return;
        bool playing = GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
        recorder.RecordingEnabled = PhotonNetwork.InRoom && microphoneEnabled;
        recorder.TransmitEnabled = recorder.RecordingEnabled && playing;
    }
}

public class TTSVoice : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    private bool isSpeaking;
    const int Rate = 22050;

    void Awake() { audioSource = GetComponent<AudioSource>(); }

    void Update()
    {
        if (isSpeaking && !audioSource.isPlaying) isSpeaking = false;
    }

    /// <summary>Speaks the text at once: a clip whose length grows with the text, a whisper when crouching.</summary>
    public void TTSSpeakNow(string text, bool crouch, string locale)
    {
        AudioClip clip = Synthesize(text ?? "", crouch, locale ?? "en-US");
        audioSource.clip = clip;
        audioSource.Play();
        isSpeaking = audioSource.isPlaying;
        Debug.Log($"[tts] {(playerAvatar != null ? playerAvatar.playerName : name)} says \"{text}\" ({clip.length:0.00} s, {locale})");
    }

    // A tenth of a second of silence around the words; letters are voiced tones or noise bursts of
    // 65 ms, spaces and punctuation are pauses.
    static AudioClip Synthesize(string text, bool crouch, string locale)
    {
        int letter = Rate * 65 / 1000, pause = Rate * 120 / 1000, edge = Rate / 10;
        int frames = edge * 2;
        foreach (char c in text) frames += char.IsLetterOrDigit(c) ? letter : pause;
        var data = new float[frames];
        float amp = crouch ? 0.25f : 0.6f, pitch = 110f + Math.Abs(Hash(locale) % 5) * 15f;
        var noise = new System.Random(Hash(text));
        int at = edge;
        foreach (char c in text)
        {
            if (!char.IsLetterOrDigit(c)) { at += pause; continue; }
            bool vowel = "aeiouyAEIOUY".IndexOf(c) >= 0;
            float formant = 300f + (char.ToLowerInvariant(c) % 26) * 60f;
            for (int i = 0; i < letter; i++)
            {
                float t = (float)i / Rate, env = Mathf.Sin(Mathf.PI * i / letter);
                float s = vowel || char.IsDigit(c)
                    ? 0.6f * Mathf.Sin(2f * Mathf.PI * pitch * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * formant * t)
                    : (float)(noise.NextDouble() * 2.0 - 1.0) * 0.5f + 0.3f * Mathf.Sin(2f * Mathf.PI * formant * t);
                data[at + i] = s * env * amp;
            }
            at += letter;
        }
        AudioClip clip = AudioClip.Create("TTS", frames, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static int Hash(string s) { int h = 17; foreach (char c in s) h = unchecked(h * 31 + c); return h; }
}
