/*
 * Asks two database functions whether SMS is allowed for a tenant and an optional outlet, either
 * overall or for one message code. The interpolated values are sent as parameters, and only a
 * result of 1 counts as allowed.
 */
using Microsoft.EntityFrameworkCore;

namespace POS.Infrastructure.Messaging;

public static class SmsAccess
{
    public static async Task<bool> MessageAllowedAsync(POS.Infrastructure.Data.PosDbContext db,int tenant,int? outlet,string code,CancellationToken ct)
        =>await db.Database.SqlQuery<int>($"SELECT CONVERT(int,dbo.fn_SmsMessageAllowed({tenant},{outlet},{code})) Value").SingleAsync(ct)==1;

    public static async Task<bool> AllowedAsync(POS.Infrastructure.Data.PosDbContext db,int tenant,int? outlet,CancellationToken ct)
        =>await db.Database.SqlQuery<int>($"SELECT CONVERT(int,dbo.fn_SmsAllowed({tenant},{outlet})) Value").SingleAsync(ct)==1;
}
