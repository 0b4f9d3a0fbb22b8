// Stand-in for Unity's audio and animation: values are kept, nothing is played.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class AudioSource : Behaviour { }
    public class AudioClip : Object { }
    public class Animator : Behaviour { }
    public class AnimationClip : Object { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
