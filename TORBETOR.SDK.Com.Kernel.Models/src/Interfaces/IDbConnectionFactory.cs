/*
 * Declares the COM interface for choosing the database provider: SetVDbProvider, or SetSqlProvider
 * with a connection string, plus ProviderInitialized as a read-only flag.
 */
using System;
using System.Runtime.InteropServices;

namespace TORBETOR.SDK.Com.Kernel.Models.Interfaces
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    [Guid("284A91AB-E4D7-40B3-BC95-5E4306C8F2E3")]
    public interface IDbConnectionFactory
    {
        [DispId(0)]
        void SetVDbProvider();

        [DispId(1)]
        void SetSqlProvider(String connStrSql);

        [DispId(2)]
        Boolean ProviderInitialized { get; }

    }
}
