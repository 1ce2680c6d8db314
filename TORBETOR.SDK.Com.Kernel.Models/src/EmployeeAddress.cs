/*
 * Exposes an employee address kernel model to COM clients by subclassing it and implementing
 * IEmployeeAddress. The address fields are explicit interface members that read and write the
 * inherited properties directly, with no checks or conversion. Id and DTStamp are public read-only
 * conversions into a string and a non-nullable DateTime. The class keeps no state of its own, so a
 * value set through the interface is seen at once by code using the base type.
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
    /// <summary>
    /// With ClassInterfaceType.None no class interface is generated, so COM clients reach the
    /// object only through the interfaces it implements. The fixed Guid is the class identity that
    /// clients register against, so changing it breaks existing registrations.
    /// </summary>
    [ComVisible(true)]
    [Guid("641008EF-5323-437A-936C-2C380F711398")]
    [ClassInterface(ClassInterfaceType.None)]
    [Serializable]
    public class EmployeeAddress : SDK.Kernel.Models.EmployeeAddress, IEmployeeAddress
    {
        /// <summary>
        /// Returns the inherited Id as text and offers no setter, so COM clients cannot change the
        /// identity.
        /// </summary>
        public String Id
        {
            get { return base.Id.ToString(); }
        }

        /// <summary>
        /// A null base stamp comes back as DateTime.MinValue, so callers must read MinValue as
        /// never stamped.
        /// </summary>
        public DateTime DTStamp
        {
            get
            {
                return base.DTStamp ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// A public parameterless constructor lets COM clients create the object directly.
        /// </summary>
        public EmployeeAddress()
        {}

        /// <summary>
        /// This is an explicit implementation, reachable only through an IEmployeeAddress
        /// reference. It and every member below pass the value straight to the base property of the
        /// same name.
        /// </summary>
        String IEmployeeAddress.AddressLine1
        {
            get
            {
                return base.AddressLine1;
            }

            set
            {
                base.AddressLine1 = value;
            }
        }

        String IEmployeeAddress.AddressLine2
        {
            get
            {
                return base.AddressLine2;
            }

            set
            {
                base.AddressLine2 = value;
            }
        }

        String IEmployeeAddress.City
        {
            get
            {
                return base.City;
            }

            set
            {
                base.City = value;
            }
        }

        String IEmployeeAddress.CountryCode
        {
            get
            {
                return base.CountryCode;
            }

            set
            {
                base.CountryCode = value;
            }
        }

        String IEmployeeAddress.Name
        {
            get
            {
                return base.Name;
            }

            set
            {
                base.Name = value;
            }
        }

        String IEmployeeAddress.PostalCode
        {
            get
            {
                return base.PostalCode;
            }

            set
            {
                base.PostalCode = value;
            }
        }

        String IEmployeeAddress.Province
        {
            get
            {
                return base.Province;
            }

            set
            {
                base.Province = value;
            }
        }

        String IEmployeeAddress.Suburb
        {
            get
            {
                return base.Suburb;
            }

            set
            {
                base.Suburb = value;
            }
        }

        String IEmployeeAddress.Type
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
    }
}
