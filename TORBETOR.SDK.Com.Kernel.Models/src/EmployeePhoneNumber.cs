/*
 * Wraps the employee phone number kernel model for COM use. Type, Number and IsMainNumber are
 * explicit IEmployeePhoneNumber members that forward to the inherited properties. Id and DTStamp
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
    [Guid("FAAACC0F-7EA0-4744-B834-8787E852B423")]
    [ClassInterface(ClassInterfaceType.None)]
    [Serializable]
    public class EmployeePhoneNumber : SDK.Kernel.Models.EmployeePhoneNumber, IEmployeePhoneNumber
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

        public EmployeePhoneNumber()
        {}

        String IEmployeePhoneNumber.Type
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

        String IEmployeePhoneNumber.Number
        {
            get
            {
                return base.Number;
            }

            set
            {
                base.Number = value;
            }
        }

        /// <summary>
        /// The flag is stored exactly as given. No code here touches other phone records when it
        /// changes.
        /// </summary>
        Boolean IEmployeePhoneNumber.IsMainNumber
        {
            get
            {
                return base.IsMainNumber;
            }

            set
            {
                base.IsMainNumber = value;
            }
        }
    }
}
