// Stand-in for the engine's text rendering types: a font is a named object, the OS font list is the
// font files of the machine's font folder, a built-in resource is a new named object; the text layout enums.
using System;
using System.IO;
namespace UnityEngine
{
    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
        }

        public static string[] GetPathsToOSFonts()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories) : new string[0];
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public static class Resources
    {
        /// <summary>A built-in asset is a new object of that type named by its path.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            return asset;
        }
    }
}
