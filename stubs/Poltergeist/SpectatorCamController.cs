// Stand-in for another add-on's free spectator camera: the controller type that Controller's
// Spectate.GhostCam and Gift's early-leave vote find by name, with its static instance and its
// camControllerActive flag. Not loaded unless a test touches it, so "absent" stays the default.
using UnityEngine;

namespace Poltergeist
{
    public class SpectatorCamController : MonoBehaviour
    {
        public static SpectatorCamController instance;
        public bool camControllerActive;
    }
}
