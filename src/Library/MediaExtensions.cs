/*
 * Upper-case file-extension lists grouped by media kind. Callers matching a file against them need
 * to upper-case its extension first. The arrays are readonly fields, but their elements can still
 * be changed.
 */
#region Using Directives


#endregion

namespace OpenSplash.Library
{
    public static class MediaExtensions
    {
        public static readonly string[] Image       = new string[] { ".PNG", ".JPG", ".JPEG", ".BMP", ".GIF" };

        public static readonly string[] Video       = new string[] { ".MP4", ".M4V", ".WMV", ".AVI", "DIVX", ".FLV", ".MPG", ".MPEG", ".MOV" };

        public static readonly string[] Shockwave   = new string[] { ".SWF" };

        public static readonly string[] Url         = new string[] { ".URL" };

        public static readonly string[] Html        = new string[] { ".HTML", ".HTM" };
    }
}
