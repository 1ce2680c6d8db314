/*
 * Reads, saves and purges payslips together with their five kinds of child lines: annual leave,
 * benefits, company contributions, deductions and payments. SavePayslip opens a context, stamps
 * the payslip through UpdatePayslipEntity and commits through SaveDbChanges. The getters find an
 * id first and then load the whole graph, untracked, through GetPayslip(Context, Guid). The purge
 * methods build raw SQL from mapped table and column names and run it in batches until a pass
 * deletes no rows.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Threading;
using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Utilities;

namespace TORBETOR.SDK.Kernel.Repo
{
    public class Payslips
    {
        /// <summary>
        /// PayFrequency
        /// Weekly = 1, Fortnightly = 2, Monthly = 3, Other = 4, FourWeekly = 5, SemiMonthly = 6, Annually = 7
        /// </summary>
        public enum PayFrequency
        {
            /// <summary>
            /// Declaration order does not follow the numbers: Monthly is declared fourth but is 3.
            /// The number is the value that DeleteOldPayslips compares against the PayFrequency
            /// column, so a renumbering would change which rows match.
            /// </summary>
            Other = 4,
            Weekly = 1,
            SemiMonthly = 6,
            Monthly = 3,
            FourWeekly = 5,
            Fortnightly = 2,
            Annually = 7
        }

        /// <summary>
        /// PaymentMethod
        /// </summary>
        public enum PaymentMethod
        {
            Cash = 1,
            Cheque = 2,
            DirectDebit = 3
        }

        public static void SaveDbChanges(Context db)
        {
            db.SaveChanges();
        }

        /// <summary>
        /// Save payslip
        /// </summary>
        public static DateTime SavePayslip(Payslip payslip)
        {
            // One timestamp is taken and returned, so the caller gets the exact DTStamp value
            // written to the payslip.
            using (Context db = new Context())
            {
                DateTime dt = DateTime.Now;

                UpdatePayslipEntity(db, payslip, dt);

                SaveDbChanges(db);

                return dt;
            }
        }

        /// <summary>
        /// AddOrUpdate matches each entity on its key, so a payslip or line already stored is
        /// updated and any other is inserted. Each line's PayslipId is copied from payslip.Id
        /// before its upsert, so every line points at this payslip. Stored lines that are absent
        /// from the collections are left as they are, and each collection must be non-null or
        /// foreach throws.
        /// </summary>
        public static void UpdatePayslipEntity(Context db, Payslip payslip, DateTime dt)
        {
            payslip.DTStamp = dt;
            db.Payslips.AddOrUpdate(payslip);

            foreach (var payslipAnnualLeave in payslip.PayslipAnnualLeaves)
            {
                payslipAnnualLeave.PayslipId = payslip.Id;
                db.PayslipAnnualLeaves.AddOrUpdate(payslipAnnualLeave);
            }

            foreach (var payslipBenefit in payslip.PayslipBenefits)
            {
                payslipBenefit.PayslipId = payslip.Id;
                db.PayslipBenefits.AddOrUpdate(payslipBenefit);
            }

            foreach (var payslipCompanyContribution in payslip.PayslipCompanyContributions)
            {
                payslipCompanyContribution.PayslipId = payslip.Id;
                db.PayslipCompanyContributions.AddOrUpdate(payslipCompanyContribution);
            }

            foreach (var payslipDeduction in payslip.PayslipDeductions)
            {
                payslipDeduction.PayslipId = payslip.Id;
                db.PayslipDeductions.AddOrUpdate(payslipDeduction);
            }

            foreach (var payslipPayment in payslip.PayslipPayments)
            {
                payslipPayment.PayslipId = payslip.Id;
                db.PayslipPayments.AddOrUpdate(payslipPayment);
            }
        }

        public static Payslip GetPayslip(Context db, Guid payslipId)
        {
            // AsNoTracking returns a detached graph that this context does not track, so changes
            // to it are saved only by passing it back through UpdatePayslipEntity. The result is
            // null when no payslip has the id.
            var pay = db.Payslips
                        .Where(x => x.Id == payslipId)
                        .Include(e => e.PayslipAnnualLeaves)
                        .Include(e => e.PayslipBenefits)
                        .Include(e => e.PayslipCompanyContributions)
                        .Include(e => e.PayslipDeductions)
                        .Include(e => e.PayslipPayments)
                        .AsNoTracking()
                        .FirstOrDefault();

            return pay;
        }

        public static Payslip GetPayslip(Guid payslipId)
        {
            using (Context db = new Context())
            {
                return GetPayslip(db, payslipId);
            }
        }

        /// <summary>
        /// Delete all payslip lines
        /// </summary>
        [Obsolete("DeletePayslipLines2 is faster")]
        public static Payslip DeletePayslipLines(Payslip payslip)
        {
            // Loads the payslip and its lines as tracked entities, so RemoveRange can mark them
            // deleted. The payslip row itself stays.
            Context db = new Context();
            var pay = db.Payslips
                        .Where(x => x.Id == payslip.Id)
                        .Include(e => e.PayslipAnnualLeaves)
                        .Include(e => e.PayslipBenefits)
                        .Include(e => e.PayslipCompanyContributions)
                        .Include(e => e.PayslipDeductions)
                        .Include(e => e.PayslipPayments)
                        .FirstOrDefault();

            // An id that is not in the database returns null, and nothing is deleted.
            if (pay == null)
            {
                return null;
            }

            db.PayslipAnnualLeaves.RemoveRange(pay.PayslipAnnualLeaves);
            db.PayslipBenefits.RemoveRange(pay.PayslipBenefits);
            db.PayslipCompanyContributions.RemoveRange(pay.PayslipCompanyContributions);
            db.PayslipDeductions.RemoveRange(pay.PayslipDeductions);
            db.PayslipPayments.RemoveRange(pay.PayslipPayments);

            db.SaveChanges();

            return pay;
        }

        /// <summary>
        /// Delete all payslip lines
        /// </summary>
        public static Payslip DeletePayslipLines2(Payslip payslip)
        {
            // Attach adds the given payslip and its reachable lines as Unchanged without a read,
            // so RemoveRange then marks only the supplied lines as deleted. The payslip row stays.
            Context db = new Context();

            db.Payslips.Attach(payslip);

            // A null collection is skipped, so the caller can pass only the kinds of lines to
            // delete.
            if (payslip.PayslipAnnualLeaves != null)
            {
                db.PayslipAnnualLeaves.RemoveRange(payslip.PayslipAnnualLeaves);
            }

            if (payslip.PayslipBenefits != null)
            {
                db.PayslipBenefits.RemoveRange(payslip.PayslipBenefits);
            }

            if (payslip.PayslipCompanyContributions != null)
            {
                db.PayslipCompanyContributions.RemoveRange(payslip.PayslipCompanyContributions);
            }

            if (payslip.PayslipDeductions != null)
            {
                db.PayslipDeductions.RemoveRange(payslip.PayslipDeductions);
            }

            if (payslip.PayslipPayments != null)
            {
                db.PayslipPayments.RemoveRange(payslip.PayslipPayments);
            }

            db.SaveChanges();

            return payslip;
        }

        public static void DeleteOldPayslips(int periodNumber, int payFrequency, string companyIdentifier, int batchSize)
        {
            Context db = new Context();

            string tblPay = EntityHelper.GetDBTableName<Payslip>();
            string tblEmp = EntityHelper.GetDBTableName<Employee>();

            string colSyncStatus = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.SyncStatus));
            string colPeriodNumber = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.PeriodNumber));
            string colPayFrequency = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.PayFrequency));

            string colPayEmployeeId = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.EmployeeId));

            string colEmpCompanyId = EntityHelper.GetDBTableNameColumnName<Employee>(nameof(Employee.CompanyId));

            // Table and column names come from the entity mapping, batchSize is written into the
            // text, and @p0, @p1 and @p2 take comp.Id, periodNumber and payFrequency in that
            // order. Only payslips with SyncStatus 1 match.
            string sql = $@"DELETE FROM {tblPay} WHERE Id IN
                (
                    SELECT TOP ({batchSize}) p.Id FROM {tblPay} p
                    LEFT JOIN {tblEmp} e on e.Id = p.{colPayEmployeeId}
                    WHERE e.{colEmpCompanyId} = @p0 AND p.{colSyncStatus} = 1 AND p.{colPeriodNumber} <= @p1 AND p.{colPayFrequency} = @p2
                )";

            // An unknown company identifier returns without deleting anything.
            Company comp = db.Companies.Where(x => x.CompanyIdentifier.Equals(companyIdentifier)).FirstOrDefault();
            if (comp == null)
            {
                return;
            }

            int itemDeleted = 0;

            // Each pass deletes at most batchSize rows, and the loop stops when a pass affects
            // none. With batchSize 500 and 1200 matching rows, the passes delete 500, 500, 200 and
            // 0, which is four statements. With batchSize 0 the first pass deletes nothing and the
            // loop ends.
            do
            {
                itemDeleted = db.Database.ExecuteSqlCommand(sql, comp.Id, periodNumber, payFrequency);
            }
            while (itemDeleted > 0);
        }

        public static void DeleteCompanyOldPayslips(Context db, int days, int batchSize, Guid companyid, CancellationToken cancellationToken = default(CancellationToken))
        {
            string tblPay = EntityHelper.GetDBTableName<Payslip>();
            string tblEmp = EntityHelper.GetDBTableName<Employee>();

            string colPayEmpId = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.EmployeeId));
            string colEmpCompId = EntityHelper.GetDBTableNameColumnName<Employee>(nameof(Employee.CompanyId));
            string colPayDTStamp = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.DTStamp));
            // The cutoff is local time minus days, the same clock SavePayslip uses for DTStamp.
            // With days 30, payslips stamped at or before the moment 30 days ago match.
            DateTime dt = DateTime.Now.AddDays(-1 * days);

            string sql = $@"DELETE FROM {tblPay} WHERE Id IN
                (
                    SELECT TOP ({batchSize}) p.Id FROM {tblPay} p
                    LEFT JOIN {tblEmp} e on e.Id = p.{colPayEmpId}
                    WHERE e.{colEmpCompId} = @p0 AND p.{colPayDTStamp} <= @p1
                )";

            int itemDeleted = 0;

            do
            {
                // Cancellation is checked only between batches, so a DELETE already sent always
                // runs to completion.
                if (cancellationToken.IsCancellationRequested)  return; //Stop everything
                itemDeleted = db.Database.ExecuteSqlCommand(sql, companyid, dt);

            } while (itemDeleted > 0);

        }

        public static void DeleteOldPayslips(Context db, int days, int batchSize, CancellationToken cancellation = default(CancellationToken))
        {
            DateTime dt = DateTime.Now.AddDays(-1 * days);

            string colPayDTStamp = EntityHelper.GetDBTableNameColumnName<Payslip>(nameof(Payslip.DTStamp));

            // Unlike the other purges, this one has no company or sync filter: every payslip with
            // DTStamp at or before the cutoff is deleted, in batches of batchSize.
            string sql = $@"DELETE TOP ({batchSize}) FROM {EntityHelper.GetDBTableName<Payslip>()} WHERE {colPayDTStamp} <= @p0";

            int itemDeleted = 0;

            do
            {
                if (cancellation.IsCancellationRequested) return; //Stop everything

                itemDeleted = db.Database.ExecuteSqlCommand(sql, dt);

            } while (itemDeleted > 0);

        }

        /// <summary>
        /// Get Payslip By Reference
        /// </summary>
        public static Payslip GetPayslipByReference(string reference)
        {
            using (Context db = new Context())
            {
                // Only the id is fetched here. Guid.Empty, the default from FirstOrDefault, means
                // that no reference matched. With no ordering, if several payslips share the
                // reference, which one is taken is not fixed.
                Guid payslipId = db.Payslips
                                   .Where(x => x.Ref.Equals(reference))
                                   .Select(x => x.Id)
                                   .FirstOrDefault();

                if (payslipId == Guid.Empty)
                {
                    return null;
                }

                // The same context is reused to load the full graph of lines.
                return GetPayslip(db, payslipId);
            }
        }

        /// <summary>
        /// Get payslip by reference and EmployeeId
        /// </summary>
        public static Payslip GetPayslipByReference(string reference, Guid employeeId)
        {
            Context db = new Context();
            // The employee id narrows the match to that employee's payslip with this reference.
            Guid payslipId = db.Payslips
                               .Where(x => x.Ref.Equals(reference) && x.EmployeeId == employeeId)
                               .Select(x => x.Id)
                               .FirstOrDefault();

            if (payslipId == Guid.Empty)
            {
                return null;
            }

            return GetPayslip(db, payslipId);
        }
    }
}
