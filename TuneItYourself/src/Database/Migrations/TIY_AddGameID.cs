/*
 * Adds a non-nullable integer GameID column to SavedTunes. Up creates the column and Down removes
 * it. BuildTargetModel restates the whole model with GameID included, alongside the CarID column
 * from the previous step and the unchanged SubscriptionStates entity.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20191110121648_TIY_AddGameID")]
    public class TIY_AddGameID : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column needs a value for every existing row, so defaultValue 0 is written
            // into each row already stored. Older tunes therefore read back with GameID 0 until
            // they are saved again with a different value.
            migrationBuilder.AddColumn<int>(
                name: "GameID",
                table: "SavedTunes",
                nullable: false,
                defaultValue: 0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the GameID of every row, including values written after
            // Up ran.
            migrationBuilder.DropColumn(
                name: "GameID",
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

                    // A plain int with no nullable marker matches the NOT NULL column created in
                    // Up.
                    b.Property<int>("GameID");

                    b.Property<DateTime>("LastUsedDateTimeUTC");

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
