/*
 * Creates the storage for website demo requests and their activity history, using raw SQL that
 * first checks whether each table exists so it can run against a database where a table is already
 * present. Each request row holds contact details, pipeline status and demo scheduling fields, and
 * activity rows hang off a request through a cascading foreign key. Down removes both tables,
 * child first.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using POS.Infrastructure.Data;
namespace POS.Infrastructure.Migrations;
[DbContext(typeof(PosDbContext))]
[Migration("20260821150000_AddDemoRequestPipeline")]
public sealed class AddDemoRequestPipeline : Migration
{
    /// <summary>
    /// Text columns that a new request may leave unfilled, such as DemoUrl or InternalNotes, are
    /// NOT NULL with an empty-string default, so readers see blank values as '' rather than NULL.
    /// Status starts as 'New' and Source as 'Website' when an insert omits them, and
    /// ReferenceNumber must be unique across all requests.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.DemoRequests',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.DemoRequests(
  Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_DemoRequests PRIMARY KEY,
  ReferenceNumber nvarchar(32) NOT NULL,
  BusinessName nvarchar(140) NOT NULL, ContactName nvarchar(100) NOT NULL,
  BusinessType nvarchar(80) NOT NULL, Country nvarchar(80) NOT NULL, City nvarchar(100) NOT NULL,
  MobileNumber nvarchar(24) NOT NULL, Email nvarchar(180) NOT NULL, Message nvarchar(2000) NOT NULL,
  Status nvarchar(32) NOT NULL CONSTRAINT DF_DemoRequests_Status DEFAULT N'New',
  Source nvarchar(32) NOT NULL CONSTRAINT DF_DemoRequests_Source DEFAULT N'Website',
  SubmittedAt datetime2 NOT NULL, AcknowledgementSentAt datetime2 NULL, LastEmailSentAt datetime2 NULL,
  DemoScheduledAtUtc datetime2 NULL, DemoTimeZoneId nvarchar(100) NOT NULL CONSTRAINT DF_DemoRequests_TimeZone DEFAULT N'',
  DemoUrl nvarchar(500) NOT NULL CONSTRAINT DF_DemoRequests_DemoUrl DEFAULT N'',
  DemoUsername nvarchar(180) NOT NULL CONSTRAINT DF_DemoRequests_Username DEFAULT N'',
  MeetingUrl nvarchar(500) NOT NULL CONSTRAINT DF_DemoRequests_MeetingUrl DEFAULT N'',
  InternalNotes nvarchar(2000) NOT NULL CONSTRAINT DF_DemoRequests_Notes DEFAULT N'', UpdatedAt datetime2 NOT NULL
 );
 CREATE UNIQUE INDEX UX_DemoRequests_ReferenceNumber ON dbo.DemoRequests(ReferenceNumber);
 CREATE INDEX IX_DemoRequests_SubmittedAt ON dbo.DemoRequests(SubmittedAt DESC);
 CREATE INDEX IX_DemoRequests_Email ON dbo.DemoRequests(Email);
END;
IF OBJECT_ID(N'dbo.DemoRequestActivities',N'U') IS NULL
BEGIN
 CREATE TABLE dbo.DemoRequestActivities(
  Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_DemoRequestActivities PRIMARY KEY,
  DemoRequestId int NOT NULL, ActivityType nvarchar(40) NOT NULL, DeliveryStatus nvarchar(24) NOT NULL,
  Description nvarchar(1000) NOT NULL, ProviderMessageId nvarchar(200) NOT NULL,
  ActorName nvarchar(120) NOT NULL, CreatedAt datetime2 NOT NULL,
  CONSTRAINT FK_DemoRequestActivities_DemoRequests FOREIGN KEY(DemoRequestId) REFERENCES dbo.DemoRequests(Id) ON DELETE CASCADE
 );
 CREATE INDEX IX_DemoRequestActivities_RequestCreated ON dbo.DemoRequestActivities(DemoRequestId,CreatedAt DESC);
END;");
    /// <summary>
    /// Activities are dropped before requests because their foreign key references DemoRequests; IF
    /// EXISTS lets Down run even when a table is already gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)=>migrationBuilder.Sql("DROP TABLE IF EXISTS dbo.DemoRequestActivities;\r\nDROP TABLE IF EXISTS dbo.DemoRequests;");
}
