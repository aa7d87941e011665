/*
 * Reads and stages changes to outlet shift templates, employee shift assignments and their audit
 * logs through the EF Core context. Assignment queries pass through one tenant filter, which
 * limits them to the caller's client tenant unless the caller is a super admin or has no tenant.
 * The Add, Update and Remove methods only track changes and nothing here saves them, so a caller
 * must commit afterwards. Clock-time lookups load a 36-hour window on either side of the given
 * moment and choose the match in memory. Eligible staff are read with raw SQL on the context's own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Infrastructure.Data;
using POS.Application.Interfaces.Repositories;
using POS.Application.Interfaces.Services;
using POS.Shared.Dtos;
using POS.Shared.Entities;
namespace POS.Infrastructure.Repositories;
public class ShiftRosterRepository:IShiftRosterRepository
{
 private PosDbContext _db;private ICurrentUserContext _currentUser;
 public ShiftRosterRepository(PosDbContext db,ICurrentUserContext currentUser){_db=db;_currentUser=currentUser;}
 /// <summary>
 /// Tenant filter shared by every assignment query. Templates, outlets and shift sessions read
 /// elsewhere in this class do not pass through it.
 /// </summary>
 IQueryable<EmployeeShiftAssignment> Assignments=>_currentUser.IsSuperAdmin||!_currentUser.ClientTenantId.HasValue?_db.EmployeeShiftAssignments:_db.EmployeeShiftAssignments.Where(x=>x.ClientTenantId==_currentUser.ClientTenantId);
 public Task<Outlet>GetOutletAsync(int outletId,CancellationToken cancellationToken=default)=>_db.Outlets.FirstOrDefaultAsync(x=>x.Id==outletId,cancellationToken);
 public Task<List<OutletShiftTemplate>>GetTemplatesAsync(int outletId,CancellationToken cancellationToken=default)=>_db.OutletShiftTemplates.Where(x=>x.OutletId==outletId&&x.IsActive).OrderBy(x=>x.StartTime).ToListAsync(cancellationToken);
 public Task<OutletShiftTemplate>GetTemplateAsync(int id,CancellationToken cancellationToken=default)=>_db.OutletShiftTemplates.FirstOrDefaultAsync(x=>x.Id==id,cancellationToken);
 /// <summary>
 /// The template counts as in use if a tenant-visible assignment or any shift session references
 /// it. The session check has no tenant filter.
 /// </summary>
 public async Task<bool>IsTemplateInUseAsync(int id,CancellationToken cancellationToken=default)=>await Assignments.AnyAsync(x=>x.ShiftTemplateId==id,cancellationToken)||await _db.ShiftSessions.AnyAsync(x=>x.ShiftTemplateId==id,cancellationToken);
 /// <summary>
 /// The date range is half-open with both ends cut to midnight. For example, from the 1st to the
 /// 8th returns work dates from the 1st through the 7th.
 /// </summary>
 public Task<List<EmployeeShiftAssignment>>GetAssignmentsAsync(int outletId,DateTime fromDate,DateTime toDate,CancellationToken cancellationToken=default)=>Assignments.Include(x=>x.ShiftTemplate).Where(x=>x.OutletId==outletId&&x.WorkDate>=fromDate.Date&&x.WorkDate<toDate.Date).OrderBy(x=>x.ScheduledStartAtUtc).ToListAsync(cancellationToken);
 public Task<EmployeeShiftAssignment>GetAssignmentAsync(int id,CancellationToken cancellationToken=default)=>Assignments.Include(x=>x.ShiftTemplate).FirstOrDefaultAsync(x=>x.Id==id,cancellationToken);
 /// <summary>
 /// The time part of workDate is dropped, so the lookup matches on the calendar day. It returns the
 /// first match, or null.
 /// </summary>
 public Task<EmployeeShiftAssignment>FindAssignmentAsync(int outletId,int staffUserId,int templateId,DateTime workDate,CancellationToken cancellationToken=default)=>Assignments.Include(x=>x.ShiftTemplate).FirstOrDefaultAsync(x=>x.OutletId==outletId&&x.StaffUserId==staffUserId&&x.ShiftTemplateId==templateId&&x.WorkDate==workDate.Date,cancellationToken);
 public async Task<EmployeeShiftAssignment>FindPublishedAssignmentAsync(int outletId,int staffUserId,DateTime atUtc,CancellationToken cancellationToken=default)
 {
  // Only Published assignments whose schedule overlaps the window of 36 hours on either side of
  // atUtc are loaded, earliest start first.
  var items=await Assignments.Include(x=>x.ShiftTemplate).Where(x=>x.OutletId==outletId&&x.StaffUserId==staffUserId&&x.Status=="Published"&&x.ScheduledStartAtUtc<=atUtc.AddHours(36)&&x.ScheduledEndAtUtc>=atUtc.AddHours(-36)).OrderBy(x=>x.ScheduledStartAtUtc).ToListAsync(cancellationToken);
  // Picks the earliest assignment whose window, widened by the template's early-open minutes
  // (default 15) and late-close minutes (default 30), contains atUtc. For example, a 09:00–17:00
  // shift with the defaults accepts 08:45 through 17:30. If none fits, it falls back to the start
  // nearest atUtc, or null if nothing was loaded.
  return items.FirstOrDefault(x=>atUtc>=x.ScheduledStartAtUtc.AddMinutes(-(x.ShiftTemplate?.EarlyOpenMinutes??15))&&atUtc<=x.ScheduledEndAtUtc.AddMinutes(x.ShiftTemplate?.LateCloseMinutes??30))??items.OrderBy(x=>Math.Abs((x.ScheduledStartAtUtc-atUtc).Ticks)).FirstOrDefault();
 }
 /// <summary>
 /// Accepts any status except Cancelled and always picks the scheduled start nearest atUtc. Ties
 /// keep the order in which the database returned the rows.
 /// </summary>
 public async Task<EmployeeShiftAssignment>FindNearestAssignmentAsync(int outletId,int staffUserId,DateTime atUtc,CancellationToken cancellationToken=default)=>(await Assignments.Include(x=>x.ShiftTemplate).Where(x=>x.OutletId==outletId&&x.StaffUserId==staffUserId&&x.Status!="Cancelled"&&x.ScheduledStartAtUtc<=atUtc.AddHours(36)&&x.ScheduledEndAtUtc>=atUtc.AddHours(-36)).ToListAsync(cancellationToken)).OrderBy(x=>Math.Abs((x.ScheduledStartAtUtc-atUtc).Ticks)).FirstOrDefault();
 public async Task<List<StaffUserDto>>GetEligibleStaffAsync(int outletId,CancellationToken cancellationToken=default)
 {
  var result=new List<StaffUserDto>();var command=_db.Database.GetDbConnection().CreateCommand();
  try
  {
   // A staff user qualifies when active, holding an active role and linked to the outlet. With a
   // tenant set, either the user or the outlet must belong to that tenant.
   command.CommandText="SELECT su.Id,su.FullName,su.UserName,su.PhoneNumber,su.Email,su.RoleId,r.Name AS RoleName,su.IsActive\r\nFROM dbo.StaffUsers su\r\nJOIN dbo.Roles r ON r.Id=su.RoleId\r\nJOIN dbo.StaffUserOutlets suo ON suo.StaffUserId=su.Id\r\nJOIN dbo.Outlets o ON o.Id=suo.OutletId\r\nWHERE suo.OutletId=@OutletId AND su.IsActive=1 AND r.IsActive=1\r\nAND (@ClientTenantId IS NULL OR su.ClientTenantId=@ClientTenantId OR o.ClientTenantId=@ClientTenantId)\r\nORDER BY r.Name,su.FullName;";
   // DBNull turns the tenant condition off, following the same rule as the assignment filter.
   Add(command,"@OutletId",outletId);Add(command,"@ClientTenantId",_currentUser.IsSuperAdmin||!_currentUser.ClientTenantId.HasValue?DBNull.Value:(object)_currentUser.ClientTenantId.Value);
   // The connection is opened only when it is not already open, and this method does not close it
   // afterwards.
   if(command.Connection?.State!=ConnectionState.Open)await _db.Database.OpenConnectionAsync(cancellationToken);
   // Ordinals follow the SELECT column order. A null phone or email becomes an empty string.
   // OutletIds holds only the queried outlet.
   var reader=await command.ExecuteReaderAsync(cancellationToken);try{while(await reader.ReadAsync(cancellationToken))result.Add(new StaffUserDto{Id=reader.GetInt32(0),FullName=reader.GetString(1),UserName=reader.GetString(2),PhoneNumber=reader.IsDBNull(3)?string.Empty:reader.GetString(3),Email=reader.IsDBNull(4)?string.Empty:reader.GetString(4),RoleId=reader.GetInt32(5),RoleName=reader.GetString(6),IsActive=reader.GetBoolean(7),OutletIds=new List<int>{outletId}});return result;}finally{await reader.DisposeAsync();}
  }finally{await command.DisposeAsync();}
 }
 /// <summary>
 /// These Add methods only start tracking the entity, and a later save writes it.
 /// </summary>
 public Task AddTemplateAsync(OutletShiftTemplate value,CancellationToken token=default)=>_db.OutletShiftTemplates.AddAsync(value,token).AsTask();
 public Task AddAssignmentAsync(EmployeeShiftAssignment value,CancellationToken token=default)=>_db.EmployeeShiftAssignments.AddAsync(value,token).AsTask();
 public Task AddAuditAsync(EmployeeShiftAssignmentAuditLog value,CancellationToken token=default)=>_db.EmployeeShiftAssignmentAuditLogs.AddAsync(value,token).AsTask();
 /// <summary>
 /// Marks the template for update on the next save.
 /// </summary>
 public void UpdateTemplate(OutletShiftTemplate value)=>_db.OutletShiftTemplates.Update(value);
 public void RemoveTemplate(OutletShiftTemplate value)=>_db.OutletShiftTemplates.Remove(value);
 public void UpdateAssignment(EmployeeShiftAssignment value)=>_db.EmployeeShiftAssignments.Update(value);
 public void UpdateOutlet(Outlet value)=>_db.Outlets.Update(value);
 /// <summary>
 /// Adds a named parameter through the provider-neutral IDbCommand API.
 /// </summary>
 static void Add(IDbCommand command,string name,object value){var param=command.CreateParameter();param.ParameterName=name;param.Value=value;command.Parameters.Add(param);}
}
