// Stand-in for small Unity statics no other stand-in file holds: asset bundles and web requests.

using System;

namespace UnityEngine
{
    // No bundle can be had here, so loading one answers null.
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable { public void Dispose() { } }
    public class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => null;
    }
}
