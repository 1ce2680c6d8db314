using TORBETOR.SDK.Kernel.Models;
using TORBETOR.SDK.Kernel.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Data.Entity.Migrations;
using System.Security.Cryptography;
using System.Net.Mail;
using NLog;
using System.Data.Entity.Validation;
using System.Data.Entity.Infrastructure;

namespace TORBETOR.SDK.Kernel.Repo
{
    /// <summary>
    /// Do all interaction with the Database level (SQL)
    /// Assumes no validation between database integrity constraints
    /// Use generic methods whenever possible
    /// But use no business logic, only data logic at this level, it is simple re-usable simple methods
    /// This level is one-to-one data-to-method, no method ever performs more than one functionality
    /// </summary>
    public class Employees
    {
        /// <summary>
        /// Save and commit all changes to the database
        /// </summary>
        /// <param name="db">Database context</param>
        public static void SaveDbChanges(Context db) => db.SaveChanges();

        /// <summary>
        /// save a complex employee container to the database linking with the company by Id.
        /// </summary>
        /// <param name="employee"></param>
        public static DateTime SaveEmployee(Employee employee)
        {
            using (Context db = new Context())
            {
                // One timestamp is taken before saving and written to the employee and every child
                // row, then returned, so a caller can find every row this call wrote.
                DateTime dtStamp = DateTime.Now;
                UpdateEmployeeEntity(db, employee, dtStamp);

                SaveDbChanges(db);
                return dtStamp;
            }
        }

        /// <summary>
        /// Add or Update this entity employee and its children in this DB context
        /// </summary>
        /// <param name="db">DB context</param>
        /// <param name="employee">Employee to update</param>
        /// <param name="dt">Date stamp to update for the employee and children</param>
        public static void UpdateEmployeeEntity(Context db, Employee employee, DateTime dt)
        {
            employee.DTStamp = dt;
            // AddOrUpdate matches on the primary key: an existing Id updates the row and an
            // unknown Id inserts it.
            db.Employees.AddOrUpdate(employee);
            // The three collections are enumerated without null checks, so they must be non-null
            // (empty is fine) or this throws.
            foreach (var address in employee.Addresses)
            {
                address.DTStamp = dt;
                // The foreign key is always overwritten with the parent's Id, so a child that was
                // linked to another employee is moved to this one.
                address.EmployeeId = employee.Id;
                db.EmployeeAddresses.AddOrUpdate(address);
            }
            foreach (var email in employee.EmailAddresses)
            {
                email.DTStamp = dt;
                email.EmployeeId = employee.Id;
                db.EmployeeEmailAddresses.AddOrUpdate(email);
            }
            foreach (var phone in employee.PhoneNumbers)
            {
                phone.DTStamp = dt;
                phone.EmployeeId = employee.Id;
                db.EmployeePhoneNumbers.AddOrUpdate(phone);
            }
        }

        /// <summary>
        /// Get a complex employee (and children) container by the employee ID
        /// </summary>
        /// <param name="employeeId"></param>
        /// <returns>Associated employee with lookup values</returns>
        public static Employee GetEmployee(Guid employeeId)
        {
            using (Context db = new Context())
            {
                // Returns null when no row matches. The graph is not tracked, so changes to it are
                // only persisted by passing it back through SaveEmployee or UpdateEmployeeEntity.
                return db.Employees.Where(x => x.Id == employeeId)
                    .Include(e => e.Addresses)
                    .Include(e => e.PhoneNumbers)
                    .Include(e => e.EmailAddresses).AsNoTracking().FirstOrDefault();
            }
        }
        /// <summary>
        /// Retrieve an employee by employee code and the company ID
        /// </summary>
        /// <param name="employeeCode">The employee code of the emplpoyee</param>
        /// <param name="companyId">The company id</param>
        /// <returns>An employee entity</returns>
        public static Employee GetEmployeeByCode(string employeeCode, Guid companyId)
        {
            Guid employeeId;
            using (Context db = new Context())
            {
                // FirstOrDefault on a Guid gives Guid.Empty when no company row matches, so an unknown
                // company returns null before employees are searched.
                Guid compId = db.Companies.Where(x => x.Id == companyId).Select(x => x.Id).FirstOrDefault();
                if (compId == Guid.Empty)
                {
                    return null;
                }

                // Only employees without an EmployeeIdentifier match by code; those that have one are
                // found through GetEmployeeByIdentifier. With no ordering, if several rows match,
                // whichever the database returns first is used.
                employeeId = db.Employees.Where(x => x.EmployeeCode.Equals(employeeCode) && string.IsNullOrEmpty(x.EmployeeIdentifier) && x.CompanyId == compId).Select(x => x.Id).FirstOrDefault();
                if (employeeId == Guid.Empty)
                {
                    return null;
                }
            }

            return GetEmployee(employeeId);
        }

        /// <summary>
        /// Retrieve an employee by Sage ID and company ID
        /// </summary>
        /// <param name="employeeIdentifier">The sage ID for a specific employee</param>
        /// <param name="companyId">the unique identifier for a company</param>
        /// <returns>an Employee entity</returns>
        public static Employee GetEmployeeByIdentifier(string employeeIdentifier, Guid companyId)
        {
            Guid employeeId;
            using (Context db = new Context())
            {
                Guid compId = db.Companies.Where(x => x.Id == companyId).Select(x => x.Id).FirstOrDefault();
                if (compId == Guid.Empty)
                {
                    return null;
                }

                employeeId = db.Employees.Where(x => x.EmployeeIdentifier == employeeIdentifier && x.CompanyId == compId).Select(x => x.Id).FirstOrDefault();
                if (employeeId == Guid.Empty)
                {
                    return null;
                }
            }

            return GetEmployee(employeeId);
        }

        /// <summary>
        /// Delete the linked information (addresses, email addresses and phone numbers) of this employee and commit the change.
        /// This should never be called by any update method.  Only when this employee is removed and
        /// intended not to be recovered in subsequent synchronizations
        /// </summary>
        /// <param name="employee">Employee to remove the linked information from</param>
        /// <returns>The employee with the linked information removed</returns>
        public static Employee DeleteLinkedInfo(Employee employee)
        {
            using (Context dataContext = new Context())
            {
                // Attach brings the detached employee and its reachable children into this context,
                // unchanged. RemoveRange can only mark entities this context tracks as deleted. The
                // employee row itself is not deleted.
                dataContext.Employees.Attach(employee);
                // A null collection is skipped. Only children present in the collections are deleted,
                // so rows in the database that were not loaded remain.
                if (employee.Addresses != null)
                {
                    dataContext.EmployeeAddresses.RemoveRange(employee.Addresses);
                }
                if (employee.EmailAddresses != null)
                {
                    dataContext.EmployeeEmailAddresses.RemoveRange(employee.EmailAddresses);
                }
                if (employee.PhoneNumbers != null)
                {
                    dataContext.EmployeePhoneNumbers.RemoveRange(employee.PhoneNumbers);
                }
                dataContext.SaveChanges();
                return employee;
            }
        }

        /// <summary>
        /// Delete an employee via an employee code
        /// </summary>
        /// <param name="employeeCode">The employee code to delete</param>
        /// <returns>True if the employee is deleted otherwise false</returns>
        [Obsolete("Do not use, it deletes all the employees, it needs a company filter")]
        public static bool DeleteEmployee(string employeeCode)
        {
            Context ctx = new Context();
            Employee employee = ctx.Employees.Where(x => x.EmployeeCode.Equals(employeeCode)).FirstOrDefault();
            if (employee == null)
            {
                return false;
            }

            ctx.Employees.Remove(employee);
            ctx.SaveChanges();
            return true;
        }
        /// <summary>
        /// Models a query in SQL directly to update the database TORBETOR OPt In field in a large number of batch sizes so that
        /// the database does not trigger a timeout scenario
        /// </summary>
        /// <param name="companyId">Company Id to update all records for</param>
        /// <param name="torbeTorOptIn">true to set to this value, false otherwise</param>
        /// <param name="batchSize">The amount of records to update, do not submit more than 1,000</param>
        public static void UpdateEmployeeTORBETOROptIn(Guid companyId, bool torbeTorOptIn, int batchSize)
        {
            using (Context ctx = new Context())
            {
                // Table and column names come from the EF mapping, so the SQL follows renames in the
                // model.
                string cId = EntityHelper.GetDBTableNameColumnName<Employee>(nameof(Employee.CompanyId));
                string optInName = EntityHelper.GetDBTableNameColumnName<Employee>(nameof(Employee.TORBETOROptIn));
                // TOP limits each statement to batchSize rows. The "<> @p0" filter skips rows that
                // already hold the value, so each pass reaches new rows and the loop ends once none
                // are left. Under SQL comparison rules a NULL column never satisfies "<>", so NULL
                // rows stay unchanged. A batchSize of 0 runs one statement that changes nothing.
                string sqlUpdateOptIn = string.Format("UPDATE TOP ({0}) {1} SET {2} = @p0 WHERE {3} = @p1 AND {4} <> @p0",
                    batchSize, 
                    EntityHelper.GetDBTableName<Employee>(), 
                    optInName, 
                    cId,
                    optInName);

                int rowsAffected;
                do
                {
                    // Parameters bind by position: @p0 is the opt-in value and @p1 is the company Id.
                    // Each call is its own command, so if a later batch fails, the earlier batches
                    // stay applied.
                    rowsAffected = ctx.Database.ExecuteSqlCommand(sqlUpdateOptIn, torbeTorOptIn, companyId);
                }
                while (rowsAffected > 0);
            }
        }
    }
}
