/*
 * Exposes a survey upload operation to COM clients.
 */
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("805b5e69-0700-4d0c-9782-b524493f1600")]
    public interface ISurvey
    {
        /// <summary>
        /// DispId 0 makes this the default member for IDispatch callers.
        /// </summary>
        [DispId(0)]
        void UploadInactiveCompanies();
    }
}
