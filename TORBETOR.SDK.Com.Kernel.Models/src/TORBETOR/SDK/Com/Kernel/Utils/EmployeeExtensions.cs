/*
 * Decides whether an incoming Employee differs from the stored one. HasChanges compares a fixed
 * set of scalar properties, then checks the address, phone-number and email-address collections
 * through private helpers, stopping with true at the first difference. Every helper treats a null
 * collection as empty and reports a change when the counts differ. Otherwise it requires each
 * incoming item to match an existing item by Id with equal compared fields. Because matching is by
 * Id rather than position, reordering a collection alone is not a change.
 */
using TORBETOR.SDK.Kernel.Models;
using System.Collections.Generic;
using System.Linq;

namespace TORBETOR.SDK.Com.Kernel.Utils
{
    internal static class EmployeeExtensions
    {
        /// <summary>
        /// Null on either side returns true before any property is read, which also keeps the
        /// comparisons below from dereferencing null.
        /// </summary>
        internal static bool HasChanges(this Employee existingEmployee, Employee incomingEmployee)
        {
            if (existingEmployee == null || incomingEmployee == null)
                return true;

            // Only the properties named here are compared. A difference in any other property of
            // Employee does not count as a change.
            if (existingEmployee.EmployeeIdentifier != incomingEmployee.EmployeeIdentifier ||
                existingEmployee.Name != incomingEmployee.Name ||
                existingEmployee.Title != incomingEmployee.Title ||
                existingEmployee.FirstNames != incomingEmployee.FirstNames ||
                existingEmployee.Initials != incomingEmployee.Initials ||
                existingEmployee.LastNames != incomingEmployee.LastNames ||
                existingEmployee.DateOfBirth != incomingEmployee.DateOfBirth ||
                existingEmployee.EmployeeCode != incomingEmployee.EmployeeCode ||
                existingEmployee.WorkStartDate != incomingEmployee.WorkStartDate ||
                existingEmployee.WorkEndDate != incomingEmployee.WorkEndDate ||
                existingEmployee.TerminationReason != incomingEmployee.TerminationReason ||
                existingEmployee.TerminationCode != incomingEmployee.TerminationCode ||
                existingEmployee.Position != incomingEmployee.Position ||
                existingEmployee.PayrollRecordComplete != incomingEmployee.PayrollRecordComplete ||
                existingEmployee.LastPayRun != incomingEmployee.LastPayRun ||
                existingEmployee.LocaleCode != incomingEmployee.LocaleCode ||
                existingEmployee.IdNumber != incomingEmployee.IdNumber ||
                existingEmployee.TaxNumber != incomingEmployee.TaxNumber ||
                existingEmployee.PassportNumber != incomingEmployee.PassportNumber ||
                existingEmployee.PassportCountry != incomingEmployee.PassportCountry ||
                existingEmployee.Analysis1 != incomingEmployee.Analysis1 ||
                existingEmployee.Analysis2 != incomingEmployee.Analysis2 ||
                existingEmployee.BankName != incomingEmployee.BankName ||
                existingEmployee.BankBranchCode != incomingEmployee.BankBranchCode ||
                existingEmployee.BankBranchName != incomingEmployee.BankBranchName ||
                existingEmployee.AccountNo != incomingEmployee.AccountNo ||
                existingEmployee.TORBETOROptIn != incomingEmployee.TORBETOROptIn)
            {
                return true;
            }

            // Collections are checked only after all scalar properties match, in the order
            // addresses, phone numbers, email addresses.
            if (HasAddressChanges(existingEmployee, incomingEmployee))
                return true;

            if (HasPhoneNumberChanges(existingEmployee, incomingEmployee))
                return true;

            if (HasEmailAddressChanges(existingEmployee, incomingEmployee))
                return true;

            return false; //No Changes
        }
        private static bool HasAddressChanges(Employee existingEmployee, Employee incomingEmployee)
        {
            // Null collections become empty lists, so null on one side and an empty collection on
            // the other count as unchanged.
            var existingAddresses = existingEmployee.Addresses?.ToList() ?? new List<EmployeeAddress>();
            var incomingAddresses = incomingEmployee.Addresses?.ToList() ?? new List<EmployeeAddress>();
            // Example: two existing addresses and three incoming give counts 2 and 3, so the
            // method returns true without comparing any fields.
            if (existingAddresses.Count != incomingAddresses.Count)
                return true;

            foreach (var incomingAddr in incomingAddresses)
            {
                // Ids decide which pair is compared. If existing addresses repeat an Id,
                // FirstOrDefault takes the first one.
                var existingAddr = existingAddresses.FirstOrDefault(a => a.Id == incomingAddr.Id);
                if (existingAddr == null)
                    return true;

                // Nine fields are compared, including Name and Type. An Id match with all nine
                // equal is unchanged.
                if (existingAddr.Name != incomingAddr.Name ||
                    existingAddr.Type != incomingAddr.Type ||
                    existingAddr.AddressLine1 != incomingAddr.AddressLine1 ||
                    existingAddr.AddressLine2 != incomingAddr.AddressLine2 ||
                    existingAddr.Province != incomingAddr.Province ||
                    existingAddr.City != incomingAddr.City ||
                    existingAddr.Suburb != incomingAddr.Suburb ||
                    existingAddr.PostalCode != incomingAddr.PostalCode ||
                    existingAddr.CountryCode != incomingAddr.CountryCode)
                {
                    return true;
                }
            }

            return false; //No Changes
        }

        private static bool HasPhoneNumberChanges(Employee existingEmployee, Employee incomingEmployee)
        {
            var existingPhones = existingEmployee.PhoneNumbers?.ToList() ?? new List<EmployeePhoneNumber>();
            var incomingPhones = incomingEmployee.PhoneNumbers?.ToList() ?? new List<EmployeePhoneNumber>();
            if (existingPhones.Count != incomingPhones.Count)
                return true;

            foreach (var incomingPhone in incomingPhones)
            {
                // Phone numbers follow the same count-then-Id rule. A change to IsMainNumber
                // alone, such as the main flag moving from one number to another, returns true.
                var existingPhone = existingPhones.FirstOrDefault(p => p.Id == incomingPhone.Id);
                if (existingPhone == null)
                    return true;

                if (existingPhone.Type != incomingPhone.Type ||
                    existingPhone.Number != incomingPhone.Number ||
                    existingPhone.IsMainNumber != incomingPhone.IsMainNumber)
                {
                    return true;
                }
            }

            return false; //No Changes
        }

        private static bool HasEmailAddressChanges(Employee existingEmployee, Employee incomingEmployee)
        {
            var existingEmails = existingEmployee.EmailAddresses?.ToList() ?? new List<EmployeeEmailAddress>();
            var incomingEmails = incomingEmployee.EmailAddresses?.ToList() ?? new List<EmployeeEmailAddress>();
            if (existingEmails.Count != incomingEmails.Count)
                return true;

            foreach (var incomingEmail in incomingEmails)
            {
                // Email addresses are matched by Id and compared on Type, EmailAddress and
                // IsMainEmail.
                var existingEmail = existingEmails.FirstOrDefault(e => e.Id == incomingEmail.Id);
                if (existingEmail == null)
                    return true;

                if (existingEmail.Type != incomingEmail.Type ||
                    existingEmail.EmailAddress != incomingEmail.EmailAddress ||
                    existingEmail.IsMainEmail != incomingEmail.IsMainEmail)
                {
                    return true;
                }
            }

            // Reached only when the counts match and every incoming email found an equal existing
            // entry.
            return false; //No Changes
        }
    }
}
