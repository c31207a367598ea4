// Stand-in for Unity's GUIUtility (stubs/Unity): only the members this project calls; the clipboard is a string in memory.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
