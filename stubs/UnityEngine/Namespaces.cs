// temp
namespace UnityEngine.Rendering { public class __a{} } namespace UnityEngine.Rendering.HighDefinition { public class __a{} }
namespace UnityEngine.AI { public class __a{} } namespace UnityEngine.UI { public class __a{} } namespace UnityEngine.Audio { public class __a{} }
namespace UnityEngine.Video { public class __a{} } namespace UnityEngine.VFX { public class __a{} } namespace UnityEngine.Experimental.Rendering { public class __a{} }
namespace UnityEngine.EventSystems { public class __a{} } namespace UnityEngine.InputSystem.UI { public class __a{} } namespace Unity.Netcode { public class __a{} }
namespace Unity.Netcode.Components { public class __a{} } namespace Unity.Collections { public class __a{} } namespace Unity.Profiling { public class __a{} }
namespace TMPro { public class __a{} } 
