using System;
using System.Linq;
using System.Windows.Forms;

namespace TORBETOR.SDK.Kernel.Utilities
{
    public static class WindowHelper
    {
        /// <summary>
        /// Brings this program's open window with the given title to the front. False when no such
        /// window is open.
        /// </summary>
        public static bool BringWindowToFront(string title)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form.IsHandleCreated && (string)form.Invoke(new Func<string>(() => form.Text)) == title)
                {
                    form.Invoke(new Action(() =>
                    {
                        form.WindowState = FormWindowState.Normal;
                        form.BringToFront();
                        form.Activate();
                    }));
                    return true;
                }
            }
            return false;
        }
    }
}
