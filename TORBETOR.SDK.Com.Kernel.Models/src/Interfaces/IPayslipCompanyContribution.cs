/*
 * Exposes a payslip company contribution line to COM as a dual interface, usable by early- and
 * late-bound clients.
 */
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("889D413F-06B7-4C6D-8EE6-3897E7E73B4B")]
    public interface IPayslipCompanyContribution
    {
        string Id { get; }

        string Description { get; set; }

        double Total { get; set; }
    }
}
