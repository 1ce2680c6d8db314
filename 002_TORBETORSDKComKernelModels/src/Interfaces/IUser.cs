using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("06550D43-B7E1-442A-BE0D-90C60B4EA1A8")]
    public interface IUser
    {
        [DispId(0)]
        String Id { get; }
        [DispId(1)]
        String PayrollUserId { get; set; }
        [DispId(2)]
        String PayrollUserName { get; set; }
        [DispId(20)]
        String PayrollUserPassword { get; set; }
        [DispId(24)]
        Boolean Active { get; set; }
        [DispId(3)]
        String Email { get; set; }
        [DispId(22)]
        String SageIdUUId { get; set; }
        [DispId(23)]
        Boolean Remove { get; set; }
        [DispId(21)]
        Int32 SyncStatus { get; set; }
        [DispId(25)]
        Boolean SyncActive { get; set; }
        [DispId(26)]
        DateTime? ReviewDate { get; set; }
        [DispId(4)]
        UserRole[] Roles { get; }
        [DispId(19)]
        DateTime DTStamp { get; }
    }
}
