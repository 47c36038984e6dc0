// Stand-in for the Unity engine's ImageConversion (host stand-in, not the engine): PNG encoding and
// decoding of a texture's pixels, handed on to the Texture2D stand-in, which uses StbImageSharp.
namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadPng(data);
    }
}
