/*
 * Describes a payslip deduction line for COM clients, with the same shape as the company
 * contribution interface.
 */
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("631676BE-98CB-4B02-BB6C-BF02FC3D99FD")]
    public interface IPayslipDeduction
    {
        string Id { get; }

        string Description { get; set; }

        double Total { get; set; }
    }
}
