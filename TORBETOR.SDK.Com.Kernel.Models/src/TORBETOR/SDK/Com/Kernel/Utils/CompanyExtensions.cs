/*
 * Decides whether an incoming Company differs from the stored one. HasChanges compares the scalar
 * properties first. It then hands off to three private helpers for the address, user and
 * connected-bridge collections, and returns true at the first difference found. Each helper
 * follows the same rule: a null collection counts as empty, the counts must match, and every
 * incoming item must find an existing item with the same Id whose compared fields are all equal.
 * Item order within a collection does not matter.
 */
using TORBETOR.SDK.Kernel.Models;
using System.Collections.Generic;
using System.Linq;

namespace TORBETOR.SDK.Com.Kernel.Utils
{
    internal static class CompanyExtensions
    {
        /// <summary>
        /// Returns true if either argument is null, including when both are, so a missing side is
        /// treated as a change.
        /// </summary>
        internal static bool HasChanges(this Company existingCompany, Company incomingCompany)
        {
            if (existingCompany == null || incomingCompany == null)
                return true;

            // Any single differing property short-circuits to true before the collection checks
            // run. Properties not listed here are ignored.
            if (existingCompany.CompanyIdentifier != incomingCompany.CompanyIdentifier ||
                existingCompany.ProductID != incomingCompany.ProductID ||
                existingCompany.Name != incomingCompany.Name ||
                existingCompany.CountryCode != incomingCompany.CountryCode ||
                existingCompany.DisplayName != incomingCompany.DisplayName ||
                existingCompany.RegisteredCountry != incomingCompany.RegisteredCountry ||
                existingCompany.Telephone != incomingCompany.Telephone ||
                existingCompany.Mobile != incomingCompany.Mobile ||
                existingCompany.Website != incomingCompany.Website ||
                existingCompany.RegisteredLocation != incomingCompany.RegisteredLocation ||
                existingCompany.RegistrationNumber != incomingCompany.RegistrationNumber ||
                existingCompany.TaxNumber != incomingCompany.TaxNumber ||
                existingCompany.Email != incomingCompany.Email ||
                existingCompany.BusinessTypeCode != incomingCompany.BusinessTypeCode ||
                existingCompany.SiteCode != incomingCompany.SiteCode ||
                existingCompany.TORBETOROptIn != incomingCompany.TORBETOROptIn ||
                existingCompany.Active != incomingCompany.Active)
            {
                return true;
            }

            // The collection helpers run in this order, and each runs only if everything before it
            // matched.
            if (HasAddressChanges(existingCompany, incomingCompany))
                return true;

            if (HasUserChanges(existingCompany, incomingCompany))
                return true;

            if (HasConnectedBridgeChanges(existingCompany, incomingCompany))
                return true;

            return false;
        }

        private static bool HasAddressChanges(Company existingCompany, Company incomingCompany)
        {
            // ToList materialises each sequence once, so Count and the repeated lookups below do
            // not re-enumerate it. Null and empty give the same result.
            var existingAddresses = existingCompany.Addresses?.ToList() ?? new List<CompanyAddress>();
            var incomingAddresses = incomingCompany.Addresses?.ToList() ?? new List<CompanyAddress>();
            // Comparing counts first catches an added or removed address without looking at Ids.
            if (existingAddresses.Count != incomingAddresses.Count)
                return true;

            foreach (var incomingAddr in incomingAddresses)
            {
                // Lookup is by Id only, and if several existing addresses share an Id, the first
                // is used. Example: existing Ids 1 and 2 against incoming Ids 1 and 3 gives equal
                // counts, but Id 3 finds no match, so the method returns true.
                var existingAddr = existingAddresses.FirstOrDefault(a => a.Id == incomingAddr.Id);
                if (existingAddr == null)
                    return true;

                // Only these seven fields are compared. An address matched by Id that differs in
                // any other field counts as unchanged.
                if (existingAddr.Line1 != incomingAddr.Line1 ||
                    existingAddr.Line2 != incomingAddr.Line2 ||
                    existingAddr.City != incomingAddr.City ||
                    existingAddr.County != incomingAddr.County ||
                    existingAddr.Country != incomingAddr.Country ||
                    existingAddr.PostalCode != incomingAddr.PostalCode ||
                    existingAddr.State != incomingAddr.State)
                {
                    return true;
                }
            }

            return false; //No Changes
        }

        private static bool HasUserChanges(Company existingCompany, Company incomingCompany)
        {
            var existingUsers = existingCompany.Users?.ToList() ?? new List<User>();
            var incomingUsers = incomingCompany.Users?.ToList() ?? new List<User>();
            if (existingUsers.Count != incomingUsers.Count)
                return true;

            foreach (var incomingUser in incomingUsers)
            {
                // Users are matched by Id the same way as addresses. Only PayrollUserName,
                // PayrollUserId, Remove and SyncStatus are compared.
                var existingUser = existingUsers.FirstOrDefault(u => u.Id == incomingUser.Id);
                if (existingUser == null)
                    return true;

                if (existingUser.PayrollUserName != incomingUser.PayrollUserName ||
                    existingUser.PayrollUserId != incomingUser.PayrollUserId ||
                    existingUser.Remove != incomingUser.Remove ||
                    existingUser.SyncStatus != incomingUser.SyncStatus)
                {
                    return true;
                }
            }

            return false; //No Changes
        }

        private static bool HasConnectedBridgeChanges(Company existingCompany, Company incomingCompany)
        {
            var existingBridges = existingCompany.ConnectedBridges?.ToList() ?? new List<ConnectedBridge>();
            var incomingBridges = incomingCompany.ConnectedBridges?.ToList() ?? new List<ConnectedBridge>();
            if (existingBridges.Count != incomingBridges.Count)
                return true;

            foreach (var incomingBridge in incomingBridges)
            {
                // Bridges are matched by Id and compared on Version and Expires only.
                var existingBridge = existingBridges.FirstOrDefault(b => b.Id == incomingBridge.Id);
                if (existingBridge == null)
                    return true;

                if (existingBridge.Version != incomingBridge.Version ||
                    existingBridge.Expires != incomingBridge.Expires)
                {
                    return true;
                }
            }

            return false; //No Changes
        }
    }
}
