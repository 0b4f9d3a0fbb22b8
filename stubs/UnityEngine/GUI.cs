// Stand-in for Unity's IMGUI, screen, UI and TextMeshPro.

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine
{
    public class GUIStyle { }
    public class CanvasGroup : Behaviour { }
}

namespace TMPro
{
    public class TMP_Text : MonoBehaviour { }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
