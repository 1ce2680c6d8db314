/*
 * Exposes the kernel ConnectedBridge to COM through IConnectedBridge without storing anything of
 * its own: every member reads or writes the inherited base property. Text members pass through
 * unchanged, identifiers come back as ToString text, and nullable timestamps become plain DateTime
 * values.
 */
using System;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Guid("6132FADD-E95C-4F06-A035-3E6D5FCEF096")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Serializable]
    public class ConnectedBridge : TORBETOR.SDK.Kernel.Models.ConnectedBridge, IConnectedBridge
    {
        /// <summary>
        /// Explicit implementations are reachable only through IConnectedBridge, so the base
        /// members keep their own signatures for .NET callers.
        /// </summary>
        string IConnectedBridge.Locale
        {
            get { return base.Locale; }
            set { base.Locale = value; }
        }
        string IConnectedBridge.ProductName
        {
            get { return base.ProductName; }
            set { base.ProductName = value; }
        }

        string IConnectedBridge.ProductCode
        {
            get { return base.ProductCode; }
            set { base.ProductCode = value; }
        }

        string IConnectedBridge.Version
        {
            get { return base.Version; }
            set { base.Version = value; }
        }

        string IConnectedBridge.ProductLicenseType
        {
            get { return base.ProductLicenseType; }
            set { base.ProductLicenseType = value; }
        }

        string IConnectedBridge.LicenseProvider
        {
            get { return base.LicenseProvider; }
            set { base.LicenseProvider = value; }
        }
        /// <summary>
        /// Declared with the base name, this hides the base member for callers holding this type,
        /// who get its ToString text instead; there is no setter.
        /// </summary>
        public String BusinessId
        {
            get { return base.BusinessId.ToString(); }
        }

        public String AccountId
        {
            get { return base.AccountId.ToString(); }
        }

        String IConnectedBridge.SFAuthSigningKey
        {
            get { return base.SFAuthSigningKey; }
        }

        public String ProductInstanceId
        {
            get { return base.ProductInstanceId.ToString(); }
        }

        public String ProductSubscriptionId
        {
            get { return base.ProductSubscriptionId.ToString(); }
        }

        public String SFCompanyId
        {
            get { return base.SFCompanyId.ToString(); }
        }

        public DateTime DTStamp
        {
            get { return base.DTStamp ?? DateTime.MinValue; }
        }

        public DateTime Expires
        {
            // Null reads as DateTime.MinValue, and writing that value back stores MinValue rather
            // than null, so a read-then-write round trip loses the null.
            get { return base.Expires ?? DateTime.MinValue; }
            set { base.Expires = value; }
        }
    }
}
