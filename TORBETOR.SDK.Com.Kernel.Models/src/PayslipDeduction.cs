/*
 * Gives COM callers an IPayslipDeduction view of the kernel PayslipDeduction, forwarding
 * Description and Total to the inherited properties with no state of its own.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("B2956B0F-998F-418C-8B16-2C5FD29FA42F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class PayslipDeduction : TORBETOR.SDK.Kernel.Models.PayslipDeduction, IPayslipDeduction
    {
        String IPayslipDeduction.Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        double IPayslipDeduction.Total
        {
            get { return base.Total; }
            set { base.Total = value; }
        }
        /// <summary>
        /// Read-only text form of the base Id, hiding the base member for this type.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
        }
    }
}
