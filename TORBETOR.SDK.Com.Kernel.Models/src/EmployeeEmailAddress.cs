/*
 * Wraps the employee email kernel model for COM use. Type, EmailAddress and IsMainEmail are
 * explicit IEmployeeEmailAddress members that forward to the inherited properties. Id and DTStamp
 * are read-only conversions to a string and to a non-nullable DateTime.
 */
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TORBETOR.SDK.Com.Kernel.Models;
using TORBETOR.SDK.Kernel;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    [ComVisible(true)]
    [Guid("1F8465D9-0EF9-415D-8427-8C6F14E231AF")]
    [ClassInterface(ClassInterfaceType.None)]
    [Serializable]
    public class EmployeeEmailAddress : SDK.Kernel.Models.EmployeeEmailAddress, IEmployeeEmailAddress
    {
        public String Id
        {
            get { return base.Id.ToString(); }
        }

        /// <summary>
        /// A null base stamp is returned as DateTime.MinValue.
        /// </summary>
        public DateTime DTStamp
        {
            get
            {
                return base.DTStamp ?? DateTime.MinValue;
            }
        }

        public EmployeeEmailAddress()
        {}

        String IEmployeeEmailAddress.Type
        {
            get
            {
                return base.Type;
            }

            set
            {
                base.Type = value;
            }
        }

        String IEmployeeEmailAddress.EmailAddress
        {
            get
            {
                return base.EmailAddress;
            }

            set
            {
                base.EmailAddress = value;
            }
        }

        /// <summary>
        /// The flag is stored exactly as given. No code here touches other email records when it
        /// changes.
        /// </summary>
        Boolean IEmployeeEmailAddress.IsMainEmail
        {
            get
            {
                return base.IsMainEmail;
            }

            set
            {
                base.IsMainEmail = value;
            }
        }
    }
}
