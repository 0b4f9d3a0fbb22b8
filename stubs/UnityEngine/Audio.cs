// Stand-in for Unity's audio and animation: values are kept, nothing is played.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public struct Keyframe { public float time { get; set; } public float value { get; set; } public Keyframe(float time, float value) { this.time = time; this.value = value; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }
    public class AudioSource : Behaviour
    {
        Dictionary<AudioSourceCurveType, AnimationCurve> curves; int curvesOf;
        Dictionary<AudioSourceCurveType, AnimationCurve> Curves { get { if (curvesOf != GetInstanceID()) { curves = curves == null ? new Dictionary<AudioSourceCurveType, AnimationCurve>() : new Dictionary<AudioSourceCurveType, AnimationCurve>(curves); curvesOf = GetInstanceID(); } return curves; } }
        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool spatialize { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only sets the flag, so isPlaying stays true until Stop; Unity reports false once a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Both PlayOneShot overloads do nothing here; Unity plays the clip once.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => Curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => Curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
    }
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; set; }
        public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Loaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        /// <summary>
        /// The stream argument is ignored and the samples are always held in memory, unlike Unity,
        /// where true makes a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(this.data, at, data, 0, n);
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n < 0) return false;
            Array.Copy(data, 0, this.data, at, n);
            return true;
        }
    }
    public class RuntimeAnimatorController : Object { }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> overrides = new Dictionary<string, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public AnimationClip this[string name] { get => overrides.TryGetValue(name, out var c) ? c : null; set => overrides[name] = value; }
    }
    public class Animator : Behaviour
    {
        Dictionary<string, object> vals; int valsOf;
        Dictionary<string, object> values { get { if (valsOf != GetInstanceID()) { vals = vals == null ? new Dictionary<string, object>() : new Dictionary<string, object>(vals); valsOf = GetInstanceID(); } return vals; } }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;
        public bool GetBool(string name) => Get<bool>(name);
        public void SetBool(string name, bool value) => values[name] = value;
        public int GetInteger(string name) => Get<int>(name);
        public void SetInteger(string name, int value) => values[name] = value;
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float value) => values[name] = value;
        /// <summary>
        /// The trigger stays true, since no state machine runs here to consume and reset it as
        /// Unity does.
        /// </summary>
        public void SetTrigger(string name) => values[name] = true;
    }
    public class AnimationClip : Object { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public List<AudioMixerGroup> groups { get; } = new List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.Contains(subPath)).ToArray();
        /// <summary>
        /// Any name is stored and true returned; Unity returns false for a name that is not an
        /// exposed parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }
}
