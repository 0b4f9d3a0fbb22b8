// Stand-in for another add-on's possession controller: only the type and the ghost-camera update
// that Gift's ModCompat finds by name. Not loaded unless a test touches it, so "absent" stays the
// default.
namespace PoltergeistPossession
{
    public class PossessionController
    {
        public void AfterGhostCamUpdate() { }
    }
}
