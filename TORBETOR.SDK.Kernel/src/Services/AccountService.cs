/*
 * Wraps calls to a remote account service: provisioning accounts, updating businesses and their
 * addresses, switching one product feature, setting subscription expiry, looking up an account
 * owner and fetching an M2M token. Each call method joins a fixed path to a domain taken from
 * ServiceSettings and hands the request to the inherited SendAsync or GetAsJsonAsync. Every write
 * call passes the caller's Guid as an X-Idempotency-Key header. The Create*Dto methods map a
 * Company, and for provisioning a user, into the request objects that the provisioning and update
 * calls send. The CB and ORG variants differ mainly in path prefix and in how the payload places
 * licences, account and address.
 */
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Models.DTO;
using TORBETOR.SDK.Kernel.Models.DTO.CB;
using TORBETOR.SDK.Kernel.Models.DTO.Services;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TORBETOR.SDK.Kernel.Repo.Services
{
    /// <summary>
    /// Wraps the cloud bridge (CB) and organisation (ORG) endpoints for provisioning, business
    /// updates, the employment verification feature and subscription expiry. It also builds the
    /// request DTOs from a Company.
    /// </summary>
    internal class AccountService : BaseService
    {
        #region Constructor
        /// <summary>
        /// ServiceSettings must be filled before InitClient runs, since the domains and auth token
        /// come from it.
        /// </summary>
        public AccountService(string authToken)
        { 
            // The configured domain values are joined directly after the scheme prefix, so they
            // must be bare host names; a value that already carries a scheme would end up with
            // two.
            ServiceSettings = new Models.DTO.Services.Settings
            {
                APIDomainUrl = $"https://{Globals.CurrentSettings.CloudAPIDomain}",
                IDDomainUrl = $"https://{Globals.CurrentSettings.CloudIDDomain}",
                TokenSchemeName = Globals.AuthorizationName,
                AuthToken = authToken
            };
            InitClient();
        }
        #endregion

        #region Public Methods
        public async Task<ApiResult<AuthResult>> GetM2MToken(AuthRequest authRequest)
        {
            // Tokens are requested from the identity domain. Every other call goes to the API
            // domain.
            string path = $"/oauth/token";
            string logMessageHint = $"Get M2M Token";
            string url = $"{ServiceSettings.IDDomainUrl}{path}";
            // No idempotency header is passed here, unlike the provisioning and update calls, and
            // the AuthRequest object itself is the request body.
            return await SendAsync<AuthResult>(HttpMethod.Post, url, authRequest, logMessageHint);
        }
        public async Task<ApiResult<AccountProvisionResult>> ProvisionAccountCB(Guid X_Idempotency_Key, AccountProvision accountProvision)
        {
            string path = $"/bridge/v4/provision/account";
            // The caller's Guid goes out as the X-Idempotency-Key header. A repeat of the same
            // logical request should reuse the same Guid.
            var x_Idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // The log hint reads accountProvision.Business before anything is sent, so a payload
            // with a null Business throws here. CreateCBProvisionDto always sets Business.
            string logMessageHint = $"Provision CB Company Id: {accountProvision.Business.CompanyId}";
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // The typed result comes back wrapped in ApiResult, so callers check that wrapper
            // rather than catching HTTP errors from this method.
            return await SendAsync<AccountProvisionResult>(HttpMethod.Post, url, accountProvision, logMessageHint, x_Idempotency_Key);
        }
        public async Task<ApiResult<AccountProvisionResult>> ProvisionAccountORG(Guid X_Idempotency_Key, AccountProvision accountProvision)
        {
            // Same request flow as ProvisionAccountCB, but against the organisation v3
            // provisioning path instead of bridge v4.
            string path = $"/organisation/v3/provision/account";
            var x_Idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // As in the CB call, a null Business throws while the log hint is built, before the
            // request goes out.
            string logMessageHint = $"Provision Org Company Id: {accountProvision.Business.CompanyId}";
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            return await SendAsync<AccountProvisionResult>(HttpMethod.Post, url, accountProvision, logMessageHint, x_Idempotency_Key);
        }
        public async Task<ApiResult<string>> UpdateBusinessCB(Guid X_Idempotency_Key, BusinessUpdate businessUpdate)
        {
            // BusinessId is appended to the path as it stands. For example, BusinessId "b1" gives
            // /bridge/v1/Businesses/b1, and a null BusinessId leaves the path ending in a slash.
            string path = $"/bridge/v1/Businesses/" + businessUpdate.BusinessId;
            (string, string) idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            string logMessageHint = $"Update CB Company Id: {businessUpdate.CompanyId}";
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // System.Net.Http in .NET Framework 4.8 has no HttpMethod.Patch, so the verb is built
            // from its name.
            HttpMethod patch = new HttpMethod("PATCH");
            // The whole BusinessUpdate, its CompanyId included, is the PATCH body. The result is
            // read as a plain string.
            return await SendAsync<string>(patch, url, businessUpdate, logMessageHint, idempotency_Key);
        }
        public async Task<ApiResult<string>> UpdateBusinessORG(Guid X_Idempotency_Key, BusinessUpdate businessUpdate)
        {
            // Mirror of UpdateBusinessCB under the organisation prefix, with the same PATCH verb
            // built by name and the same body.
            string path = $"/organisation/v1/businesses/" + businessUpdate.BusinessId;
            (string, string) idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            string logMessageHint = $"Update ORG Company Id: {businessUpdate.CompanyId}";
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            HttpMethod patch = new HttpMethod("PATCH");
            return await SendAsync<string>(patch, url, businessUpdate, logMessageHint, idempotency_Key);
        }
        public async Task<ApiResult<string>> UpdateTORBETORFeature(Guid X_Idempotency_Key, Company company, bool enabled)
        {
            // First() throws InvalidOperationException when ConnectedBridges is empty. Only the
            // first bridge's product code and licence type build the path.
            var productSubscription = company.ConnectedBridges.First();
            // This is the only feature this method can change. The tenant and the first bridge's
            // product fields choose where it is set.
            string productFeature = "employment_verification";
            string path = $"/organisation/v1/tenants/{company.TenantId}/Products/" +
                $"{productSubscription.ProductCode}/LicenseType/" +
                $"{productSubscription.ProductLicenseType}/feature/" +
                $"{productFeature}";
            // For tenant T, product code P and licence type L, the path comes out as
            // /organisation/v1/tenants/T/Products/P/LicenseType/L/feature/employment_verification.
            var idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // This label is passed to SendAsync alongside the request. It carries the company id
            // and the requested state.
            string logMessageHint = $"Update TORBETOR Feature Company Id: {company.Id} Status: {enabled}";
            // The body is an anonymous object with a single Enabled flag.
            var body = new { Enabled = enabled };
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // One PUT both enables and disables the feature, depending on the flag. The first
            // three arguments are named in their own positions, so the two trailing positional
            // arguments stay valid C#.
            return await SendAsync<string>(method: HttpMethod.Put, url: url, body: body, logMessageHint, idempotency_Key);
        }
        public async Task<ApiResult<string>> UpdateExpiresCB(Guid X_Idempotency_Key, Company company)
        {
            // Only the first connected bridge is used, and an empty ConnectedBridges throws. Its
            // AccountId and ProductSubscriptionId form the path.
            var productSubscription = company.ConnectedBridges.First();
            string path = $"/bridge/v1/accounts/" +
                $"{productSubscription.AccountId}" +
                $"/product-subscriptions/" +
                $"{productSubscription.ProductSubscriptionId}";
            (string, string) idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // The hint prints Expires as stored, so a null Expires logs as empty while the body
            // below sends a substituted date. The log and the request differ in that case.
            string logMessageHint = $"Update Product Subscription Expire date: {company.SiteCode}" +
                $" Expires: {productSubscription.Expires}";
            // The endpoint is sent a one-element list, so the body serialises as a JSON array, not
            // a single object.
            List<ProductLicenceOrg> body = new List<ProductLicenceOrg> { new ProductLicenceOrg { 
                // Null product code and licence type are sent as empty strings. A null Expires
                // becomes local time now plus 30 days, worked out at call time, so a retry later
                // in the day sends a different value under the same idempotency key.
                ProductCode = productSubscription.ProductCode ?? "",
                ProductLicenseType = productSubscription.ProductLicenseType ?? "",
                Expires = productSubscription.Expires ?? DateTime.Now.AddDays(30)
            } }; 
            // The response is read as a plain string, like the other update calls.
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            return await SendAsync<string>(method: HttpMethod.Put, url: url, body: body, logMessageHint, idempotency_Key);
        }
        public async Task<ApiResult<string>> UpdateExpiresORG(Guid X_Idempotency_Key, Company company)
        {
            // First() throws on an empty ConnectedBridges, and only that first bridge's AccountId
            // and ProductSubscriptionId are used.
            var productSubscription = company.ConnectedBridges.First();
            // Same path shape as UpdateExpiresCB, under the organisation prefix.
            string path = $"/organisation/v1/accounts/" +
                $"{productSubscription.AccountId}" +
                $"/product-subscriptions/" +
                $"{productSubscription.ProductSubscriptionId}";
            (string, string) idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // As in the CB variant, a null Expires logs as empty while the body gets the
            // substituted date.
            string logMessageHint = $"Update Product Subscription Expire date: {company.SiteCode}" +
                $" Expires: {productSubscription.Expires}";
            // The body is built the same way as in UpdateExpiresCB: a one-element list with
            // empty-string and now-plus-30-days fallbacks.
            List<ProductLicenceOrg> body = new List<ProductLicenceOrg> { new ProductLicenceOrg {
                ProductCode = productSubscription.ProductCode ?? "",
                ProductLicenseType = productSubscription.ProductLicenseType ?? "",
                Expires = productSubscription.Expires ?? DateTime.Now.AddDays(30)
            } };

            // The same PUT with the same list body as the CB variant, differing only in the domain
            // path prefix.
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            return await SendAsync<string>(method: HttpMethod.Put, url: url, body: body, logMessageHint, idempotency_Key);
        }
        public async Task<ApiResult<AccountOwnerByEmailResult>> GetAccountOwnerByEmail(string emailAddress)
        {
            // The email address is appended to the path as given, so any characters in it reach
            // the URL unchanged.
            string path = $"/organisation/v1/accounts/owner-email/" + emailAddress;
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // This read goes through GetAsJsonAsync, so no idempotency header and no log hint go
            // with it.
            return await GetAsJsonAsync<AccountOwnerByEmailResult>(url);
        }
        public async Task<ApiResult<List<IdResult>>> GetBusinessAddressId(string businessId)
        {

            // Returns the ids of a business's addresses. These are the values
            // UpdateBusinessAddress expects in BusinessAddress.ExternalId.
            string path = $"/organisation/v1/businesses/" + businessId + "/addresses";
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // The result is a list of id objects, one per address, which may be empty if the
            // business has none.
            return await GetAsJsonAsync<List<IdResult>>(url);
        }
        public async Task<ApiResult<string>> UpdateBusinessAddress(Guid X_Idempotency_Key, BusinessUpdate businessUpdate)
        {
            // BusinessAddress must be non-null, since its ExternalId is read at once to build the
            // path.
            var address = businessUpdate.BusinessAddress;
            // The address ExternalId is the path segment, and the same address object, ExternalId
            // included, is the body.
            string path = $"/organisation/v1/businesses/" + businessUpdate.BusinessId + 
                $"/addresses/" + address.ExternalId;
            (string, string) idempotency_Key = ("X-Idempotency-Key", X_Idempotency_Key.ToString());
            // This label goes to SendAsync along with the request, as in the other update calls.
            string logMessageHint = $"Update Business Address Company Id: {businessUpdate.CompanyId}";
            var body = address;
            string url = $"{ServiceSettings.APIDomainUrl}{path}";
            // PATCH is built by name here as well, as in UpdateBusinessCB.
            HttpMethod patch = new HttpMethod("PATCH");
            // The placeholder address from CreateBusinessUpdateDto has no ExternalId, so a DTO
            // built that way gives a path ending in /addresses/.
            return await SendAsync<string>(patch, url, body, logMessageHint, idempotency_Key);
        }

        #endregion

        /// <summary>
        /// Builds a bridge provisioning request. Empty company fields become null or fixed South
        /// African defaults, so optional values are omitted rather than sent as empty strings.
        /// </summary>
        public AccountProvision CreateCBProvisionDto(Company company,  Models.User user)
        {
            AccountProvision accountProvision = new AccountProvision();

            // With no address the CB payload still gets a placeholder business address: Line1 "Not
            // Provided", country "ZA".
            var address = company.Addresses.FirstOrDefault();
            // First() throws InvalidOperationException when ConnectedBridges is empty, so the
            // company must have at least one bridge before this is called.
            var connectedBridge = company.ConnectedBridges.First();
            // Application prefers the bridge's ProductName. Failing that, ProductID 1, 6 and 7 map
            // to fixed names, and any other ProductID leaves it null. LicenceData is JSON built by
            // hand with both values quoted as strings. For example, ProductID 6 and SiteCode "S1"
            // give {"ProductID":"6","SerialNo":"S1"}.
            accountProvision.Licence = new Licence
            {
                Application = connectedBridge.ProductName ?? (company.ProductID == 1 ? "PastelPayroll" : (company.ProductID == 6 ? "VIPClassic" : (company.ProductID == 7 ? "VIPPremier" : null))),
                Provider = connectedBridge.LicenseProvider == null ? "SageZAPayroll" : connectedBridge.LicenseProvider,
                LicenceData = $"{{\"ProductID\":\"{company.ProductID}\",\"SerialNo\":\"{company.SiteCode}\"}}",
                Version = connectedBridge.Version == null ? "1.0" : connectedBridge.Version,
            };
            // The CB payload always identifies the account by SiteCode as an external id. The ORG
            // builder can instead attach to a known account id.
            accountProvision.Account = new Account
            {
                ExternalId = company.SiteCode,
                ExternalSource = "SageZA"
            };

            // SiteCode fills all four subscription ids. Origin is a fixed value here, while the
            // ORG builder takes it from the bridge's LicenseProvider.
            accountProvision.ProductSubscription = new ProductSubscription
            {
                BackOfficeId = company.SiteCode,
                BackOfficeSource = "CRM",
                ManagingAccountId = company.SiteCode,
                SubscriptionId = company.SiteCode,
                Origin = "Unknown"
            };

            // The licence expiry is a fixed parsed value, not the bridge's Expires. Because its
            // day and month are equal, the parse gives the same date under day-first and
            // month-first cultures.
            accountProvision.ProductLicences.Add(new ProductLicenceCB
            {
                Product = connectedBridge.ProductCode,
                ProductLicenseType = connectedBridge.ProductLicenseType,
                Expires = DateTime.Parse("06/06/2027")
            });

            // Locale falls back to "en-ZA". Unlike the ORG user, no ExternalId or ExternalSource
            // is set.
            accountProvision.User = new Models.DTO.CB.User
            {
                Email = user.Email,
                FirstName = user.FirstName,
                LastName = user.LastName,
                Initials = user.Initials,
                Locale = connectedBridge.Locale == null ? "en-ZA" : connectedBridge.Locale
            };

            // ExternalId falls back to CompanyIdentifier when ExternalId is empty.
            // RegisteredCountry and CountryCode both come from company.CountryCode. An empty
            // address Country falls back to company.CountryCode without the "ZA" default, so an
            // empty address country with a null CountryCode sends Country null while the top-level
            // CountryCode is "ZA".
            accountProvision.Business = new Business
            {
                CompanyId = company.Id,
                Name = company.Name,
                ExternalId = string.IsNullOrEmpty(company.ExternalId) ? company.CompanyIdentifier : company.ExternalId,
                ExternalSource = company.SiteCode,
                RegisteredCountry = string.IsNullOrEmpty(company.CountryCode) ? "ZA" : company.CountryCode,
                RegisteredLocation = string.IsNullOrEmpty(company.RegisteredLocation) ? "RZA" : company.RegisteredLocation,
                RegistrationNumber = string.IsNullOrEmpty(company.RegistrationNumber) ? null : company.RegistrationNumber,
                CountryCode = string.IsNullOrEmpty(company.CountryCode) ? "ZA" : company.CountryCode,
                TaxNumber = string.IsNullOrEmpty(company.TaxNumber) ? null : company.TaxNumber,
                BusinessAddress = address != null ? new BusinessAddress
                {
                    Type = "Business",
                    Line1 = string.IsNullOrEmpty(address.Line1) ? "Not Provided" : address.Line1,
                    Line2 = string.IsNullOrEmpty(address.Line2) ? null : address.Line2,
                    County = string.IsNullOrEmpty(address.County) ? null : address.County,
                    City = string.IsNullOrEmpty(address.City) ? null : address.City,
                    PostCode = string.IsNullOrEmpty(address.PostalCode) ? null : address.PostalCode,
                    State = string.IsNullOrEmpty(address.State) ? null : address.State,
                    Country = string.IsNullOrEmpty(address.Country) ? company.CountryCode : address.Country
                } : new BusinessAddress
                {
                    Type = "Business",
                    Line1 = "Not Provided",
                    Country = "ZA"
                },
                Telephone = string.IsNullOrEmpty(company.Telephone) ? null : company.Telephone,
                Website = string.IsNullOrEmpty(company.Website) ? null : company.Website,
            };
            // The returned DTO carries its licence in the top-level ProductLicences, which is the
            // form ProvisionAccountCB sends.
            return accountProvision;
        }
        /// <summary>
        /// Builds an organisation provisioning request, either for a new account or for an existing
        /// one identified by accountId.
        /// </summary>
        public AccountProvision CreateORGProvisionDto(Context db, Company company, Models.User user, string accountId)
        {
            try
            {
                AccountProvision accountProvision = new AccountProvision();

                // With no address the ORG payload gets the same placeholder business address as
                // the CB one: Line1 "Not Provided", country "ZA".
                var address = company.Addresses.FirstOrDefault();
                // First() throws on an empty ConnectedBridges. The catch below rethrows with the
                // original stack, so callers see the same exception.
                var connectedBridge = company.ConnectedBridges.First();

                // A known accountId attaches the subscription to that account by Id alone, and no
                // User is sent. An empty or null accountId creates a new account keyed by
                // SiteCode, with the user as owner.
                if (!string.IsNullOrEmpty(accountId))
                {
                    accountProvision.Account = new Account
                    {
                        Id = accountId
                    };
                }
                else
                {
                    accountProvision.Account = new Account
                    {
                        ExternalId = company.SiteCode,
                        ExternalSource = "SageZA"
                    };
                    // Unlike the CB user, Locale is not defaulted, so a null bridge Locale is sent
                    // as null. The user's Id is sent as a string external id under the company's
                    // SiteCode.
                    accountProvision.User = new Models.DTO.CB.User
                    {
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        Initials = user.Initials,
                        Locale = connectedBridge.Locale,
                        ExternalId = user.Id.ToString(),
                        ExternalSource = company.SiteCode
                    };
                }
                // Origin comes straight from the bridge's LicenseProvider and may be null. The
                // four ids are SiteCode, as in the CB payload.
                accountProvision.ProductSubscription = new ProductSubscription
                {
                    BackOfficeId = company.SiteCode,
                    BackOfficeSource = "CRM",
                    ManagingAccountId = company.SiteCode,
                    SubscriptionId = company.SiteCode,
                    Origin = connectedBridge.LicenseProvider
                };
                accountProvision.ProductSubscription.ProductLicenses = new List<ProductLicenceOrg>()
                {
                    new ProductLicenceOrg
                    {
                        // The bridge's product code and licence type are copied without fallbacks.
                        // The expiry is the same fixed value the CB builder uses.
                        ProductCode = connectedBridge.ProductCode,
                        ProductLicenseType = connectedBridge.ProductLicenseType,
                        Expires = DateTime.Parse("06/06/2027")
                    }
                };

                // The org payload carries its licence inside ProductSubscription.ProductLicenses,
                // so the top-level list is cleared here. The CB payload does the reverse and adds
                // to the top-level ProductLicences.
                accountProvision.ProductLicences = null;

                // DisplayName falls back to Name. ExternalId is always CompanyIdentifier, with no
                // ExternalId preference, and RegisteredCountry reads company.RegisteredCountry
                // rather than CountryCode. Addresses go in a one-element list. Line1 is copied
                // even when empty, Country becomes null when empty, and no State is set.
                accountProvision.Business = new Business
                {
                    CompanyId = company.Id,
                    Name = company.Name,
                    DisplayName = string.IsNullOrEmpty(company.DisplayName) ? company.Name : company.DisplayName,
                    ExternalId = company.CompanyIdentifier,
                    ExternalSource = company.SiteCode,
                    RegisteredCountry = string.IsNullOrEmpty(company.RegisteredCountry) ? "ZA" : company.RegisteredCountry,
                    RegisteredLocation = string.IsNullOrEmpty(company.RegisteredLocation) ? "RZA" : company.RegisteredLocation,
                    RegistrationNumber = string.IsNullOrEmpty(company.RegistrationNumber) ? null : company.RegistrationNumber,
                    TaxNumber = string.IsNullOrEmpty(company.TaxNumber) ? null : company.TaxNumber,
                    Telephone = string.IsNullOrEmpty(company.Telephone) ? null : company.Telephone,
                    Mobile = string.IsNullOrEmpty(company.Mobile) ? null : company.Mobile,
                    Website = string.IsNullOrEmpty(company.Website) ? null : company.Website,
                    CountryCode = string.IsNullOrEmpty(company.CountryCode) ? "ZA" : company.CountryCode,
                    BusinessAddresses = new List<BusinessAddress>()
                    {
                        address != null ? new BusinessAddress
                        {
                            Type = "Business",
                            Line1 = address.Line1,
                            Line2 = string.IsNullOrEmpty(address.Line2) ? null : address.Line2,
                            County = string.IsNullOrEmpty(address.County) ? null : address.County,
                            City = string.IsNullOrEmpty(address.City) ? null : address.City,
                            PostCode = string.IsNullOrEmpty(address.PostalCode) ? null : address.PostalCode,
                            Country = string.IsNullOrEmpty(address.Country) ? null : address.Country
                        } : new BusinessAddress
                        {
                            Type = "Business",
                            Line1 = "Not Provided",
                            Country = "ZA"
                        }
                    }
                };
                // The returned DTO has ProductLicences null and the licence inside
                // ProductSubscription, the form ProvisionAccountCB's ORG counterpart sends.
                return accountProvision;
            }
            catch (Exception)
            {
                throw;
            }
            
        }

        public BusinessUpdate CreateBusinessUpdateDto(Company company)
        {
            // A company with no addresses gets the provisioning placeholder address. BusinessId
            // requires at least one connected bridge.
            CompanyAddress address = company.Addresses.FirstOrDefault();
            // BusinessId is the bridge value turned into a string. The address keeps ExternalId,
            // so the DTO can feed UpdateBusinessAddress directly. RegisteredCountry comes from
            // CountryCode, as in the CB provisioning payload, and there is no DisplayName, Mobile
            // or CountryCode field.
            return new BusinessUpdate
            {
                CompanyId = company.Id,
                BusinessId = company.ConnectedBridges.First().BusinessId.ToString(),
                Name = company.Name,
                RegisteredCountry = string.IsNullOrEmpty(company.CountryCode) ? "ZA" : company.CountryCode,
                RegisteredLocation = string.IsNullOrEmpty(company.RegisteredLocation) ? "RZA" : company.RegisteredLocation,
                RegistrationNumber = string.IsNullOrEmpty(company.RegistrationNumber) ? null : company.RegistrationNumber,
                TaxNumber = string.IsNullOrEmpty(company.TaxNumber) ? null : company.TaxNumber,
                Telephone = string.IsNullOrEmpty(company.Telephone) ? null : company.Telephone,
                Website = string.IsNullOrEmpty(company.Website) ? null : company.Website,
                BusinessAddress = address != null ? new BusinessAddress
                {
                    ExternalId = address.ExternalId,
                    Type = "Business",
                    Line1 = address.Line1,
                    Line2 = string.IsNullOrEmpty(address.Line2) ? null : address.Line2,
                    County = string.IsNullOrEmpty(address.County) ? null : address.County,
                    City = string.IsNullOrEmpty(address.City) ? null : address.City,
                    PostCode = string.IsNullOrEmpty(address.PostalCode) ? null : address.PostalCode,
                    Country = string.IsNullOrEmpty(address.Country) ? null : address.Country
                } : new BusinessAddress
                {
                    Type = "Business",
                    Line1 = "Not Provided",
                    Country = "ZA"
                }
            };
        }
    }
}
