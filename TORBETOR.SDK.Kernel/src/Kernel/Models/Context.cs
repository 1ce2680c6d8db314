using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using TORBETOR.Common.DbConnectionProvider;
using TORBETOR.Common.DbEntityConfiguration;

namespace TORBETOR.SDK.Kernel.Models
{
    /// <summary>
    /// The kernel's database. Its connections come from the provider chosen through
    /// DbConnectionFactory (VistaDB or SQL Server).
    /// </summary>
    [DbConfigurationType(typeof(EFMultiDbConfiguration))]
    public class Context : DbContext
    {
        public static IDbConnectionProvider DbConnectionFactory { get; set; }

        public Context() : base(DbConnectionFactory.CreateNewConn(), true)
        {
        }

        public Context(string connectionString) : base(DbConnectionFactory.CreateNewConn(connectionString), true)
        {
        }

        public DbSet<Company> Companies { get; set; }
        public DbSet<CompanyAddress> CompanyAddresses { get; set; }
        public DbSet<ConnectedBridge> ConnectedBridges { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<UserRole> UserRoles { get; set; }
        public DbSet<Employee> Employees { get; set; }
        public DbSet<EmployeeAddress> EmployeeAddresses { get; set; }
        public DbSet<EmployeePhoneNumber> EmployeePhoneNumbers { get; set; }
        public DbSet<EmployeeEmailAddress> EmployeeEmailAddresses { get; set; }
        public DbSet<Payslip> Payslips { get; set; }
        public DbSet<PayslipPayment> PayslipPayments { get; set; }
        public DbSet<PayslipDeduction> PayslipDeductions { get; set; }
        public DbSet<PayslipBenefit> PayslipBenefits { get; set; }
        public DbSet<PayslipCompanyContribution> PayslipCompanyContributions { get; set; }
        public DbSet<PayslipAnnualLeave> PayslipAnnualLeaves { get; set; }
        public DbSet<Setting> Settings { get; set; }

        /// <summary>
        /// The records that the caller does not name (addresses, users, roles, bridges, lines) get
        /// their Guid keys from the database; companies, employees and payslips keep the caller's.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Properties<Guid>()
                .Where(p => p.Name == "Id" && !Attribute.IsDefined(p, typeof(DatabaseGeneratedAttribute)))
                .Configure(c => c.HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity));
        }

        /// <summary>
        /// Stops tracking everything this context holds, so detached copies can be attached again.
        /// </summary>
        public void DetachAllEntities()
        {
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                entry.State = EntityState.Detached;
            }
        }
    }
}
