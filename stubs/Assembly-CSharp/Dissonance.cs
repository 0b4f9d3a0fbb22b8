// Stand-in for the voice chat library that the game ships.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public enum LogLevel { Trace = 0, Debug = 1, Info = 2, Warn = 3, Error = 4 }
    public enum LogCategory { Core, Recording, Network, Playback }
    public static class Logs
    {
        static readonly Dictionary<LogCategory, LogLevel> levels = new Dictionary<LogCategory, LogLevel>();
        public static void SetLogLevel(LogCategory category, LogLevel level) => levels[category] = level;
        public static LogLevel GetLogLevel(LogCategory category) => levels.TryGetValue(category, out var l) ? l : LogLevel.Info;
    }
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
    }
    public class DissonanceComms : MonoBehaviour
    {
        public readonly List<VoicePlayerState> Players = new List<VoicePlayerState>();
        public bool IsMuted { get; set; }
        public string LocalPlayerName { get; set; }
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }
}

namespace Dissonance.Networking
{
    public abstract class BaseCommsNetwork : MonoBehaviour { }
}
