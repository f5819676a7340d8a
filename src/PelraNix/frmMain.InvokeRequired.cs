using System.Windows.Forms;

namespace PelraNix
{
    public partial class frmMain
    {
        /// <summary>
        /// The view methods marshal to the UI thread only while the form has a window handle: on
        /// .NET, InvokeRequired is false once the form is closed (no handle), so a worker that
        /// finishes after a silent run closed the form writes its last lines directly. Mono keeps
        /// it true after the handle is gone, and the Invoke that follows throws; this restores
        /// the .NET answer.
        /// </summary>
        public new bool InvokeRequired
        {
            get { return IsHandleCreated && base.InvokeRequired; }
        }
    }
}
