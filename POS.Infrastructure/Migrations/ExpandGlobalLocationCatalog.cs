/*
 * Upserts a fixed catalog of twelve countries, a set of their states and their major cities into
 * dbo.LocationCountries, dbo.LocationStates and dbo.LocationCities with three MERGE statements.
 * Countries run first, then states, then cities, so each state's CountryCode and each city's
 * StateCode already have a row when the child row is written. No MERGE has a WHEN NOT MATCHED BY
 * SOURCE branch, so rows that are not listed in a VALUES block are left untouched. Running it
 * again only reapplies the same values.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20260805103000_ExpandGlobalLocationCatalog")]
public sealed class ExpandGlobalLocationCatalog : Migration
{
    /// <summary>
    /// The three Sql calls must keep their order, since states point at country codes and cities
    /// point at state codes written by the earlier steps.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Countries match on Code. A matched row has its Name and IsActive overwritten, so a
        // country that was renamed or set inactive goes back to these values, for example 'GB'
        // becomes 'United Kingdom' with IsActive 1.
        migrationBuilder.Sql(@"MERGE dbo.LocationCountries AS target
USING (VALUES
 (N'AE',N'United Arab Emirates',1),(N'AU',N'Australia',1),(N'CA',N'Canada',1),
 (N'GB',N'United Kingdom',1),(N'MY',N'Malaysia',1),(N'NZ',N'New Zealand',1),
 (N'OM',N'Oman',1),(N'QA',N'Qatar',1),(N'SA',N'Saudi Arabia',1),
 (N'SG',N'Singapore',1),(N'US',N'United States',1),(N'ZA',N'South Africa',1)
) source(Code,Name,IsActive) ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET Name=source.Name,IsActive=source.IsActive
WHEN NOT MATCHED THEN INSERT(Code,Name,IsActive) VALUES(source.Code,source.Name,source.IsActive);");
        // States match on their own Code, such as N'AE-DU', and a match overwrites CountryCode,
        // Name and IsActive. Each Code must appear only once in VALUES, because MERGE raises an
        // error when two source rows update the same target row. A duplicate that finds no match
        // would be inserted twice.
        migrationBuilder.Sql(@"MERGE dbo.LocationStates AS target
USING (VALUES
 (N'AE-AZ',N'AE',N'Abu Dhabi',1),(N'AE-DU',N'AE',N'Dubai',1),(N'AE-SH',N'AE',N'Sharjah',1),(N'AE-AJ',N'AE',N'Ajman',1),(N'AE-RK',N'AE',N'Ras Al Khaimah',1),(N'AE-FU',N'AE',N'Fujairah',1),
 (N'SA-01',N'SA',N'Riyadh',1),(N'SA-02',N'SA',N'Makkah',1),(N'SA-03',N'SA',N'Madinah',1),(N'SA-04',N'SA',N'Eastern Province',1),
 (N'US-CA',N'US',N'California',1),(N'US-NY',N'US',N'New York',1),(N'US-TX',N'US',N'Texas',1),(N'US-FL',N'US',N'Florida',1),(N'US-IL',N'US',N'Illinois',1),(N'US-WA',N'US',N'Washington',1),
 (N'CA-ON',N'CA',N'Ontario',1),(N'CA-BC',N'CA',N'British Columbia',1),(N'CA-QC',N'CA',N'Quebec',1),(N'CA-AB',N'CA',N'Alberta',1),
 (N'GB-ENG',N'GB',N'England',1),(N'GB-SCT',N'GB',N'Scotland',1),(N'GB-WLS',N'GB',N'Wales',1),(N'GB-NIR',N'GB',N'Northern Ireland',1),
 (N'AU-NSW',N'AU',N'New South Wales',1),(N'AU-VIC',N'AU',N'Victoria',1),(N'AU-QLD',N'AU',N'Queensland',1),(N'AU-WA',N'AU',N'Western Australia',1),
 (N'NZ-AUK',N'NZ',N'Auckland',1),(N'NZ-WGN',N'NZ',N'Wellington',1),(N'NZ-CAN',N'NZ',N'Canterbury',1),
 (N'MY-10',N'MY',N'Selangor',1),(N'MY-14',N'MY',N'Kuala Lumpur',1),(N'MY-07',N'MY',N'Penang',1),(N'MY-01',N'MY',N'Johor',1),
 (N'SG-01',N'SG',N'Singapore',1),(N'QA-DA',N'QA',N'Doha',1),(N'OM-MA',N'OM',N'Muscat',1),
 (N'ZA-GP',N'ZA',N'Gauteng',1),(N'ZA-WC',N'ZA',N'Western Cape',1),(N'ZA-KZN',N'ZA',N'KwaZulu-Natal',1)
) source(Code,CountryCode,Name,IsActive) ON target.Code=source.Code
WHEN MATCHED THEN UPDATE SET CountryCode=source.CountryCode,Name=source.Name,IsActive=source.IsActive
WHEN NOT MATCHED THEN INSERT(Code,CountryCode,Name,IsActive) VALUES(source.Code,source.CountryCode,source.Name,source.IsActive);");
        // Cities have no code of their own. The key is StateCode plus Name, so N'SA-02' holds
        // Jeddah and Makkah as two separate rows. A match only sets IsActive back to 1, so
        // changing a city's spelling in this list inserts a new row and leaves the old one in
        // place.
        migrationBuilder.Sql(@"MERGE dbo.LocationCities AS target
USING (VALUES
 (N'AE-AZ',N'Abu Dhabi',1),(N'AE-DU',N'Dubai',1),(N'AE-SH',N'Sharjah',1),(N'AE-AJ',N'Ajman',1),(N'AE-RK',N'Ras Al Khaimah',1),(N'AE-FU',N'Fujairah',1),
 (N'SA-01',N'Riyadh',1),(N'SA-02',N'Jeddah',1),(N'SA-02',N'Makkah',1),(N'SA-03',N'Madinah',1),(N'SA-04',N'Dammam',1),(N'SA-04',N'Al Khobar',1),
 (N'US-CA',N'Los Angeles',1),(N'US-CA',N'San Francisco',1),(N'US-NY',N'New York City',1),(N'US-TX',N'Houston',1),(N'US-TX',N'Dallas',1),(N'US-FL',N'Miami',1),(N'US-IL',N'Chicago',1),(N'US-WA',N'Seattle',1),
 (N'CA-ON',N'Toronto',1),(N'CA-ON',N'Ottawa',1),(N'CA-BC',N'Vancouver',1),(N'CA-QC',N'Montreal',1),(N'CA-AB',N'Calgary',1),
 (N'GB-ENG',N'London',1),(N'GB-ENG',N'Manchester',1),(N'GB-SCT',N'Edinburgh',1),(N'GB-WLS',N'Cardiff',1),(N'GB-NIR',N'Belfast',1),
 (N'AU-NSW',N'Sydney',1),(N'AU-VIC',N'Melbourne',1),(N'AU-QLD',N'Brisbane',1),(N'AU-WA',N'Perth',1),
 (N'NZ-AUK',N'Auckland',1),(N'NZ-WGN',N'Wellington',1),(N'NZ-CAN',N'Christchurch',1),
 (N'MY-10',N'Shah Alam',1),(N'MY-14',N'Kuala Lumpur',1),(N'MY-07',N'George Town',1),(N'MY-01',N'Johor Bahru',1),
 (N'SG-01',N'Singapore',1),(N'QA-DA',N'Doha',1),(N'OM-MA',N'Muscat',1),
 (N'ZA-GP',N'Johannesburg',1),(N'ZA-GP',N'Pretoria',1),(N'ZA-WC',N'Cape Town',1),(N'ZA-KZN',N'Durban',1)
) source(StateCode,Name,IsActive) ON target.StateCode=source.StateCode AND target.Name=source.Name
WHEN MATCHED THEN UPDATE SET IsActive=source.IsActive
WHEN NOT MATCHED THEN INSERT(StateCode,Name,IsActive) VALUES(source.StateCode,source.Name,source.IsActive);");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
