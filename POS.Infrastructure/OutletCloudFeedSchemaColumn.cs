/*
 * Builds a SHA-256 hex fingerprint of a table's logical schema from its column descriptions and
 * primary key, so two schemas match only when the hashed text matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace POS.Infrastructure;
public sealed record OutletCloudFeedSchemaColumn(string Name, string TypeName, short MaxLength, byte Precision, byte Scale, bool IsNullable, bool IsComputed, byte GeneratedAlwaysType);
/// <summary>
/// Columns are sorted ordinally by name, so their input order doesn't change the hash, but primary
/// key columns keep their given order: key (A,B) and (B,A) give different fingerprints.
/// </summary>
public static class OutletCloudFeedSchemaFingerprint { public static string Compute(string tableName, IEnumerable<OutletCloudFeedSchemaColumn> columns, IEnumerable<string> primaryKey) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"logical-schema-v1|dbo|{tableName}|{string.Join("|", columns.OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => $"{x.Name}:{x.TypeName}:{x.MaxLength}:{x.Precision}:{x.Scale}:{x.IsNullable}:{x.IsComputed}:{x.GeneratedAlwaysType}"))}|pk:{string.Join(",", primaryKey)}"))); }
