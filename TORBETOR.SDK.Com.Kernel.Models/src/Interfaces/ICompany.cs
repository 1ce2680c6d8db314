/*
 * Declares the dual COM interface for a company record: editable fields, read-only status, error
 * and stamp values, child collections with Add methods, and lookup, save and delete operations.
 * Dual means both vtable and IDispatch callers bind to it, so the Guid, member order and DispId
 * values form a contract with compiled clients.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("C152400C-9143-4DA4-81A7-85BED5594C98")]
    public interface ICompany
    {
        /// <summary>
        /// Dispatch ids are unique within the interface; 0 through 31 and 45 through 51 are taken,
        /// so a new member needs an id outside those ranges.
        /// </summary>
        [DispId(0)]
        String Id { get; set; }
        [DispId(1)]
        String BusinessTypeCode { get; set; }
        [DispId(2)]
        String CompanyIdentifier { get; set; }
        [DispId(3)]
        String CountryCode { get; set; }
        [DispId(4)]
        String DisplayName { get; set; }
        [DispId(5)]
        String Email { get; set; }
        [DispId(6)]
        String ExternalId { get; set; }
        [DispId(7)]
        String ExternalSource { get; set; }
        [DispId(8)]
        String Mobile { get; set; }
        [DispId(9)]
        String Name { get; set; }
        [DispId(10)]
        Int32 ProductID { get; set; }
        [DispId(11)]
        String RegisteredCountry { get; set; }
        [DispId(12)]
        String RegisteredLocation { get; set; }
        [DispId(13)]
        String RegistrationNumber { get; set; }
        [DispId(14)]
        String SiteCode { get; set; }
        [DispId(15)]
        String TaxNumber { get; set; }
        [DispId(16)]
        String Telephone { get; set; }
        [DispId(17)]
        String Website { get; set; }
        [DispId(18)]
        Int32 SyncStatus { get; set; }
        [DispId(30)]
        Boolean TORBETOROptIn { get; set; }
        [DispId(50)]
        Boolean Active { get; set; }
        [DispId(45)]
        Int32 StatusCode { get; }
        [DispId(47)]
        Int32 TORBETOROptInStatusCode { get; }
        [DispId(46)]
        String Error { get; }
        [DispId(19)]
        DateTime DTStamp { get; }
        /// <summary>
        /// The collection properties have no setter, and each returns an array of a concrete class
        /// rather than an interface.
        /// </summary>
        [DispId(20)]
        CompanyAddress[] Addresses { get; }
        [DispId(21)]
        Employee[] Employees { get; }
        [DispId(27)]
        User[] Users { get; }
        [DispId(31)]
        ConnectedBridge ConnectedBridgeInfo { get; }
        [DispId(22)]
        CompanyAddress AddAddress();
        [DispId(23)]
        Employee AddEmployee();
        [DispId(28)]
        User AddUser();
        [DispId(48)]
        void UpdateTORBETOROptIn(Boolean enabled);
        [DispId(49)]
        void UpdateActive(Boolean active);
        /// <summary>
        /// GetCompany and GetCompanyByIdentifier take string keys and return the concrete Company
        /// class, not ICompany.
        /// </summary>
        [DispId(24)]
        Company GetCompany(String Id);
        [DispId(25)]
        Company GetCompanyByIdentifier(String CompanyGuid);
        [DispId(26)]
        void Save();
        [DispId(29)]
        Company DeleteLinkedInfo();
        [DispId(51)]
        void UpdateExpiresDate(DateTime expireDate);
    }
}
