/*
 * Adds a Country column to outlets and client tenants and creates country, state and city lookup
 * tables. It seeds them with India, its states and union territories, and a set of cities. It also
 * defines the admin procedures that read the lookups and that list and upsert outlets and clients.
 * The tables chain by code: a city references a state and a state references a country, so the
 * seed batches must run countries, then states, then cities. The lookup readers return only
 * IsActive rows and trim and upper-case the incoming code. The outlet and client procedures store
 * and return Country, treating a null value as India.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;

namespace POS.Infrastructure.Migrations;

/// <summary>
/// The Migration attribute id sets EF's ordering for this step and is the key written to the
/// migrations history table, so changing it makes EF treat the step as new and unapplied.
/// </summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260505123000_AddLocationMastersAndCountrySelectors")]
public class AddLocationMastersAndCountrySelectors : Migration
{
    /// <summary>
    /// Each statement is its own Sql batch. Schema changes sit behind COL_LENGTH or OBJECT_ID
    /// checks and seed data uses MERGE, so running Up against a database that already has these
    /// objects updates it rather than failing.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A NOT NULL column added with a default constraint fills every existing outlet row with
        // N'India', so no separate backfill is needed for a freshly added column.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.Outlets', 'Country') IS NULL
    ALTER TABLE dbo.Outlets ADD Country nvarchar(80) NOT NULL CONSTRAINT DF_Outlets_Country DEFAULT N'India';
""");
        // This runs in its own batch because a batch that names a column added earlier in the same
        // batch fails to compile. It also repairs a Country column that already existed: null or
        // N'' values become N'India'.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.Outlets', 'Country') IS NOT NULL
    UPDATE dbo.Outlets SET Country = N'India' WHERE ISNULL(Country, N'') = N'';
""");
        // Same as the outlet column: existing tenant rows receive N'India' through
        // DF_ClientTenants_Country.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ClientTenants', 'Country') IS NULL
    ALTER TABLE dbo.ClientTenants ADD Country nvarchar(80) NOT NULL CONSTRAINT DF_ClientTenants_Country DEFAULT N'India';
""");
        // Mirrors the outlet backfill for tenants, kept apart from the ALTER for the same compile
        // reason.
        migrationBuilder.Sql("""
IF COL_LENGTH('dbo.ClientTenants', 'Country') IS NOT NULL
    UPDATE dbo.ClientTenants SET Country = N'India' WHERE ISNULL(Country, N'') = N'';
""");

        // The tables are created in dependency order, because the state and city foreign keys need
        // their parent tables to exist. Cities get an identity key, but the unique (StateCode,
        // Name) index allows one row per city name within a state, and the city MERGE uses that
        // pair as its match key. Each index is created inside its table's existence block, so an
        // existing table is left exactly as it is.
        migrationBuilder.Sql("""
IF OBJECT_ID('dbo.LocationCountries', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationCountries
    (
        Code nvarchar(10) NOT NULL CONSTRAINT PK_LocationCountries PRIMARY KEY,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationCountries_IsActive DEFAULT 1
    );
END

IF OBJECT_ID('dbo.LocationStates', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationStates
    (
        Code nvarchar(20) NOT NULL CONSTRAINT PK_LocationStates PRIMARY KEY,
        CountryCode nvarchar(10) NOT NULL,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationStates_IsActive DEFAULT 1,
        CONSTRAINT FK_LocationStates_Country FOREIGN KEY (CountryCode) REFERENCES dbo.LocationCountries(Code)
    );

    CREATE INDEX IX_LocationStates_CountryCode_Name ON dbo.LocationStates(CountryCode, Name);
END

IF OBJECT_ID('dbo.LocationCities', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.LocationCities
    (
        Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_LocationCities PRIMARY KEY,
        StateCode nvarchar(20) NOT NULL,
        Name nvarchar(120) NOT NULL,
        IsActive bit NOT NULL CONSTRAINT DF_LocationCities_IsActive DEFAULT 1,
        CONSTRAINT FK_LocationCities_State FOREIGN KEY (StateCode) REFERENCES dbo.LocationStates(Code)
    );

    CREATE UNIQUE INDEX UX_LocationCities_StateCode_Name ON dbo.LocationCities(StateCode, Name);
END
""");

        // MERGE on Code makes the seed repeatable: an existing IN row has Name and IsActive reset,
        // and a missing one is inserted. Countries must be present before the state MERGE runs, or
        // the state foreign key rejects the inserts.
        migrationBuilder.Sql("""
MERGE dbo.LocationCountries AS target
USING (VALUES
    (N'IN', N'India', 1)
) AS source(Code, Name, IsActive)
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET Name = source.Name, IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (Code, Name, IsActive) VALUES (source.Code, source.Name, source.IsActive);
""");

        // Upserts states keyed on Code, each pointing at country IN. A matched row has
        // CountryCode, Name and IsActive overwritten, so the seed values replace manual edits on
        // rerun. States absent from this list are left untouched because there is no NOT MATCHED
        // BY SOURCE branch.
        migrationBuilder.Sql("""
MERGE dbo.LocationStates AS target
USING (VALUES
    (N'IN-AN', N'IN', N'Andaman and Nicobar Islands', 1),
    (N'IN-AP', N'IN', N'Andhra Pradesh', 1),
    (N'IN-AR', N'IN', N'Arunachal Pradesh', 1),
    (N'IN-AS', N'IN', N'Assam', 1),
    (N'IN-BR', N'IN', N'Bihar', 1),
    (N'IN-CH', N'IN', N'Chandigarh', 1),
    (N'IN-CT', N'IN', N'Chhattisgarh', 1),
    (N'IN-DH', N'IN', N'Dadra and Nagar Haveli and Daman and Diu', 1),
    (N'IN-DL', N'IN', N'Delhi', 1),
    (N'IN-GA', N'IN', N'Goa', 1),
    (N'IN-GJ', N'IN', N'Gujarat', 1),
    (N'IN-HR', N'IN', N'Haryana', 1),
    (N'IN-HP', N'IN', N'Himachal Pradesh', 1),
    (N'IN-JK', N'IN', N'Jammu and Kashmir', 1),
    (N'IN-JH', N'IN', N'Jharkhand', 1),
    (N'IN-KA', N'IN', N'Karnataka', 1),
    (N'IN-KL', N'IN', N'Kerala', 1),
    (N'IN-LA', N'IN', N'Ladakh', 1),
    (N'IN-LD', N'IN', N'Lakshadweep', 1),
    (N'IN-MP', N'IN', N'Madhya Pradesh', 1),
    (N'IN-MH', N'IN', N'Maharashtra', 1),
    (N'IN-MN', N'IN', N'Manipur', 1),
    (N'IN-ML', N'IN', N'Meghalaya', 1),
    (N'IN-MZ', N'IN', N'Mizoram', 1),
    (N'IN-NL', N'IN', N'Nagaland', 1),
    (N'IN-OR', N'IN', N'Odisha', 1),
    (N'IN-PY', N'IN', N'Puducherry', 1),
    (N'IN-PB', N'IN', N'Punjab', 1),
    (N'IN-RJ', N'IN', N'Rajasthan', 1),
    (N'IN-SK', N'IN', N'Sikkim', 1),
    (N'IN-TN', N'IN', N'Tamil Nadu', 1),
    (N'IN-TS', N'IN', N'Telangana', 1),
    (N'IN-TR', N'IN', N'Tripura', 1),
    (N'IN-UP', N'IN', N'Uttar Pradesh', 1),
    (N'IN-UT', N'IN', N'Uttarakhand', 1),
    (N'IN-WB', N'IN', N'West Bengal', 1)
) AS source(Code, CountryCode, Name, IsActive)
ON target.Code = source.Code
WHEN MATCHED THEN UPDATE SET CountryCode = source.CountryCode, Name = source.Name, IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (Code, CountryCode, Name, IsActive) VALUES (source.Code, source.CountryCode, source.Name, source.IsActive);
""");

        // Matching on StateCode plus Name, the same pair as the unique index, lets a rerun find
        // existing cities instead of inserting duplicates, and a match resets only IsActive. A
        // state can have several rows, for example IN-MH with four. Every StateCode here must
        // already be in LocationStates or the foreign key fails.
        migrationBuilder.Sql("""
MERGE dbo.LocationCities AS target
USING (VALUES
    (N'IN-AN', N'Port Blair', 1),
    (N'IN-AP', N'Visakhapatnam', 1),
    (N'IN-AP', N'Vijayawada', 1),
    (N'IN-AR', N'Itanagar', 1),
    (N'IN-AS', N'Guwahati', 1),
    (N'IN-BR', N'Patna', 1),
    (N'IN-CH', N'Chandigarh', 1),
    (N'IN-CT', N'Raipur', 1),
    (N'IN-DH', N'Daman', 1),
    (N'IN-DL', N'New Delhi', 1),
    (N'IN-DL', N'Delhi', 1),
    (N'IN-GA', N'Panaji', 1),
    (N'IN-GA', N'Margao', 1),
    (N'IN-GJ', N'Ahmedabad', 1),
    (N'IN-GJ', N'Surat', 1),
    (N'IN-GJ', N'Vadodara', 1),
    (N'IN-GJ', N'Rajkot', 1),
    (N'IN-HR', N'Gurugram', 1),
    (N'IN-HR', N'Faridabad', 1),
    (N'IN-HP', N'Shimla', 1),
    (N'IN-JK', N'Srinagar', 1),
    (N'IN-JH', N'Ranchi', 1),
    (N'IN-KA', N'Bengaluru', 1),
    (N'IN-KA', N'Mysuru', 1),
    (N'IN-KA', N'Mangaluru', 1),
    (N'IN-KL', N'Kochi', 1),
    (N'IN-KL', N'Thiruvananthapuram', 1),
    (N'IN-LA', N'Leh', 1),
    (N'IN-LD', N'Kavaratti', 1),
    (N'IN-MP', N'Bhopal', 1),
    (N'IN-MP', N'Indore', 1),
    (N'IN-MH', N'Mumbai', 1),
    (N'IN-MH', N'Pune', 1),
    (N'IN-MH', N'Nagpur', 1),
    (N'IN-MH', N'Nashik', 1),
    (N'IN-MN', N'Imphal', 1),
    (N'IN-ML', N'Shillong', 1),
    (N'IN-MZ', N'Aizawl', 1),
    (N'IN-NL', N'Kohima', 1),
    (N'IN-OR', N'Bhubaneswar', 1),
    (N'IN-OR', N'Cuttack', 1),
    (N'IN-PY', N'Puducherry', 1),
    (N'IN-PB', N'Ludhiana', 1),
    (N'IN-PB', N'Amritsar', 1),
    (N'IN-RJ', N'Jaipur', 1),
    (N'IN-RJ', N'Jodhpur', 1),
    (N'IN-SK', N'Gangtok', 1),
    (N'IN-TN', N'Chennai', 1),
    (N'IN-TN', N'Coimbatore', 1),
    (N'IN-TN', N'Madurai', 1),
    (N'IN-TS', N'Hyderabad', 1),
    (N'IN-TS', N'Warangal', 1),
    (N'IN-TR', N'Agartala', 1),
    (N'IN-UP', N'Lucknow', 1),
    (N'IN-UP', N'Noida', 1),
    (N'IN-UP', N'Kanpur', 1),
    (N'IN-UT', N'Dehradun', 1),
    (N'IN-WB', N'Kolkata', 1),
    (N'IN-WB', N'Siliguri', 1)
) AS source(StateCode, Name, IsActive)
ON target.StateCode = source.StateCode AND target.Name = source.Name
WHEN MATCHED THEN UPDATE SET IsActive = source.IsActive
WHEN NOT MATCHED THEN INSERT (StateCode, Name, IsActive) VALUES (source.StateCode, source.Name, source.IsActive);
""");

        // Returns active countries ordered by name. On any error the CATCH block rolls back the
        // open transaction and rethrows, so the caller sees the original error number.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetCountries
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT Code, Name
        FROM dbo.LocationCountries
        WHERE IsActive = 1
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // The code is trimmed and upper-cased before comparison, so ' in ' matches IN. A null or
        // unknown @CountryCode returns an empty result set rather than an error, because the
        // equality test never succeeds.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetStates
    @CountryCode nvarchar(10)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT CountryCode, Code, Name
        FROM dbo.LocationStates
        WHERE IsActive = 1
          AND CountryCode = UPPER(LTRIM(RTRIM(@CountryCode)))
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // Applies the same normalisation to the state code: ' in-ka ' becomes IN-KA and returns
        // Bengaluru, Mangaluru and Mysuru in name order. No city Id is returned, so callers
        // identify a city by StateCode and Name.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_Admin_GetCities
    @StateCode nvarchar(20)
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;
        SELECT StateCode, Name
        FROM dbo.LocationCities
        WHERE IsActive = 1
          AND StateCode = UPPER(LTRIM(RTRIM(@StateCode)))
        ORDER BY Name;
        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // The LEFT JOIN keeps outlets that have no dining tables, and COUNT(dt.Id) skips the null
        // from the unmatched row, so those outlets show TableCount 0. A null @ClientTenantId lists
        // outlets of every tenant. A null Country reads as India, and a null City or State reads
        // as an empty string.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_GetOutlets
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE @ClientTenantId IS NULL OR o.ClientTenantId = @ClientTenantId
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive
        ORDER BY o.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // @Id = 0 inserts and takes the new key from SCOPE_IDENTITY. Any other @Id updates the row
        // only if it belongs to @ClientTenantId, or to any tenant when that is null, and throws
        // 51010 when nothing matched. Country, City and State are trimmed, and a null Country
        // becomes India. On update, a null tenant keeps the stored ClientTenantId through
        // COALESCE. The returned row is read before COMMIT, inside the same transaction.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_OwnerAdmin_UpsertOutlet
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(140),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @DefaultCashFloat decimal(18,2) = 0,
    @IsActive bit,
    @ClientTenantId int = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF @Id = 0
        BEGIN
            INSERT INTO dbo.Outlets (Code, Name, Country, City, State, DefaultCashFloat, IsActive, ClientTenantId, CreatedAt, UpdatedAt)
            VALUES (@Code, @Name, @CleanCountry, @CleanCity, @CleanState, ISNULL(@DefaultCashFloat, 0), @IsActive, @ClientTenantId, SYSUTCDATETIME(), SYSUTCDATETIME());
            SET @Id = CONVERT(int, SCOPE_IDENTITY());
        END
        ELSE
        BEGIN
            UPDATE dbo.Outlets
            SET Code = @Code,
                Name = @Name,
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                DefaultCashFloat = ISNULL(@DefaultCashFloat, 0),
                IsActive = @IsActive,
                ClientTenantId = COALESCE(@ClientTenantId, ClientTenantId),
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @Id
              AND (@ClientTenantId IS NULL OR ClientTenantId = @ClientTenantId);

            IF @@ROWCOUNT = 0
                THROW 51010, 'Outlet was not found for this client.', 1;
        END

        SELECT o.Id, o.Code, o.Name, ISNULL(o.Country, N'India') AS Country, ISNULL(o.City, '') AS City, ISNULL(o.State, '') AS State,
               o.DefaultCashFloat, o.IsActive, COUNT(dt.Id) AS TableCount
        FROM dbo.Outlets o
        LEFT JOIN dbo.DiningTables dt ON dt.OutletId = o.Id
        WHERE o.Id = @Id
        GROUP BY o.Id, o.Code, o.Name, o.Country, o.City, o.State, o.DefaultCashFloat, o.IsActive;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // Lists every client tenant with no tenant filter. The LEFT JOIN keeps clients whose
        // OwnerAuthUserId is null or matches no user, and shows an empty owner user name and
        // display name for them.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_GetClients
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               ISNULL(c.Country, N'India') AS Country,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        ORDER BY c.Name;

        COMMIT TRANSACTION;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
        // Code is trimmed and upper-cased, and the owner user name is trimmed and lower-cased,
        // before any check, so 'abc ' and 'ABC' are the same code. These writes follow checks: a
        // code held by another client throws 51021, and an owner login linked to another client
        // throws 51022. An existing login that is not already this client's owner and lacks role
        // OWNER also throws 51022. A blank password becomes null. A new login without a password
        // throws 51001 after the client insert, and the CATCH rollback undoes that insert. For an
        // existing login, a null password keeps the stored hash.
        migrationBuilder.Sql("""
CREATE OR ALTER PROCEDURE dbo.usp_SuperAdmin_UpsertClient
    @Id int,
    @Code nvarchar(30),
    @Name nvarchar(120),
    @ContactName nvarchar(120),
    @ContactPhone nvarchar(20),
    @ContactEmail nvarchar(120),
    @Country nvarchar(80),
    @City nvarchar(80),
    @State nvarchar(80),
    @IsActive bit,
    @OwnerUserName nvarchar(80),
    @OwnerDisplayName nvarchar(120),
    @OwnerPassword nvarchar(120) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    SET TRANSACTION ISOLATION LEVEL READ COMMITTED;

    BEGIN TRY
        BEGIN TRANSACTION;

        DECLARE @ClientId int = @Id;
        DECLARE @OwnerAuthUserId int = NULL;
        DECLARE @CleanCode nvarchar(30) = UPPER(LTRIM(RTRIM(@Code)));
        DECLARE @CleanOwnerUserName nvarchar(80) = LOWER(LTRIM(RTRIM(@OwnerUserName)));
        DECLARE @CleanOwnerPassword nvarchar(120) = NULLIF(LTRIM(RTRIM(ISNULL(@OwnerPassword, ''))), '');
        DECLARE @CleanCountry nvarchar(80) = LTRIM(RTRIM(ISNULL(@Country, N'India')));
        DECLARE @CleanCity nvarchar(80) = LTRIM(RTRIM(ISNULL(@City, N'')));
        DECLARE @CleanState nvarchar(80) = LTRIM(RTRIM(ISNULL(@State, N'')));

        IF EXISTS (SELECT 1 FROM dbo.ClientTenants WHERE Code = @CleanCode AND Id <> @ClientId)
            THROW 51021, 'This client code already exists. Open the existing client from the list to edit it, or choose a new code.', 1;

        SELECT @OwnerAuthUserId = Id
        FROM dbo.AuthUsers
        WHERE LOWER(UserName) = @CleanOwnerUserName;

        IF @OwnerAuthUserId IS NOT NULL
           AND EXISTS (
               SELECT 1
               FROM dbo.ClientTenants
               WHERE OwnerAuthUserId = @OwnerAuthUserId
                 AND Id <> @ClientId)
        BEGIN
            THROW 51022, 'This Owner Admin username is already linked to another client. Use a different username or edit that client instead.', 1;
        END

        IF @OwnerAuthUserId IS NOT NULL
           AND NOT EXISTS (
               SELECT 1
               FROM dbo.ClientTenants
               WHERE OwnerAuthUserId = @OwnerAuthUserId
                 AND Id = @ClientId)
           AND NOT EXISTS (
               SELECT 1
               FROM dbo.AuthUsers
               WHERE Id = @OwnerAuthUserId
                 AND RoleCode = 'OWNER')
        BEGIN
            THROW 51022, 'This Owner Admin username is already used by another login. Use a different username.', 1;
        END

        IF @ClientId = 0
        BEGIN
            INSERT INTO dbo.ClientTenants (Code, Name, ContactName, ContactPhone, ContactEmail, Country, City, State, IsActive)
            VALUES (@CleanCode,
                    LTRIM(RTRIM(@Name)),
                    LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                    LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                    @CleanCountry,
                    @CleanCity,
                    @CleanState,
                    @IsActive);
            SET @ClientId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.ClientTenants
            SET Code = @CleanCode,
                Name = LTRIM(RTRIM(@Name)),
                ContactName = LTRIM(RTRIM(ISNULL(@ContactName, ''))),
                ContactPhone = LTRIM(RTRIM(ISNULL(@ContactPhone, ''))),
                ContactEmail = LTRIM(RTRIM(ISNULL(@ContactEmail, ''))),
                Country = @CleanCountry,
                City = @CleanCity,
                State = @CleanState,
                IsActive = @IsActive,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @ClientId;
        END

        IF @OwnerAuthUserId IS NULL
        BEGIN
            IF @CleanOwnerPassword IS NULL
            BEGIN
                THROW 51001, 'Owner Admin password is required for a new owner login.', 1;
            END

            INSERT INTO dbo.AuthUsers (UserName, DisplayName, PasswordHash, RoleCode, RoleName, UserType, IsActive, ClientTenantId)
            VALUES (@CleanOwnerUserName,
                    LTRIM(RTRIM(@OwnerDisplayName)),
                    HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)),
                    'OWNER',
                    'Owner Admin',
                    'OwnerAdmin',
                    @IsActive,
                    @ClientId);
            SET @OwnerAuthUserId = SCOPE_IDENTITY();
        END
        ELSE
        BEGIN
            UPDATE dbo.AuthUsers
            SET DisplayName = LTRIM(RTRIM(@OwnerDisplayName)),
                PasswordHash = CASE WHEN @CleanOwnerPassword IS NULL THEN PasswordHash ELSE HASHBYTES('SHA2_256', CONVERT(varbinary(max), @CleanOwnerPassword)) END,
                RoleCode = 'OWNER',
                RoleName = 'Owner Admin',
                UserType = 'OwnerAdmin',
                IsActive = @IsActive,
                ClientTenantId = @ClientId,
                UpdatedAt = SYSUTCDATETIME()
            WHERE Id = @OwnerAuthUserId;
        END

        UPDATE dbo.ClientTenants
        SET OwnerAuthUserId = @OwnerAuthUserId,
            UpdatedAt = SYSUTCDATETIME()
        WHERE Id = @ClientId;

        COMMIT TRANSACTION;

        SELECT c.Id,
               c.Code,
               c.Name,
               c.ContactName,
               c.ContactPhone,
               c.ContactEmail,
               ISNULL(c.Country, N'India') AS Country,
               c.City,
               c.State,
               c.IsActive,
               c.OwnerAuthUserId,
               ISNULL(au.UserName, '') AS OwnerUserName,
               ISNULL(au.DisplayName, '') AS OwnerDisplayName,
               c.CreatedAt
        FROM dbo.ClientTenants c
        LEFT JOIN dbo.AuthUsers au ON au.Id = c.OwnerAuthUserId
        WHERE c.Id = @ClientId;
    END TRY
    BEGIN CATCH
        IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
        THROW;
    END CATCH
END
""");
    }

    /// <summary>
    /// Down removes only the three lookup read procedures. The lookup tables, seed rows, Country
    /// columns and the outlet and client procedures stay in place after a rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each drop uses IF EXISTS, so a repeated rollback does not fail on a procedure that is
        // already gone.
        migrationBuilder.Sql("""
DROP PROCEDURE IF EXISTS dbo.usp_Admin_GetCities;
DROP PROCEDURE IF EXISTS dbo.usp_Admin_GetStates;
DROP PROCEDURE IF EXISTS dbo.usp_Admin_GetCountries;
""");
    }
}
