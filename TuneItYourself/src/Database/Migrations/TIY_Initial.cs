/*
 * Creates the SavedTunes table and its last-used index as the first schema step, and Down removes
 * the table again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    public partial class TIY_Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // TuneID has no autoincrement annotation, so each row's GUID must come from the app,
            // as DB_SavedTune does by defaulting it to a new GUID.
            migrationBuilder.CreateTable(
                name: "SavedTunes",
                columns: table => new
                {
                    TuneID = table.Column<Guid>(nullable: false),
                    TuneDataVersion = table.Column<int>(nullable: false),
                    TuneName = table.Column<string>(maxLength: 128, nullable: false),
                    CreatedDateTimeUTC = table.Column<DateTime>(nullable: false),
                    LastUsedDateTimeUTC = table.Column<DateTime>(nullable: false),
                    SerialisedTuneData = table.Column<string>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SavedTunes", x => x.TuneID);
                });

            // The index on LastUsedDateTimeUTC lets lookups and ordering by last-use time avoid a
            // full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_SavedTunes_LastUsedDateTimeUTC",
                table: "SavedTunes",
                column: "LastUsedDateTimeUTC");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index and every saved tune.
            migrationBuilder.DropTable(
                name: "SavedTunes");
        }
    }
}
