/*
 * Gives COM callers an IPayslipBenefit view of the kernel PayslipBenefit, forwarding Description
 * and Total to the inherited properties with no state of its own.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("B2DF67CE-4D39-4FDB-A707-D552CF45D946")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class PayslipBenefit : TORBETOR.SDK.Kernel.Models.PayslipBenefit, IPayslipBenefit
    {
        String IPayslipBenefit.Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        double IPayslipBenefit.Total
        {
            get { return base.Total; }
            set { base.Total = value; }
        }

        /// <summary>
        /// Read-only text form of the base Id, hiding the base member for callers holding this
        /// type.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
        }
    }
}
