/*
 * Defines a service that sends payslips for an employee to a document API and builds their request
 * body. The constructor points it at the configured cloud domain with the caller's token.
 * CreatePayslipDto merges a company, an employee and a payslip into one flat DTO. It picks a
 * single employee address and the first company address. Amounts are rounded to cents, and display
 * text goes through ReplaceCharacters so that brackets, backticks, backslashes, hyphens and pipes
 * are replaced. The resulting DTO is sent with CreatePayslip or UpdatePayslip, each of which adds
 * the Guid idempotency key as a header.
 */
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Models.DTO.CB;
using TORBETOR.SDK.Kernel.Models.DTO.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TORBETOR.SDK.Kernel.Repo.Services
{
    internal class PayslipService : BaseService
    {
        #region Constructors

        /// <summary>
        /// Each instance holds one auth token for its whole life, so a new token needs a new
        /// service.
        /// </summary>
        public PayslipService(string authToken)
        {
            // The domain always gets an https scheme. These settings must be in place before the
            // client is set up below.
            ServiceSettings = new Models.DTO.Services.Settings()
            {
                APIDomainUrl = $"https://{Globals.CurrentSettings.CloudAPIDomain}",
                TokenSchemeName = Globals.AuthorizationName,
                AuthToken = authToken
            };

            // Must stay after the ServiceSettings assignment, since the client is set up from
            // those values.
            InitClient();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Round a double to two decimals
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private decimal RoundToTwoDecimals(double? value)
        {
            // A null value becomes 0.00. This rounds to the nearest cent: 12.3456 gives 12.35. An
            // exact midpoint goes to the even cent, so 0.125 gives 0.12.
            return (decimal)Math.Round(value ?? 0f, 2);
        }

        /// <summary>
        /// Create a new payslip
        /// </summary>
        /// <param name="X_Idempotency_Key"></param>
        /// <param name="employeeId"></param>
        /// <param name="tenantId"></param>
        /// <param name="payslip"></param>
        /// <returns></returns>
        public async Task<ApiResult<IdResult>> CreatePayslip(Guid X_Idempotency_Key, string employeeId, string tenantId, Models.DTO.CB.Payslip payslip)
        {
            //Endpoint
            var endPoint = $"/documents/v1/za/tenant/{tenantId}/employees/{employeeId}/ev-payrolls";

            //Headers
            var headers = new (string header, string value)[]
            {
                ("X-Idempotency-Key", X_Idempotency_Key.ToString())
            };

            //Message and url 
            var logMessageHint = $"Create Payslip Id: {payslip.Id}";
            // The route is specific to ZA and scoped by both tenant and employee.
            var url = ServiceSettings.APIDomainUrl + endPoint;

            //Make the call
            var result = await SendAsync<IdResult>(System.Net.Http.HttpMethod.Post, url, payslip, logMessageHint, headers);

            // The SendAsync result is returned unchanged, so the caller sees the status and
            // payload exactly as received.
            return result;
        }

        /// <summary>
        /// Update an existing payslip
        /// </summary>
        /// <param name="X_Idempotency_Key"></param>
        /// <param name="employeeId"></param>
        /// <param name="tenantId"></param>
        /// <param name="evPayrollId"></param>
        /// <param name="payslip"></param>
        /// <returns></returns>
        public async Task<ApiResult<IdResult>> UpdatePayslip(Guid X_Idempotency_Key, string employeeId, string tenantId, string evPayrollId, Models.DTO.CB.Payslip payslip)
        {
            // Endpoint
            var endPoint = $"/documents/v1/za/tenant/{tenantId}/employees/{employeeId}/ev-payrolls/{evPayrollId}";
            // Headers
            var headers = new (string header, string value)[]
            {
                ("X-Idempotency-Key", X_Idempotency_Key.ToString())
            };

            // Message and URL 
            var logMessageHint = $"Update Payslip Id: {payslip.Id}";
            // The evPayrollId in the route chooses which payslip is replaced. payslip.Id is used
            // only for the log hint.
            var url = ServiceSettings.APIDomainUrl + endPoint;

            // Make the call
            var result = await SendAsync<IdResult>(System.Net.Http.HttpMethod.Put, url, payslip, logMessageHint, headers);
            // The result is returned unchanged, the same as on create.
            return result;
        }


        /// <summary>
        /// Enum-backed fields are sent as member names: a PayFrequency stored as an int becomes its
        /// enum name, or its number if it is not a defined member. Null amounts become 0.00. Empty
        /// text fields become null rather than empty strings.
        /// </summary>
        public Models.DTO.CB.Payslip CreatePayslipDto(Models.Company company, Models.Employee employee, Models.Payslip payslip)
        {
            //Find correct address
            var sourceCompanyAddress = company.Addresses.FirstOrDefault();
            // The employee address is chosen in order of preference: a Reporting address first,
            // then a Residential one, then any address. Each choice must have an AddressLine1 of
            // at least two characters, and a null line fails the length test.
            var employeeAddress = employee.Addresses.Where(x => x.Type == "Reporting" && x.AddressLine1?.Length >= 2).FirstOrDefault();
            employeeAddress = employeeAddress ?? employee.Addresses.Where(x => x.Type == "Residential" && x.AddressLine1?.Length >= 2).FirstOrDefault();
            // If no address qualifies, employeeAddress stays null and every employee address field
            // is left unset.
            employeeAddress = employeeAddress ?? employee.Addresses.Where(x => x.AddressLine1?.Length >= 2).FirstOrDefault();

            //Create main payslip
            var dto = new Models.DTO.CB.Payslip()
            {
                Id = payslip.Id,
                Reference = ReplaceCharacters(payslip.Ref),
                CompanyName = ReplaceCharacters(company.Name),
                PeriodStart = payslip.PayPeriodFrom,
                PeriodEnd = payslip.PayPeriodTo,
                PayFrequency = ((Payslips.PayFrequency)payslip.PayFrequency).ToString(),
                PaymentMethod = ((Payslips.PaymentMethod)payslip.PaymentMethod).ToString(),
                HoursPerPeriod = RoundToTwoDecimals(payslip.HoursPerPeriod),
                TotalCompanyContrib = RoundToTwoDecimals(payslip.TotalCompanyContrib),
                TotalCompanyContribTD = RoundToTwoDecimals(payslip.TotalCompanyContribTD),
                RatePerHour = RoundToTwoDecimals(payslip.RatePerHour),
                TotalDeductions = RoundToTwoDecimals(payslip.TotalDeductions),
                TotalDeductionsTD = RoundToTwoDecimals(payslip.TotalDeductionsTD),
                TotalGross = RoundToTwoDecimals(payslip.TotalGross),
                TotalGrossTD = RoundToTwoDecimals(payslip.TotalGrossTD),
                TotalNettSalary = RoundToTwoDecimals(payslip.TotalNettSalary),
                TotalNettSalaryTD = RoundToTwoDecimals(payslip.TotalNettSalaryTD),
                Position = string.IsNullOrEmpty(employee.Position) ? null : ReplaceCharacters(employee.Position),
                Title = string.IsNullOrEmpty(employee.Title) ? null : ReplaceCharacters(employee.Title),
                FirstNames = string.IsNullOrEmpty(employee.FirstNames) ? null : ReplaceCharacters(employee.FirstNames),
                LastNames = string.IsNullOrEmpty(employee.LastNames) ? null : ReplaceCharacters(employee.LastNames),
                Initials = string.IsNullOrEmpty(employee.Initials) ? null : ReplaceCharacters(employee.Initials),
                BankName = string.IsNullOrEmpty(employee.BankName) ? null : ReplaceCharacters(employee.BankName),
                BankAccountNumber = string.IsNullOrEmpty(employee.AccountNo) ? null : ReplaceCharacters(employee.AccountNo),
                BankBranchName = string.IsNullOrEmpty(employee.BankBranchName) ? null : ReplaceCharacters(employee.BankBranchName),
                BankBranchCode = string.IsNullOrEmpty(employee.BankBranchCode) ? null : employee.BankBranchCode,
                Analysis1 = string.IsNullOrEmpty(employee.Analysis1) ? null : ReplaceCharacters(employee.Analysis1),
                Analysis2 = string.IsNullOrEmpty(employee.Analysis2) ? null : ReplaceCharacters(employee.Analysis2),
            };

            //Add employee address
            if (employeeAddress != null)
            {
                dto.AddressLine1 = string.IsNullOrEmpty(employeeAddress.AddressLine1) ? null : ReplaceCharacters(employeeAddress.AddressLine1);
                dto.AddressLine2 = string.IsNullOrEmpty(employeeAddress.AddressLine2) ? null : ReplaceCharacters(employeeAddress.AddressLine2);
                dto.AddressLine3 = string.IsNullOrEmpty(employeeAddress.Suburb) ? null : ReplaceCharacters(employeeAddress.Suburb);
                dto.AddressLine4 = string.IsNullOrEmpty(employeeAddress.City) ? null : ReplaceCharacters(employeeAddress.City);
                dto.AddressLine5 = string.IsNullOrEmpty(employeeAddress.Province) ? null : ReplaceCharacters(employeeAddress.Province);
                // The postcode is kept only if it is 4 to 6 digits. Otherwise it is sent as null.
                dto.Postcode = IsValidPostalCode(employeeAddress.PostalCode) ? employeeAddress.PostalCode : null;
            }

            //Add company address
            if (sourceCompanyAddress != null)
            {
                dto.CompanyAddressLine1 = string.IsNullOrEmpty(sourceCompanyAddress.Line1) ? null : ReplaceCharacters(sourceCompanyAddress.Line1);
                dto.CompanyAddressLine2 = string.IsNullOrEmpty(sourceCompanyAddress.Line2) ? null : ReplaceCharacters(sourceCompanyAddress.Line2);
                dto.CompanyAddressLine4 = string.IsNullOrEmpty(sourceCompanyAddress.City) ? null : ReplaceCharacters(sourceCompanyAddress.City);
                dto.CompanyAddressLine5 = string.IsNullOrEmpty(sourceCompanyAddress.State) ? null : ReplaceCharacters(sourceCompanyAddress.State);
                // The company postcode gets the same 4-to-6-digit check as the employee postcode.
                dto.CompanyPostcode = IsValidPostalCode(sourceCompanyAddress.PostalCode) ? sourceCompanyAddress.PostalCode : null;
            }

            //Add payments
            if (payslip.PayslipPayments?.Count > 0)
            {
                // Each item list is created only when its source has at least one entry. A null or
                // empty source leaves the DTO's own default.
                dto.Payments = new List<Payment>();
                foreach (PayslipPayment payment in payslip.PayslipPayments)
                {
                    // Hours and totals are rounded to cents one line at a time. The line totals
                    // are therefore not summed again against the payslip totals.
                    dto.Payments.Add(new Payment()
                    {
                        Description = ReplaceCharacters(payment.Description),
                        Hours = RoundToTwoDecimals(payment.Hours),
                        Total = RoundToTwoDecimals(payment.Total)
                    });
                }
            }

            //Add deductions
            if (payslip.PayslipDeductions?.Count > 0)
            {
                // Deductions carry only a description and a total, with no hours.
                dto.Deductions = new List<Deduction>();
                foreach (PayslipDeduction deduction in payslip.PayslipDeductions)
                {
                    dto.Deductions.Add(new Deduction()
                    {
                        Description = ReplaceCharacters(deduction.Description),
                        Total = RoundToTwoDecimals(deduction.Total),
                    });
                }
            }

            //Add company contributions
            if (payslip.PayslipCompanyContributions?.Count > 0)
            {
                // Company contributions map the same way as deductions: a description and a
                // rounded total.
                dto.CompanyContributions = new List<CompanyContribution>();
                foreach (PayslipCompanyContribution contribution in payslip.PayslipCompanyContributions)
                {
                    dto.CompanyContributions.Add(new CompanyContribution()
                    {
                        Description = ReplaceCharacters(contribution.Description),
                        Total = RoundToTwoDecimals(contribution.Total),
                    });
                }
            }

            //Add benefits
            if (payslip.PayslipBenefits?.Count > 0)
            {
                // Benefits map the same way: a description and a rounded total.
                dto.Benefits = new List<Benefit>();
                foreach (PayslipBenefit benefit in payslip.PayslipBenefits)
                {
                    dto.Benefits.Add(new Benefit()
                    {
                        Description = ReplaceCharacters(benefit.Description),
                        Total = RoundToTwoDecimals(benefit.Total),
                    });
                }
            }

            //Return the dto
            return dto;
        }
        /// <summary>
        /// Accepts only 4 to 6 digits: "2196" passes, while "21960A" and "219" fail. Null or empty
        /// fails.
        /// </summary>
        private bool IsValidPostalCode(string postalCode)
        {
            if (string.IsNullOrEmpty(postalCode))
            {
                return false;
            }

            return System.Text.RegularExpressions.Regex.IsMatch(postalCode, @"^\d{4,6}$");
        }

        /// <summary>
        /// Applies the pairs in order, each across the whole string: [ becomes (, ] becomes ), a
        /// backtick is removed, \ becomes /, - becomes a space and | becomes /. For example,
        /// "[A-B]|C`" becomes "(A B)/C".
        /// </summary>
        private string ReplaceCharacters(string input)
        {
            // Define the characters to replace and the characters to replace them with
            string[] charactersToReplace = new[] { "[", "]", "`", "\\", "-", "|" };
            // This array must stay index-aligned with charactersToReplace, because the loop pairs
            // them by position.
            string[] replaceWith = new[] { "(", ")", "", "/", " ", "/" };

            // Loop through each character to replace
            for (int i = 0; i < charactersToReplace.Length; i++)
            {
                // Replace characters in the input string
                input = input.Replace(charactersToReplace[i], replaceWith[i]);
            }

            // No replacement produces a character that a later pair replaces, so the order of the
            // pairs does not change the result.
            return input;
        }


        #endregion

    }


}
