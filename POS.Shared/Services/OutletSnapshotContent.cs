using System.Security.Cryptography;
using System.Text;
using POS.Shared.Dtos;

namespace POS.Shared.Services
{
    /// <summary>
    /// The content hashes of an outlet bootstrap snapshot: each table's hash is the SHA-256 hex of
    /// its UTF-8 RowsJson, and the snapshot's hash covers the ordered table manifest (name, row
    /// count and table hash of every table).
    /// </summary>
    public static class OutletSnapshotContent
    {
        public static string TableHash(string rowsJson) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(rowsJson)));

        public static string SnapshotHash(IEnumerable<OutletBootstrapTableManifestDto> manifest)
        {
            var material = new StringBuilder();
            foreach (var table in manifest)
            {
                material.Append(table.TableName).Append('\n')
                    .Append(table.RowCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n')
                    .Append(table.ContentHash.ToUpperInvariant()).Append('\n');
            }

            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString())));
        }
    }
}
