/*
 * Declares the COM-exposed contract for a user record: its identifiers, payroll credentials,
 * roles, sync and review fields, plus lookup, password-hashing and save operations that late-bound
 * and early-bound clients call through the same dual interface.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    /// <summary>
    /// Dual means callers may bind by vtable order or by DispId, so both the member order and the
    /// DispId numbers are part of the contract.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("D9E357BD-EA22-4309-858A-AECAB362EFF8")]
    public interface IUser
    {
        [DispId(0)]
        string Id { get;}

        [DispId(8)]
        string PayrollUserId { get; set; }

        [DispId(1)]
        string PayrollUserName { get; set; }

        [DispId(2)]
        string PayrollUserPassword { get; set; }

        [DispId(3)]
        bool Active { get; set; }

        [DispId(4)]
        UserRole[] Roles { get;}

        [DispId(15)]
        string Email { get; set; }

        [DispId(16)]
        string SageIdUUId { get; set; }

        [DispId(12)]
        bool Remove { get; set; }

        [DispId(5)]
        string GetPasswordHash(string plainPassword);

        [DispId(6)]
        void SetPasswordHash(string plainPassword);

        [DispId(7)]
        UserRole AddRole();

        [DispId(14)]
        DateTime DTStamp { get;}

        /// <summary>
        /// Both search methods return the concrete User type rather than IUser.
        /// </summary>
        [DispId(9)]
        User SearchForUserByPayrollUserId(string PayrollUserId);

        [DispId(10)]
        User SearchForUserByPayrollUserName(string PayrollUserName);

        [DispId(11)]
        void SetCompanyId(string companyId);

        [DispId(13)]
        void Save();

        [DispId(21)]
        Int32 SyncStatus { get; set; }

        [DispId(17)]
        bool SyncActive { get; set; }

        [DispId(18)]
        DateTime? ReviewDate { get; set; }
    }
}
