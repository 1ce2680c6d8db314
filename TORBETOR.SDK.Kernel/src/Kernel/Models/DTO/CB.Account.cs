/*
 * Shapes the JSON for account provisioning and for business updates. AccountProvision gathers the
 * licence, account, subscription, product licences, user and business into one request.
 * AccountProvisionResult, IdResult and ProductInstance carry the ids that come back. Property
 * names serve as the JSON keys under Newtonsoft.Json's defaults.
 */
using System;
using System.Collections.Generic;

namespace TORBETOR.SDK.Kernel.Models.DTO.CB
{
    public class AccountProvision
    {
        public Licence Licence { get; set; }
        public Account Account { get; set; }
        public ProductSubscription ProductSubscription { get; set; }
        /// <summary>
        /// This list starts empty, so a request built without licences still serializes an empty
        /// array rather than null.
        /// </summary>
        public List<ProductLicenceCB> ProductLicences { get; set; } = new List<ProductLicenceCB>();
        public User User { get; set; }
        public Business Business { get; set; }
    }

    public class Licence
    {
        public string Application { get; set; }
        public string Provider { get; set; }
        public string LicenceData { get; set; }
        public string Version { get; set; }
    }

    public class Account
    {
        public string Id { get; set; }
        public string ExternalId { get; set; }
        public string ExternalSource { get; set; }
    }

    public class ProductSubscription
    {
        public string BackOfficeId { get; set; }
        public string BackOfficeSource { get; set; }
        public string ManagingAccountId { get; set; }
        public string SubscriptionId { get; set; }
        public string Origin { get; set; }
        /// <summary>
        /// Unlike ProductLicences above, this list starts null. Its items name the product through
        /// ProductCode, where ProductLicenceCB uses Product.
        /// </summary>
        public List<ProductLicenceOrg> ProductLicenses { get; set; }
    }

    public class ProductLicenceCB
    {
        public string Product { get; set; }
        public string ProductLicenseType { get; set; }
        /// <summary>
        /// Not nullable, so a value never set is DateTime.MinValue and is written as such.
        /// </summary>
        public DateTime Expires { get; set; }
    }

    public class ProductLicenceOrg
    {
        public string ProductCode { get; set; }
        public string ProductLicenseType { get; set; }
        public DateTime Expires { get; set; }
    }

    public class User
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Initials { get; set; }
        public string Locale { get; set; }
        public string ExternalId { get; set; }
        public string ExternalSource { get; set; }
    }

    public class Business
    {
        public Guid CompanyId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ExternalId { get; set; }
        public string ExternalSource { get; set; }
        public string RegisteredCountry { get; set; }
        public string RegisteredLocation { get; set; }
        public string RegistrationNumber { get; set; }
        public string TaxNumber { get; set; }
        public string Telephone { get; set; }
        public string Mobile { get; set; }
        public string Website { get; set; }
        public string CountryCode { get; set; }
        /// <summary>
        /// A business can carry a single address here and a list as well. Both are null until set.
        /// </summary>
        public BusinessAddress BusinessAddress { get; set; }
        public List<BusinessAddress> BusinessAddresses { get; set; }
    }

    public class BusinessAddress
    {
        public Guid? ExternalId { get; set; }
        public string Type { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string PostCode { get; set; }
        public string State { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// In the update body the business is named by BusinessId as text, while the company stays a
    /// Guid, and only one address goes with it.
    /// </summary>
    public class BusinessUpdate
    {
        public Guid CompanyId { get; set; }
        public string BusinessId { get; set; }
        public string Name { get; set; }
        public string RegisteredCountry { get; set; }
        public string RegisteredLocation { get; set; }
        public string RegistrationNumber { get; set; }
        public string TaxNumber { get; set; }
        public string Telephone { get; set; }
        public string Website { get; set; }
        public BusinessAddress BusinessAddress { get; set; }
    }

    public class AccountProvisionResult
    {
        /// <summary>
        /// The ids are nullable, so ids missing from the reply stay null instead of taking a
        /// default value.
        /// </summary>
        public Guid? AccountId { get; set; }
        public Guid? BusinessId { get; set; }
        public Guid? ProductSubscriptionId { get; set; }
        public Guid? TenantId { get; set; }
        public Guid? UserId { get; set; }
        /// <summary>
        /// Both lists start empty, so a reply that omits them leaves empty lists rather than null.
        /// </summary>
        public List<ProductInstance> ProductInstances { get; set; } = new List<ProductInstance>();
        public List<Guid> BusinessAddressIds { get; set; } = new List<Guid>();
    }

    public class ProductInstance
    {
        public Guid Id { get; set; }
        public Guid TenantId { get; set; }
    }

    public class IdResult
    {
        public Guid Id { get; set; }
        public External External { get; set; }
    }

    public class External
    {
        public string Id { get; set; }
        public string Source { get; set; }
    }
}
