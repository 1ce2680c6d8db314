using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    /// <summary>
    /// Fixed GUID dual interface; DispId 0 makes Id the default member for late-bound callers.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("23A23FE0-06DC-43EA-A501-8CC796CEE42C")]
    public interface IUserRole
    {
        [DispId(0)]
        string Id { get; }

        [DispId(1)]
        string RoleName { get; set; }
    }
}
