/*
 * Hooks every EF Core transaction start and, on the same connection and transaction, takes a
 * Shared SQL Server application lock before any save work runs. Holders of a conflicting lock mode
 * on the same resource make saves wait. If the lock is not granted within 15 seconds, the error
 * thrown surfaces to the caller.
 */
using System.Data.Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

using POS.Infrastructure.Data;

namespace POS.OutletHub;
// This participates in the DbTransaction that EF already owns for the
// pending save. The transaction-owned Shared lock is released at commit/rollback.
public sealed class OutletMasterSyncTransactionInterceptor:DbTransactionInterceptor,IOutletHubTransactionBarrier{
/// <summary>
/// The sync and async overrides both take the lock before handing back the transaction, so no
/// statement of the save runs unlocked.
/// </summary>
public override DbTransaction TransactionStarted(DbConnection connection,TransactionEndEventData eventData,DbTransaction result){AcquireShared(connection,result);return result;}
public override async ValueTask<DbTransaction> TransactionStartedAsync(DbConnection connection,TransactionEndEventData eventData,DbTransaction result,CancellationToken cancellationToken=default){await AcquireSharedAsync(connection,result,cancellationToken);return result;}
/// <summary>
/// Disposing the command does not release the lock, because the lock is owned by the transaction.
/// </summary>
private static void AcquireShared(DbConnection connection,DbTransaction transaction){using var command=CreateCommand(connection,transaction);command.ExecuteNonQuery();}
private static async Task AcquireSharedAsync(DbConnection connection,DbTransaction transaction,CancellationToken cancellationToken){await using var command=CreateCommand(connection,transaction);await command.ExecuteNonQueryAsync(cancellationToken);}
/// <summary>
/// Any negative sp_getapplock result, such as a timeout, raises error 51893 with a retry message
/// instead of returning silently.
/// </summary>
private static DbCommand CreateCommand(DbConnection connection,DbTransaction transaction)
// Takes a transaction-owned Shared sp_getapplock with a 15-second timeout.
{var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=
"DECLARE @result int;\r\nEXEC @result=sys.sp_getapplock\r\n    @Resource=N'GaldaNo.OutletHub.MasterSync',\r\n    @LockMode=N'Shared',\r\n    @LockOwner=N'Transaction',\r\n    @LockTimeout=15000;\r\nIF @result<0 THROW 51893,'Local outlet synchronization is busy; retry this save shortly.',1;";return command;}
}
