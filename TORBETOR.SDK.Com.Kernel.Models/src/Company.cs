/*
 * Wraps the kernel company model for COM callers and converts between the two shapes. The internal
 * constructor copies a kernel company, plus its addresses, users, employees and first connected
 * bridge, into wrapper objects. GetCompanyEF builds a fresh kernel company back out of this object
 * for the repository. Save sends that copy only when it is new or differs from the stored row,
 * then writes the returned timestamp onto this object and its children. Child lists are private
 * and grow only through the Add methods, which copy the company's current Id into each new child.
 */
using TORBETOR.SDK.Com.Kernel.Models.Interfaces;
using TORBETOR.SDK.Kernel.Utilities;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using TORBETOR.SDK.Kernel;
using TORBETOR.SDK.Kernel.Repo;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Com.Kernel.Utils;
using LibUtility = TORBETOR.SDK.Kernel.LibUtility;

namespace TORBETOR.SDK.Com.Kernel.Models
{
    /// <summary>
    /// COM clients see this class only through the interfaces it implements, because no class
    /// interface is generated, and the fixed Guid keeps its COM identity stable.
    /// </summary>
    [Serializable]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("F9D2814D-5CCA-4D7C-B692-9465CD780137")]
    public class Company : TORBETOR.SDK.Kernel.Models.Company, ICompany
    {
        #region "Lists"

        /// <summary>
        /// These wrapper lists are the only store for child records; the array properties hand out
        /// copies, so callers add children through the Add methods.
        /// </summary>
        private List<CompanyAddress> lstCompanyAddresses = new List<CompanyAddress>();
        private List<Employee> lstEmployees = new List<Employee>();
        private List<User> lstUsers = new List<User>();

        #endregion

        #region "Constructors"

        /// <summary>
        /// ConnectedBridgeInfo is created here so it is never null, which the Id setter and
        /// GetCompanyEF both depend on.
        /// </summary>
        public Company()
        {
            this.lstCompanyAddresses = new List<CompanyAddress>();
            this.lstEmployees = new List<Employee>();
            this.lstUsers = new List<User>();
            this.ConnectedBridgeInfo = new ConnectedBridge();
        } 

        #endregion

        /// <summary>
        /// Runs the parameterless constructor first so the lists and bridge exist before anything
        /// is copied into them.
        /// </summary>
        internal Company(TORBETOR.SDK.Kernel.Models.Company company) : this()
        {
            // Scalar values come across by property copy; the child collections are then rebuilt
            // as wrapper objects so they land in the private lists.
            ObjUtil.CopyObjectProperties(company, this);
            if (company.Addresses != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.CompanyAddress item in company.Addresses)
                {
                    CompanyAddress newItem = new CompanyAddress();
                    ObjUtil.CopyObjectProperties(item, newItem);
                    lstCompanyAddresses.Add(newItem);
                }
            }

            if (company.Users != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.User item in company.Users)
                {
                    User newItem = new User(item);
                    lstUsers.Add(newItem);
                }
            }

            if (company.Employees != null)
            {
                foreach (TORBETOR.SDK.Kernel.Models.Employee item in company.Employees)
                {
                    Employee newItem = new Employee(item);
                    lstEmployees.Add(newItem);
                }
            }
            // Only the first stored bridge is kept, and with none a new bridge carrying the
            // company's Id is made instead, so GetCompanyEF always has one bridge to send.
            if(company.ConnectedBridges.Count >0)
            {
                var connectedBridge = new ConnectedBridge();
                ObjUtil.CopyObjectProperties(company.ConnectedBridges.FirstOrDefault(), connectedBridge);
                this.ConnectedBridgeInfo = connectedBridge;
            }
            else
            {
                this.ConnectedBridgeInfo = new ConnectedBridge()
                {
                    CompanyId = company.Id
                };
            }
                        
        }

        #region "Properties"

        /// <summary>
        /// Exposed as a string for COM; the setter throws from Guid.Parse on null or malformed text
        /// and keeps the bridge's CompanyId in step with the new Id.
        /// </summary>
        public string Id
        {
            get
            {
                return base.Id.ToString();
            }
            set
            {
                base.Id = Guid.Parse(value);
                //Autoset ConnectedBridgeInfoID
                this.ConnectedBridgeInfo.CompanyId = base.Id;
            }
        }

        /// <summary>
        /// ToArray returns a new array each call, so adding to or removing from it does not change
        /// the company, though edits to the elements do, since they are the same objects.
        /// </summary>
        public CompanyAddress[] Addresses
        {
            get
            {
                return this.lstCompanyAddresses.ToArray();
            }
        }

        public Employee[] Employees
        {
            get
            {
                return this.lstEmployees.ToArray();
            }
        }

        public User[] Users
        {
            get
            {
                return this.lstUsers.ToArray();
            }
        }
        
        public bool TORBETOROptIn
        {
            get
            {
                return base.TORBETOROptIn;
            }
            set
            {
                base.TORBETOROptIn = value;
            }
        }

        public bool Active
        {
            get
            {
                return base.Active;
            }
            set
            {
                base.Active = value;
            }
        }

        /// <summary>
        /// UpdateTORBETOROptIn resets this to 0 whenever the opt-in is changed through that method.
        /// </summary>
        public int TORBETOROptInStatusCode
        {
            get
            {
                return base.TORBETOROptInStatusCode;
            }
            set
            {
                base.TORBETOROptInStatusCode = value;
            }
        }

        public int StatusCode
        {
            get
            {
                return base.StatusCode;
            }
        }

        public string Error
        {
            get
            {
                return base.Error;
            }
        }

        public DateTime DTStamp
        {
            get
            {
                // A missing stamp comes back as DateTime.MinValue, because the COM-facing type is
                // not nullable.
                return base.DTStamp ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// Only the constructors replace this object; other code changes its fields in place.
        /// </summary>
        public ConnectedBridge ConnectedBridgeInfo { get; private set; }

        #endregion

        #region "Methods"

        /// <summary>
        /// The child takes base.Id as it is at this call, so a company whose Id is assigned later
        /// leaves earlier children with the old value, Guid.Empty on a new company; set Id before
        /// adding children.
        /// </summary>
        public CompanyAddress AddAddress()
        {
            CompanyAddress lAddress = new CompanyAddress();
            lAddress.CompanyId = base.Id;
            lstCompanyAddresses.Add(lAddress);
            return lAddress;
        }

        public Employee AddEmployee()
        {
            Employee lEmployee = new Employee();
            lEmployee.CompanyId = base.Id;
            lstEmployees.Add(lEmployee);
            return lEmployee;
        }
        public User AddUser()
        {
            // Unlike addresses and employees, a new user starts in the Waiting sync state.
            User user = new User();
            user.CompanyId = base.Id;
            user.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Waiting;
            lstUsers.Add(user);
            return user;
        }

        /// <summary>
        /// Changes only this object until Save; it also replaces an UpdateExpireDate status set by
        /// UpdateExpiresDate, so Save would then store Saved.
        /// </summary>
        public void UpdateTORBETOROptIn(bool enabled)
        {
            this.TORBETOROptIn = enabled;
            this.SyncStatus = (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
            this.TORBETOROptInStatusCode = 0;
        }

        /// <summary>
        /// Stamps with local time at the call, whereas Save stamps with the value the repository
        /// returns.
        /// </summary>
        public void UpdateCompanyActive(bool active)
        {
            this.Active = active;
            UpdateDTS(DateTime.Now);
        }


        /// <summary>
        /// Uses no state of this instance; returns null when the repository finds nothing, and
        /// Guid.Parse throws on a malformed Id.
        /// </summary>
        public Company GetCompany(string Id)
        {
            TORBETOR.SDK.Kernel.Models.Company lCompany = TORBETOR.SDK.Kernel.Repo.Companies.GetCompany(Guid.Parse(Id));
            if (lCompany != null)
                return new Company(lCompany);
            else
                return null;
        }

        public Company GetCompanyByIdentifier(string CompanyIdentifier)
        {
            TORBETOR.SDK.Kernel.Models.Company lCompany = TORBETOR.SDK.Kernel.Repo.Companies.GetCompanyByIdentifier(CompanyIdentifier);
            if (lCompany != null)
                return new Company(lCompany);
            else
                return null;
        }

        /// <summary>
        /// Save converts this object, compares it with the stored company, saves only on change,
        /// then copies the returned timestamp back onto the in-memory objects.
        /// </summary>
        public void Save()
        {
            TORBETOR.SDK.Kernel.Models.Company company = this.GetCompanyEF();
            try
            {
                // Guid.Empty means the company was never saved, so there is nothing to look up and
                // it is always written.
                TORBETOR.SDK.Kernel.Models.Company existing = company.Id == Guid.Empty ? null : TORBETOR.SDK.Kernel.Repo.Companies.GetCompany(company.Id);
                // An unchanged company returns here without touching RetryCount, SyncStatus or any
                // stamps.
                if (existing != null && !existing.HasChanges(company))
                {
                    return;
                }

                company.RetryCount = 0;
                // A pending expiry update (UpdateExpiresDate) keeps its status, so the sync sends it.
                company.SyncStatus = company.SyncStatus == (int)Sync.SyncStatus.UpdateExpireDate ? company.SyncStatus : (int)TORBETOR.SDK.Kernel.SyncStatus.Saved;
                // SaveCompany returns the stamp that was stored, which is then applied locally so
                // DTStamp matches the saved row.
                DateTime DTStamp = TORBETOR.SDK.Kernel.Repo.Companies.SaveCompany(company);

                // The company, its addresses, its users and the bridge all receive the same stamp.
                this.UpdateDTS(DTStamp);
                foreach (var item in this.Addresses)
                {
                    item.UpdateDTS(DTStamp);
                }

                foreach (var item in this.Users)
                {
                    item.UpdateDTS(DTStamp);
                }
                this.ConnectedBridgeInfo.UpdateDTS(DTStamp);
            }
            catch (Exception ex)
            {
                // Every failure leaves through ProcessException, so callers see its result rather
                // than the raw exception.
                throw LibUtility.ProcessException(ex);
            }
        }

        /// <summary>
        /// The repository gets a fresh kernel copy and its result is wrapped in a new object; this
        /// instance keeps its lists and values.
        /// </summary>
        public Company DeleteLinkedInfo()
        {
           var deletedCompany = TORBETOR.SDK.Kernel.Repo.Companies.DeleteLinkedInfo(this.GetCompanyEF());
            return new Company(deletedCompany);
        }
        

        #endregion


        #region Internal Methods
        /// <summary>
        /// GetCompanyEF builds a new kernel company each call, so changes to the result do not
        /// reach this object.
        /// </summary>
        internal TORBETOR.SDK.Kernel.Models.Company GetCompanyEF()
        {
            TORBETOR.SDK.Kernel.Models.Company lCompany = new TORBETOR.SDK.Kernel.Models.Company();
            // The named lists are skipped in the property copy because the wrapper arrays are not
            // the kernel list types; each list is rebuilt below.
            ObjUtil.CopyObjectProperties(this, lCompany, "Addresses", "Employees");

            //Addresses
            lCompany.Addresses = new List<TORBETOR.SDK.Kernel.Models.CompanyAddress>();
            foreach (var item in this.Addresses)
            {
                TORBETOR.SDK.Kernel.Models.CompanyAddress lAddress = new TORBETOR.SDK.Kernel.Models.CompanyAddress();
                ObjUtil.CopyObjectProperties(item, lAddress);
                lCompany.Addresses.Add(lAddress);
            }

            //Users
            lCompany.Users = new List<TORBETOR.SDK.Kernel.Models.User>();
            foreach (var item in this.Users)
            {
                TORBETOR.SDK.Kernel.Models.User lUser = item.GetUserEF();
                lCompany.Users.Add(lUser);
            }


            //Employees
            lCompany.Employees = new List<TORBETOR.SDK.Kernel.Models.Employee>();
            foreach (var item in this.Employees)
            {
                TORBETOR.SDK.Kernel.Models.Employee lEmployee = item.GetEmployeeEF();
                lCompany.Employees.Add(lEmployee);
            }

            //ConnectedBridge
            TORBETOR.SDK.Kernel.Models.ConnectedBridge lConnectedBridge = new TORBETOR.SDK.Kernel.Models.ConnectedBridge();
            ObjUtil.CopyObjectProperties(ConnectedBridgeInfo, lConnectedBridge);
            // The kernel company always carries exactly one bridge, built from
            // ConnectedBridgeInfo.
            lCompany.ConnectedBridges = new List<TORBETOR.SDK.Kernel.Models.ConnectedBridge>() { lConnectedBridge };
            return lCompany;
        } 
        #endregion

        /// <summary>
        /// Sets Active without stamping, unlike UpdateCompanyActive.
        /// </summary>
        public void UpdateActive(bool active)
        {
            this.Active = active;
        }
        public void UpdateExpiresDate(DateTime expireDate)
        {
            ConnectedBridgeInfo.Expires = expireDate;
            // Nothing is stored until Save.
            SyncStatus = (int)Sync.SyncStatus.UpdateExpireDate;
        }


        #region ICompany Properties

        /// <summary>
        /// These explicit implementations are reachable only through ICompany, which is how COM
        /// clients reach them, and each reads or writes the base property directly.
        /// </summary>
        string ICompany.BusinessTypeCode
        {
            get { return base.BusinessTypeCode; }
            set { base.BusinessTypeCode = value; }
        }

        string ICompany.CompanyIdentifier
        {
            get { return base.CompanyIdentifier; }
            set { base.CompanyIdentifier = value; }
        }

        string ICompany.CountryCode
        {
            get { return base.CountryCode; }
            set { base.CountryCode = value; }
        }

        string ICompany.DisplayName
        {
            get { return base.DisplayName; }
            set { base.DisplayName = value; }
        }

        string ICompany.Email
        {
            get { return base.Email; }
            set { base.Email = value; }
        }

        string ICompany.ExternalId
        {
            get { return base.ExternalId; }
            set { base.ExternalId = value; }
        }

        string ICompany.ExternalSource
        {
            get { return base.ExternalSource; }
            set { base.ExternalSource = value; }
        }

        string ICompany.Mobile
        {
            get { return base.Mobile; }
            set { base.Mobile = value; }
        }

        string ICompany.Name
        {
            get { return base.Name; }
            set { base.Name = value; }
        }

        int ICompany.ProductID
        {
            get { return base.ProductID; }
            set { base.ProductID = value; }
        }

        string ICompany.RegisteredCountry
        {
            get { return base.RegisteredCountry; }
            set { base.RegisteredCountry = value; }
        }

        string ICompany.RegisteredLocation
        {
            get { return base.RegisteredLocation; }
            set { base.RegisteredLocation = value; }
        }

        string ICompany.RegistrationNumber
        {
            get { return base.RegistrationNumber; }
            set { base.RegistrationNumber = value; }
        }

        string ICompany.SiteCode
        {
            get { return base.SiteCode; }
            set { base.SiteCode = value; }
        }
        string ICompany.TaxNumber
        {
            get { return base.TaxNumber; }
            set { base.TaxNumber = value; }
        }

        string ICompany.Telephone
        {
            get { return base.Telephone; }
            set { base.Telephone = value; }
        }

        string ICompany.Website
        {
            get { return base.Website; }
            set { base.Website = value; }
        }

        /// <summary>
        /// A value set here is replaced at Save by Saved, except UpdateExpireDate, which Save
        /// keeps.
        /// </summary>
        int ICompany.SyncStatus
        {
            get
            {
                return base.SyncStatus;
            }
            set
            {
                base.SyncStatus = value;
            }
        } 
        #endregion





    }
}
