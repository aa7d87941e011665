/*
 * Checks whether a notification code can be sent through a transport and resolves the template ID
 * and variables to send. Both methods branch on the provider code: the local inbox uses the
 * in-memory template catalog, DLT reads template registrations, and any other provider reads its
 * own route rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace POS.Infrastructure.Messaging;
internal static class SmsRouting
{
    /// <summary>
    /// A code is ready when at least one enabled row has a non-empty template ID. The interpolated
    /// values go to SqlQuery as parameters.
    /// </summary>
    public static async Task<bool> ReadyAsync(Data.PosDbContext db, ISmsTransport transport, string code, CancellationToken ct) { if(transport.ProviderCode=="LocalInbox") return POS.Shared.Utilities.SmsTemplateCatalog.All.Any(x=>x.Code==code); if(transport.ProviderCode=="DLT")return await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsTemplateRegistrations WHERE Code={code} AND Enabled=1 AND DltTemplateId<>''").SingleAsync(ct)>0; return await db.Database.SqlQuery<int>($"SELECT COUNT(*) Value FROM dbo.SmsProviderRoutes WHERE Provider={transport.ProviderCode} AND Code={code} AND Enabled=1 AND ProviderTemplateId<>''").SingleAsync(ct)>0; }
    public static async Task<(string TemplateId, Dictionary<string,string> Variables)> ResolveAsync(Data.PosDbContext db, ISmsTransport transport, string code, string[] values, CancellationToken ct)
    {
        if (transport.ProviderCode=="LocalInbox") return (code,new());
        // SingleAsync throws when no enabled registration, or more than one, matches.
        if(transport.ProviderCode=="DLT"){var dlt=await db.Database.SqlQuery<string>($"SELECT DltTemplateId Value FROM dbo.SmsTemplateRegistrations WHERE Code={code} AND Enabled=1").SingleAsync(ct);return (dlt,new());}
        var row=await db.Database.SqlQuery<SmsProviderRouteRow>($"SELECT Code,ProviderTemplateId,VariableNamesJson,Enabled FROM dbo.SmsProviderRoutes WHERE Provider={transport.ProviderCode} AND Code={code} AND Enabled=1").SingleAsync(ct);
        // Names pair with values by position, so ["name","amount"] and ["A1","50"] give name→A1,
        // amount→50. Duplicate names make ToDictionary throw.
        var names=System.Text.Json.JsonSerializer.Deserialize<string[]>(row.VariableNamesJson)??Array.Empty<string>(); if(names.Length!=values.Length) throw new InvalidOperationException("Provider variable mapping does not match the notification."); return(row.ProviderTemplateId, Enumerable.Zip(names, values).ToDictionary(x=>x.First,x=>x.Second));
    }
}
