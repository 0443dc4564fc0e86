/*
 * Extends SavedTunes with five columns: a nullable deletion timestamp, two boolean flags, a
 * non-nullable last-updated timestamp and an optional hash string of up to 64 characters. Up adds
 * them, giving defaults wherever a column is NOT NULL. Down drops the same five columns.
 * BuildTargetModel restates the full model with the new properties listed in alphabetical order
 * among the existing ones.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using TuneItYourself.Database.Models;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20200115010710_TIY_AddRSCloudSync")]
    public class TIY_AddRSCloudSync : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and start with null.
            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedDateTimeUTC",
                table: "SavedTunes",
                nullable: true);

            // Both boolean flags are NOT NULL, so false is written into every row that exists when
            // the migration runs.
            migrationBuilder.AddColumn<bool>(
                name: "HasBeenSynced",
                table: "SavedTunes",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsSynced",
                table: "SavedTunes",
                nullable: false,
                defaultValue: false);

            // The default is year 1, midnight, Unspecified kind, which equals DateTime.MinValue.
            // Existing rows read back with that value until they are next written, so code
            // comparing update times sees them as older than any real timestamp.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastUpdatedDateTimeUTC",
                table: "SavedTunes",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // The 64-character limit matches HasMaxLength(64) in the target model, and nullable
            // lets existing rows hold null.
            migrationBuilder.AddColumn<string>(
                name: "MD5Hash",
                table: "SavedTunes",
                maxLength: 64,
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes exactly the five columns Up added, and data stored in them is lost on
            // rollback.
            migrationBuilder.DropColumn(
                name: "DeletedDateTimeUTC",
                table: "SavedTunes");

            migrationBuilder.DropColumn(
                name: "HasBeenSynced",
                table: "SavedTunes");

            migrationBuilder.DropColumn(
                name: "IsSynced",
                table: "SavedTunes");

            migrationBuilder.DropColumn(
                name: "LastUpdatedDateTimeUTC",
                table: "SavedTunes");

            migrationBuilder.DropColumn(
                name: "MD5Hash",
                table: "SavedTunes");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            #pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            modelBuilder.Entity("TuneItYourself.Database.Models.DB_SavedTune", b =>
                {
                    b.Property<Guid>("TuneID")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("CarID");

                    b.Property<DateTime>("CreatedDateTimeUTC");

                    // DateTime? mirrors the nullable column, while LastUpdatedDateTimeUTC below is
                    // a plain DateTime because its column is NOT NULL.
                    b.Property<DateTime?>("DeletedDateTimeUTC");

                    b.Property<int>("GameID");

                    b.Property<bool>("HasBeenSynced");

                    b.Property<bool>("IsSynced");

                    b.Property<DateTime>("LastUpdatedDateTimeUTC");

                    b.Property<DateTime>("LastUsedDateTimeUTC");

                    b.Property<string>("MD5Hash")
                        .HasMaxLength(64);

                    b.Property<string>("SerialisedTuneData")
                        .IsRequired();

                    b.Property<int>("TuneDataVersion");

                    b.Property<string>("TuneName")
                        .IsRequired()
                        .HasMaxLength(128);

                    b.HasKey("TuneID");

                    b.HasIndex("LastUsedDateTimeUTC");

                    b.ToTable("SavedTunes");
                });

            modelBuilder.Entity("TuneItYourself.Database.Models.DB_SubscriptionState", b =>
                {
                    b.Property<int>("RecordID")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("BetaTestersRewardActive");

                    b.Property<bool>("SubscriptionActive");

                    b.Property<bool>("SubscriptionIsCancelled");

                    b.Property<DateTime>("SubscriptionLastVerificationUTC");

                    b.Property<DateTime>("SubscriptionPeriodEndDateUTC");

                    b.HasKey("RecordID");

                    b.ToTable("SubscriptionStates");
                });
            #pragma warning restore 612, 618
        }
    }
}
