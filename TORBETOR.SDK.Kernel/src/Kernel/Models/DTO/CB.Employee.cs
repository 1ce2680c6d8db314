/*
 * Shapes the JSON for an employee record: the employment details and dates, the person, and lists
 * of addresses, e-mail addresses, phone numbers, settings and extra registration numbers. Each
 * type reference (sub type, locale, address type, e-mail type, phone type and registration number
 * type) is an object that holds only an Id. Each therefore nests as an object with an Id key
 * rather than as a bare string.
 */
using System;
using System.Collections.Generic;

namespace TORBETOR.SDK.Kernel.Models.DTO.CB
{
    public class Employee
    {
        public Guid EmployeeId { get; set; }
        public string Name { get; set; }
        public string EmployeeCode { get; set; }
        public string Position { get; set; }
        /// <summary>
        /// The dates are nullable, so a missing date stays null rather than becoming
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? WorkStartDate { get; set; }
        public DateTime? WorkEndDate { get; set; }
        public string TerminationReason { get; set; }
        public string TerminationCode { get; set; }
        /// <summary>
        /// A plain bool, so when it is absent from the JSON it reads as false.
        /// </summary>
        public bool PayrollRecordComplete { get; set; }
        public DateTime? LastPayRun { get; set; }
        public SubType SubType { get; set; }
        public Person Person { get; set; }
        /// <summary>
        /// Addresses, Settings and AdditionalRegistrationNumbers start empty, while EmailAddresses
        /// and PhoneNumbers start null. Code that adds to the latter two must create the list
        /// first.
        /// </summary>
        public List<Address> Addresses { get; set; } = new List<Address>();
        public List<EmailAddressData> EmailAddresses { get; set; }
        public List<PhoneNumber> PhoneNumbers { get; set; }
        public List<SettingsData> Settings { get; set; } = new List<SettingsData>();
        public List<AdditionalRegistrationNumbers> AdditionalRegistrationNumbers { get; set; } = new List<AdditionalRegistrationNumbers>();
        public External External { get; set; }
    }

    public class SubType
    {
        public string Id { get; set; }
    }

    public class Person
    {
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string LastNames { get; set; }
        public DateTime? DateOfBirth { get; set; }
    }

    public class Address
    {
        public string Name { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string Province { get; set; }
        public string City { get; set; }
        public string Suburb { get; set; }
        public string PostCode { get; set; }
        public string CountryCode { get; set; }
        public Locale Locale { get; set; }
        public List<AddressType> AddressTypes { get; set; }
    }

    public class Locale
    {
        public string Id { get; set; }
    }

    public class AddressType
    {
        public string Id { get; set; }
    }

    public class EmailAddressData
    {
        public string EmailAddress { get; set; }
        public bool IsMainEmail { get; set; }
        public EmailType EmailType { get; set; }
    }

    public class EmailType
    {
        public string Id { get; set; }
    }

    public class PhoneNumber
    {
        public string Number { get; set; }
        public bool IsMainNumber { get; set; }
        public PhoneNumberType PhoneNumberType { get; set; }
    }

    public class PhoneNumberType
    {
        public string Id { get; set; }
    }

    public class SettingsData
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class AdditionalRegistrationNumbers
    {
        public RegistrationNumberType RegistrationNumberType { get; set; }
        public string RegistrationNumber { get; set; }
    }

    public class RegistrationNumberType
    {
        public string Id { get; set; }
    }
}
