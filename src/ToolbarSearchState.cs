/*
 * Tracks whether the toolbar HUD's search box has focus. Focus and blur updates count only for the
 * exact field object read by TrackHud.
 */
namespace NekLite
{
    internal static class ToolbarSearchState
    {
        private static object s_searchField;
        private static bool s_isFocused;

        public static bool IsFocused { get { return s_isFocused; } }

        /// <summary>
        /// Re-reading the HUD always clears focus, so state from an older search box never carries
        /// over.
        /// </summary>
        public static void TrackHud(object toolbarHud)
        {
            s_searchField = ReflectionTools.GetMemberValue(toolbarHud, "m_searchBox");
            s_isFocused = false;
        }

        public static void MarkFocused(object textField)
        {
            if (textField == s_searchField) s_isFocused = true;
        }

        public static void MarkBlurred(object textField)
        {
            if (textField == s_searchField) s_isFocused = false;
        }

        public static void Reset()
        {
            s_searchField = null;
            s_isFocused = false;
        }
    }
}
