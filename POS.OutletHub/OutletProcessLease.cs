/*
 * Makes one Hub process the sole server of a database. It does this by holding an exclusive,
 * session-owned SQL Server application lock on a dedicated connection for the life of the host.
 * StartAsync takes the lock or fails startup. EnsureHeldAsync rechecks the lock and binds the
 * database to this machine's name. StopAsync and DisposeAsync close the connection, which ends the
 * session.
 */
using Microsoft.Data.SqlClient; using Microsoft.Extensions.Hosting;
namespace POS.OutletHub;
public sealed class OutletProcessLease : IHostedService,IAsyncDisposable {
 private readonly IConfiguration configuration; private readonly SemaphoreSlim gate=new(1,1);
 private SqlConnection? connection; private const string Resource="GaldaNo.OutletHub.Process";
 public OutletProcessLease(IConfiguration configuration){this.configuration=configuration;}
 public async Task StartAsync(CancellationToken cancellationToken){
  // Pooling is off so that disposing truly closes the session that owns the lock.
  var builder=new SqlConnectionStringBuilder(configuration.GetConnectionString("DefaultConnection")){Pooling=false};
  connection=new SqlConnection(builder.ConnectionString);
  try {
  await connection.OpenAsync(cancellationToken);
  // A lock timeout of 0 returns at once. A negative result means another session holds the lock.
  await using var command=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0; SELECT @r;",connection);
  command.Parameters.AddWithValue("@resource",Resource);
  if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken))<0)
   throw new InvalidOperationException("Another Outlet Hub process is already serving this database. Stop that process before starting a replacement.");
 } catch {await connection.DisposeAsync();connection=null;throw;}
 }
 public async Task EnsureHeldAsync(CancellationToken ct){
  // The gate serializes checks and shutdown on the single shared connection.
  await gate.WaitAsync(ct);
  try {
   if(connection is null||connection.State!=System.Data.ConnectionState.Open) throw new InvalidOperationException("The Hub lost exclusive access to its database. Restart the service before saving transactions.");
   // APPLOCK_MODE returns "Exclusive" only while this session still owns the lock.
   await using var command=new SqlCommand("SELECT APPLOCK_MODE(N'public',@resource,N'Session')",connection){CommandTimeout=5};
   command.Parameters.AddWithValue("@resource",Resource);
   if((string?)await command.ExecuteScalarAsync(ct)!="Exclusive") throw new InvalidOperationException("The Hub no longer owns its database process lock.");
   // The first call claims the unclaimed State row for this machine. From then on, a row naming
   // another machine, or no row at all, raises error 51415.
   await using var binding=new SqlCommand("UPDATE outlet_sync.State WITH(UPDLOCK) SET RecoveryMachineName=@machine WHERE Id=1 AND RecoveryMachineName IS NULL;\r\nIF NOT EXISTS(SELECT 1 FROM outlet_sync.State WHERE Id=1 AND RecoveryMachineName=@machine)\r\n THROW 51415,'This database belongs to another Hub machine. Use the staged restore procedure after isolating the original writer.',1;",connection){CommandTimeout=5};
   binding.Parameters.AddWithValue("@machine",Environment.MachineName);
   await binding.ExecuteNonQueryAsync(ct);
  } finally {gate.Release();}
 }
 public async Task StopAsync(CancellationToken cancellationToken){
  await gate.WaitAsync(cancellationToken);
  // Nulling the connection makes any later EnsureHeldAsync fail instead of reusing a closed
  // connection.
  try {if(connection is not null) await connection.DisposeAsync();connection=null;} finally {gate.Release();}
 }
 public async ValueTask DisposeAsync()=>await StopAsync(CancellationToken.None);
}
