/*
 * Rewrites SavedTunes.TuneID values stored as 16-byte blobs into the hyphenated text form of a
 * Guid, using raw SQLite SQL. Only rows whose TuneID has storage type blob are touched, so rows
 * already holding text are left alone and running the statement again changes nothing. Down is
 * empty, so a rollback keeps the converted text. BuildTargetModel now gives every property an
 * explicit store type, with the Guid key mapped to TEXT to match what Up writes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20211230141151_TIY_GuidBlobToStringMigration")]
    public class TIY_GuidBlobToStringMigration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The byte order follows .NET Guid.ToByteArray, where the first 4, next 2 and next 2
            // bytes are little-endian and the last 8 are in order. For
            // 00112233-4455-6677-8899-AABBCCDDEEFF the blob is 33 22 11 00 55 44 77 66 88 99 AA BB
            // CC DD EE FF, and reading bytes 4,3,2,1 then 6,5 then 8,7 then 9-10 and 11-16
            // rebuilds the 8-4-4-4-12 string. SQLite's hex() yields uppercase digits, and it
            // matches the table name Savedtunes case-insensitively.
            string Sql = @"UPDATE Savedtunes
SET TuneID = hex(substr(TuneID, 4, 1)) ||
                    hex(substr(TuneID, 3, 1)) ||
                    hex(substr(TuneID, 2, 1)) ||
                    hex(substr(TuneID, 1, 1)) || '-' ||
                    hex(substr(TuneID, 6, 1)) ||
                    hex(substr(TuneID, 5, 1)) || '-' ||
                    hex(substr(TuneID, 8, 1)) ||
                    hex(substr(TuneID, 7, 1)) || '-' ||
                    hex(substr(TuneID, 9, 2)) || '-' ||
                    hex(substr(TuneID, 11, 6))
WHERE typeof(TuneID) == 'blob';";
            // The statement is passed to the database as written, with no translation by the
            // migration builder.
            migrationBuilder.Sql(Sql);
        }

        /// <summary>
        /// With no statements here, rolling back leaves TuneID values as text rather than restoring
        /// the blobs.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "3.1.21");

            modelBuilder.Entity("TuneItYourself.Database.Models.DB_SavedTune", b =>
            {
                // TEXT for the Guid key matches the strings produced by the SQL in Up.
                b.Property<Guid>("TuneID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("CarID")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("CreatedDateTimeUTC")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("DeletedDateTimeUTC")
                    .HasColumnType("TEXT");

                // Integer and boolean properties are both mapped to INTEGER, while DateTime and
                // string properties use TEXT.
                b.Property<int>("GameID")
                    .HasColumnType("INTEGER");

                b.Property<bool>("HasBeenSynced")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsSynced")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("LastUpdatedDateTimeUTC")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("LastUsedDateTimeUTC")
                    .HasColumnType("TEXT");

                b.Property<string>("MD5Hash")
                    .HasColumnType("TEXT")
                    .HasMaxLength(64);

                b.Property<string>("SerialisedTuneData")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("TuneDataVersion")
                    .HasColumnType("INTEGER");

                b.Property<string>("TuneName")
                    .IsRequired()
                    .HasColumnType("TEXT")
                    .HasMaxLength(128);

                b.HasKey("TuneID");

                b.HasIndex("LastUsedDateTimeUTC");

                b.ToTable("SavedTunes");
            });

            modelBuilder.Entity("TuneItYourself.Database.Models.DB_SubscriptionState", b =>
            {
                b.Property<int>("RecordID")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<bool>("BetaTestersRewardActive")
                    .HasColumnType("INTEGER");

                b.Property<bool>("SubscriptionActive")
                    .HasColumnType("INTEGER");

                b.Property<bool>("SubscriptionIsCancelled")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("SubscriptionLastVerificationUTC")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("SubscriptionPeriodEndDateUTC")
                    .HasColumnType("TEXT");

                b.HasKey("RecordID");

                b.ToTable("SubscriptionStates");
            });
#pragma warning restore 612, 618
        }
    }
}
