/*
 * Adds and removes the BetaTestersRewardActive flag on the SubscriptionStates table, so the
 * TIY_AddSubscriptionState migration must have run first.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    public partial class TIY_AddBetaTestersReward : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so rows already present read as
            // reward inactive instead of breaking the constraint.
            migrationBuilder.AddColumn<bool>(
                name: "BetaTestersRewardActive",
                table: "SubscriptionStates",
                nullable: false,
                defaultValue: false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "BetaTestersRewardActive",
                table: "SubscriptionStates");
        }
    }
}
