/*
 * Company rows and two of the record kinds each company owns, addresses and connected bridges, all
 * carrying StampedEntity's DTStamp. Each child points back through a non-nullable CompanyId, which
 * EF's conventions pair with the matching collection on Company as a required foreign key. Company
 * keeps a caller-chosen Guid key, while the child rows take theirs from the database under
 * Context's model rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace TORBETOR.SDK.Kernel.Models
{
    public class Company : StampedEntity
    {
        /// <summary>
        /// Opting out of Context's Identity rule means every new company needs its Id set before
        /// saving; two left at Guid.Empty would collide on the key.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid Id { get; set; }
        public string CompanyIdentifier { get; set; }
        public int ProductID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string CountryCode { get; set; }
        public string RegisteredCountry { get; set; }
        public string RegisteredLocation { get; set; }
        public string RegistrationNumber { get; set; }
        public string TaxNumber { get; set; }
        public string Telephone { get; set; }
        public string Mobile { get; set; }
        public string Website { get; set; }
        public string Email { get; set; }
        public string BusinessTypeCode { get; set; }
        public string SiteCode { get; set; }
        public string ExternalId { get; set; }
        public string ExternalSource { get; set; }
        /// <summary>
        /// Surveys clears this flag on inactive companies before passing them to
        /// Sync.UpdateTORBETORFeature.
        /// </summary>
        public bool TORBETOROptIn { get; set; }
        public int TORBETOROptInStatusCode { get; set; }
        public bool Active { get; set; }
        public Guid? TenantId { get; set; }
        /// <summary>
        /// Holds a Sync.SyncStatus number such as 2, which marks the row for the next sync to send.
        /// </summary>
        public int SyncStatus { get; set; }
        public int RetryCount { get; set; }
        public int StatusCode { get; set; }
        public string Error { get; set; }
        public Guid? X_Key { get; set; }
        public ICollection<CompanyAddress> Addresses { get; set; }
        public ICollection<ConnectedBridge> ConnectedBridges { get; set; }
        public ICollection<User> Users { get; set; }
        public ICollection<Employee> Employees { get; set; }
    }

    public class CompanyAddress : StampedEntity
    {
        /// <summary>
        /// With no attribute here, Context makes this key store-generated and EF reads the new Guid
        /// back after the insert.
        /// </summary>
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string County { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        /// <summary>The cloud's id of this address, once provisioned.</summary>
        public Guid? ExternalId { get; set; }
    }

    public class ConnectedBridge : StampedEntity
    {
        public Guid Id { get; set; }
        public Guid CompanyId { get; set; }
        public string Locale { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string Version { get; set; }
        public string ProductLicenseType { get; set; }
        public string LicenseProvider { get; set; }
        public Guid? BusinessId { get; set; }
        public Guid? AccountId { get; set; }
        public Guid? ProductInstanceId { get; set; }
        public Guid? ProductSubscriptionId { get; set; }
        public Guid? SFCompanyId { get; set; }
        public string SFAuthSigningKey { get; set; }
        public DateTime? Expires { get; set; }
    }
}
