// Stand-in for the voice chat library that the game ships.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace Dissonance
{
    public class VoicePlayerState { }
}
