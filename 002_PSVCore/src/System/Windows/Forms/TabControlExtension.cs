/*
 * Shows or hides a tab page by inserting it into or removing it from a TabControl.
 */
using System.Windows.Forms;

namespace System.Windows.Forms
{
    static public class TabControlExtension
    {
        /// <summary>
        /// Idempotent: inserts at tabIndex only if the page is absent and removes it only if
        /// present; the caller keeps the TabPage so it can be shown again.
        /// </summary>
        static public void SetTabVisibility(this TabControl tc, TabPage tabPage, 
            int tabIndex, bool visible)
        {
            if (visible)
            {
                if (!tc.TabPages.Contains(tabPage))
                    tc.TabPages.Insert(tabIndex, tabPage);
            }
            else
            {
                if (tc.TabPages.Contains(tabPage))
                    tc.TabPages.Remove(tabPage);
            }
        }
    }
}
