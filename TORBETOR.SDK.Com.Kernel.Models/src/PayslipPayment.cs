/*
 * Exposes the kernel PayslipPayment to COM: Description, Hours, Rate and Total forward through
 * explicit IPayslipPayment members to the inherited properties. No total is derived from Hours and
 * Rate here; each value is stored as given.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("6581848A-1C94-42E9-948C-782CE8A4A8BE")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class PayslipPayment : TORBETOR.SDK.Kernel.Models.PayslipPayment, IPayslipPayment
    {
        String IPayslipPayment.Description
        {
            get { return base.Description; }
            set { base.Description = value; }
        }

        double IPayslipPayment.Hours
        {
            get { return base.Hours; }
            set { base.Hours = value; }
        }

        double IPayslipPayment.Rate
        {
            get { return base.Rate; }
            set { base.Rate = value; }
        }

        double IPayslipPayment.Total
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
