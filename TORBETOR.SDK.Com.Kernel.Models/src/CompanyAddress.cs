/*
 * Exposes the base company address model to COM through ICompanyAddress, converting Id to a
 * string.
 */
using TORBETOR.SDK.Kernel.Security.Crypto;
using System;
using System.Data.SqlClient;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [Serializable]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("B643F48C-9385-40E0-BC51-49CFB49C7CCC")]
    public class CompanyAddress : TORBETOR.SDK.Kernel.Models.CompanyAddress, Interfaces.ICompanyAddress
    {
        public string Id => base.Id.ToString();
        /// <summary>
        /// A DateTime property cannot be null, so a missing base stamp is reported as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime DTStamp => base.DTStamp ?? DateTime.MinValue;
        public CompanyAddress() { }


    }
}
