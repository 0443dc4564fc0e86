/*
 * Creates the SubscriptionStates table that holds the app's subscription record, and drops it
 * again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    public partial class TIY_AddSubscriptionState : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RecordID is an integer key that SQLite fills by autoincrement, so inserted rows need
            // no ID from the app; every other column is non-nullable.
            migrationBuilder.CreateTable(
                name: "SubscriptionStates",
                columns: table => new
                {
                    RecordID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SubscriptionActive = table.Column<bool>(nullable: false),
                    SubscriptionIsCancelled = table.Column<bool>(nullable: false),
                    SubscriptionPeriodEndDateUTC = table.Column<System.DateTime>(nullable: false),
                    SubscriptionLastVerificationUTC = table.Column<System.DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubscriptionStates", x => x.RecordID);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table along with every stored subscription row; the
            // BetaTestersRewardActive migration, which adds a column here, must be rolled back
            // before this one.
            migrationBuilder.DropTable(
                name: "SubscriptionStates");
        }
    }
}
