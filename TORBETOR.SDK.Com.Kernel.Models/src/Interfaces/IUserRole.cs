/*
 * Declares the COM-visible dual contract for a role, exposing a read-only Id and a settable
 * RoleName under fixed DispIds.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("EF708854-84FF-4DE2-A174-4072ADA434B8")]
    public interface IUserRole
    {
        [DispId(0)]
        String Id { get; }
        [DispId(1)]
        String RoleName { get; set; }
    }
}
