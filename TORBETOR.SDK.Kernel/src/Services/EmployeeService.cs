/*
 * Defines a service that sends employee records to a remote API and builds the request bodies from
 * the kernel's own employee model. The constructor points it at the configured cloud domain with
 * the caller's token. CreateEmployeeDto maps an employee onto the DTO, dropping empty strings,
 * invalid emails and malformed postcodes along the way. The caller then passes that DTO to
 * CreateEmployee or UpdateEmployee, which add an idempotency header and send it. GetEmployee is
 * separate: it looks employees up by code through a filtered GET. Every call builds its URL from
 * the ServiceSettings set in the constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Models.DTO.Services;
using TORBETOR.SDK.Kernel.Models.DTO.CB;

namespace TORBETOR.SDK.Kernel.Repo.Services
{
    internal class EmployeeService : BaseService
    {

        #region Constructors

        /// <summary>
        /// Each instance holds one auth token for its whole life, so a new token needs a new
        /// service.
        /// </summary>
        public EmployeeService(string authToken)
        {
            // The domain always gets an https scheme, and the token scheme comes from the shared
            // Globals. These values must be in ServiceSettings before the client is set up below.
            ServiceSettings = new Models.DTO.Services.Settings()
            {
                APIDomainUrl = $"https://{Globals.CurrentSettings.CloudAPIDomain}",
                TokenSchemeName = Globals.AuthorizationName,
                AuthToken = authToken
            };

            // Runs only after ServiceSettings holds the domain, scheme and token, so it must stay
            // after that assignment.
            InitClient();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Create a new employee
        /// </summary>
        /// <param name="X_Idempotency_Key"></param>
        /// <param name="tenantId"></param>
        /// <param name="employee"></param>
        /// <returns></returns>
        public async Task<ApiResult<Guid>> CreateEmployee(string X_Idempotency_Key, string tenantId, Models.DTO.CB.Employee employee)
        {
            //Endpoint
            var endPoint = $"/erm/v2/tenant/{tenantId}/employees";

            //Headers
            var headers = new (string header, string value)[]
            {
                ("X-Idempotency-Key", X_Idempotency_Key)
            };

            //Message and url 
            var logMessageHint = $"Create Employee Id: {employee.EmployeeId}";
            // The endpoint starts with a slash, so the domain in settings must not end with one,
            // or the URL gets a double slash.
            var url = ServiceSettings.APIDomainUrl + endPoint;

            //Make the call
            var result = await SendAsync<IdResult>(System.Net.Http.HttpMethod.Post, url, employee, logMessageHint, headers);
            // Creates uses version 2 of the route while updates use version 3. The status fields
            // are copied over first, whether or not the call succeeded.
            var newResult = new ApiResult<Guid>(result.Success, result.Message, result.StatusCode, result.FatalError);
            // The response is read as an IdResult. Only its Id is kept, and only when a payload
            // came back, so a failed call leaves Payload at its default.
            if (result.Payload != null) newResult.Payload = result.Payload.Id;
            return newResult;
        }

        /// <summary>
        /// Get employees by employee code
        /// </summary>
        /// <param name="employeeCode"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public async Task<ApiResult<List<IdResult>>> GetEmployee(string employeeCode, string tenantId)
        {
            //Endpoint
            var filterValue = Uri.EscapeDataString((employeeCode ?? string.Empty).Replace("'", "''"));
            // Single quotes in the code are doubled before escaping, so a code of O'Neil is sent
            // inside the quoted literal as O''Neil. A null code becomes an empty string, which
            // gives the filter EmployeeCode eq ''.
            var endPoint = $"/erm/v2/tenant/{tenantId}/employees?$filter=EmployeeCode eq '{filterValue}'";

            //Message and url 
            var url = ServiceSettings.APIDomainUrl + endPoint;

            //Make the call
            return await GetAsJsonAsync<List<IdResult>>(url);
        }



        /// <summary>
        /// Update an existing employee
        /// </summary>
        /// <param name="X_Idempotency_Key"></param>
        /// <param name="employeeId"></param>
        /// <param name="tenantId"></param>
        /// <param name="employee"></param>
        /// <returns></returns>
        public async Task<ApiResult<Guid>> UpdateEmployee(string X_Idempotency_Key, string employeeId, string tenantId, Models.DTO.CB.Employee employee)
        {
            // Endpoint
            var endPoint = $"/erm/v3/tenant/{tenantId}/employees/{employeeId}";

            // Headers
            var headers = new (string header, string value)[]
            {
                ("X-Idempotency-Key", X_Idempotency_Key)
            };

            // Message and URL 
            var logMessageHint = $"Update Employee Id: {employee.EmployeeId}";
            // The employeeId in the route is passed in separately. The EmployeeId inside the body
            // is used only for the log hint.
            var url = ServiceSettings.APIDomainUrl + endPoint;

            // Make the API call
            var result = await SendAsync<string>(System.Net.Http.HttpMethod.Put, url, employee, logMessageHint, headers);
            // The response is read as a string and thrown away. Only the success, message, status
            // and fatal-error fields reach the caller, and no Guid payload is set.
            return new ApiResult<Guid>(result.Success, result.Message, result.StatusCode, result.FatalError);
        }


        /// <summary>
        /// Empty optional strings become null throughout. WorkEndDate is kept only when a
        /// TerminationCode is present, so an active employee sends no end date even if one is
        /// stored. Every address is sent with country ZA, a fixed locale and the MainAddress type,
        /// whatever its original type.
        /// </summary>
        public Models.DTO.CB.Employee CreateEmployeeDto(Models.Employee employee, string source)
        {
            //Copy collections 
            var addresses = employee.Addresses;
            // Emails and phone numbers are null-checked below, but addresses are enumerated
            // directly, so Addresses must not be null.
            var emailAddresses = employee.EmailAddresses;
            var phoneNumbers = employee.PhoneNumbers;

            //Create main dto
            var dto = new Models.DTO.CB.Employee
            {
                EmployeeId = employee.Id,
                Name = employee.Name,
                EmployeeCode = employee.EmployeeCode,
                Position = string.IsNullOrEmpty(employee.Position) ? null : employee.Position,
                WorkStartDate = employee.WorkStartDate,
                WorkEndDate = string.IsNullOrEmpty(employee.TerminationCode) ? null : employee.WorkEndDate,
                TerminationReason = string.IsNullOrEmpty(employee.TerminationReason) ? null : employee.TerminationReason,
                TerminationCode = string.IsNullOrEmpty(employee.TerminationCode) ? null : employee.TerminationCode,
                PayrollRecordComplete = true,
                LastPayRun = employee.LastPayRun,
                SubType = new SubType { Id = "Individual" },
                Person = new Person
                {
                    Title = employee.Title,
                    FirstNames = employee.FirstNames,
                    LastNames = employee.LastNames,
                    DateOfBirth = employee.DateOfBirth
                }
            };

            //Add addresses 
            dto.Addresses.AddRange(addresses.Select(x => new Address
            {
                Name = string.IsNullOrEmpty(x.Name) ? null : x.Name,
                AddressLine1 = string.IsNullOrEmpty(x.AddressLine1) ? null : x.AddressLine1,
                AddressLine2 = string.IsNullOrEmpty(x.AddressLine2) ? null : x.AddressLine2,
                Province = string.IsNullOrEmpty(x.Province) ? null : x.Province,
                City = string.IsNullOrEmpty(x.City) ? null : x.City,
                Suburb = string.IsNullOrEmpty(x.Suburb) ? null : x.Suburb,
                PostCode = IsValidPostalCode(x.PostalCode) ? x.PostalCode : null,
                CountryCode = "ZA",
                Locale = new Locale { Id = "67c394f0-0be1-5861-7911-5759e8fe8c10" },
                AddressTypes = new List<AddressType> { new AddressType { Id = "MainAddress" } }
            }));

            //Add emailAddress

            if (emailAddresses != null)
            {
                // The list is replaced only when the source has emails. A source with no emails
                // leaves whatever the DTO starts with.
                dto.EmailAddresses = new List<EmailAddressData>();
                foreach (var x in emailAddresses)
                {
                    // Invalid addresses are skipped quietly rather than failing the whole
                    // employee, so the list can end up empty.
                    if (IsValidEmail(x.EmailAddress))
                    {
                        dto.EmailAddresses.Add(new EmailAddressData
                        {
                            EmailAddress = x.EmailAddress,
                            IsMainEmail = x.IsMainEmail,
                            EmailType = new EmailType { Id = "MainEmail" }
                        });
                    }
                }
            }


            //Add phone numbers
            if (phoneNumbers != null)
            {
                dto.PhoneNumbers = new List<PhoneNumber>();
                // Phone numbers are copied as given, with no validation, and every one is typed
                // MainPhoneNumber.
                dto.PhoneNumbers.AddRange(phoneNumbers.Select(x => new PhoneNumber
                {
                    Number =  x.Number,
                    IsMainNumber = x.IsMainNumber,
                    PhoneNumberType = new PhoneNumberType { Id = "MainPhoneNumber" }
                }));
            }

            //Set custom settings
            dto.Settings.Add(new SettingsData { Key = "EmploymentVerificationOptOut", Value = "false" });

            //Set additional references
            var additionalRegistrationNumbers = new List<AdditionalRegistrationNumbers>();
            // Each registration number is added only when it is non-empty, so an employee with
            // neither ID nor tax number sends neither.
            if (!string.IsNullOrEmpty(employee.IdNumber))
                additionalRegistrationNumbers.Add(new AdditionalRegistrationNumbers { RegistrationNumberType = new RegistrationNumberType { Id = "EmployeeIdNumber" }, RegistrationNumber = employee.IdNumber });
            if (!string.IsNullOrEmpty(employee.TaxNumber))
                additionalRegistrationNumbers.Add(new AdditionalRegistrationNumbers { RegistrationNumberType = new RegistrationNumberType { Id = "EmployeeTaxNumber" }, RegistrationNumber = employee.TaxNumber });
            // Passport data is sent only when both the number and the country are present.
            if (!string.IsNullOrEmpty(employee.PassportNumber) && !string.IsNullOrEmpty(employee.PassportCountry))
            {
                // The passport number goes straight onto the DTO list, so it comes before the ID,
                // tax and passport-country entries added by the AddRange below.
                dto.AdditionalRegistrationNumbers.Add(new AdditionalRegistrationNumbers { RegistrationNumberType = new RegistrationNumberType { Id = "PassportNumber" }, RegistrationNumber = employee.PassportNumber });
                additionalRegistrationNumbers.Add(new AdditionalRegistrationNumbers { RegistrationNumberType = new RegistrationNumberType { Id = "PassportCountry" }, RegistrationNumber = string.IsNullOrEmpty(employee.PassportCountry) ? null : employee.PassportCountry });
            }


            //Add registration numbers
            dto.AdditionalRegistrationNumbers.AddRange(additionalRegistrationNumbers);

            //Add external reference
            dto.External = new External
            {
                Id = employee.EmployeeIdentifier.Length < 3 ? $"PAS{employee.EmployeeIdentifier}" : employee.EmployeeIdentifier,
                Source = source
            };

            //Return the dto
            return dto;

        }
        /// <summary>
        /// Returns true only when the address has no whitespace, parses as a MailAddress, and
        /// parses back to exactly the same text.
        /// </summary>
        private bool IsValidEmail(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress) || emailAddress.Any(char.IsWhiteSpace))
            {
                return false;
            }

            try
            {
                var mailAddress = new System.Net.Mail.MailAddress(emailAddress);
                return mailAddress.Address == emailAddress;
            }
            catch
            {
                // A parse failure means invalid, so bad input never throws out of the DTO mapping.
                return false;
            }
        }


        /// <summary>
        /// Accepts only 4 to 6 digits and nothing else: "0001" and "123456" pass, while "123",
        /// "1234567" and "12 34" fail. Null or empty fails.
        /// </summary>
        private bool IsValidPostalCode(string postalCode)
        {
            if (string.IsNullOrEmpty(postalCode))
            {
                return false;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(postalCode, @"^\d{4,6}$");
        }

        #endregion

    }
}
