/*
 * Adds a nullable string CarID column to the SavedTunes table. Entity Framework Core runs Up when
 * migrating forward and Down when rolling back. BuildTargetModel records the model this migration
 * targets: the SavedTunes and SubscriptionStates entities as they stand once CarID exists.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20191020053800_TIY_AddCarIDToSavedTune")]
    public class TIY_AddCarIDToSavedTune : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, rows already in SavedTunes stay valid with no
            // default value and simply hold null for CarID.
            migrationBuilder.AddColumn<string>(
                name: "CarID",
                table: "SavedTunes",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes the column, so any CarID values saved since Up ran are lost.
            migrationBuilder.DropColumn(
                name: "CarID",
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

                    // No IsRequired here, which matches the nullable column that Up adds.
                    b.Property<string>("CarID");

                    b.Property<DateTime>("CreatedDateTimeUTC");

                    b.Property<DateTime>("LastUsedDateTimeUTC");

                    b.Property<string>("SerialisedTuneData")
                        .IsRequired();

                    b.Property<int>("TuneDataVersion");

                    // TuneName must be present and is capped at 128 characters in the model.
                    b.Property<string>("TuneName")
                        .IsRequired()
                        .HasMaxLength(128);

                    b.HasKey("TuneID");

                    // The index on LastUsedDateTimeUTC carries over unchanged from the earlier
                    // model.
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
