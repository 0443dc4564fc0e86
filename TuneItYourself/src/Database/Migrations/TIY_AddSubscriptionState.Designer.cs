using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20190831034936_TIY_AddSubscriptionState")]
    public partial class TIY_AddSubscriptionState
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");

            modelBuilder.Entity("TuneItYourself.Database.Models.DB_SavedTune", b =>
                {
                    b.Property<Guid>("TuneID")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedDateTimeUTC");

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

                    b.Property<bool>("SubscriptionActive");

                    b.Property<bool>("SubscriptionIsCancelled");

                    b.Property<DateTime>("SubscriptionLastVerificationUTC");

                    b.Property<DateTime>("SubscriptionPeriodEndDateUTC");

                    b.HasKey("RecordID");

                    b.ToTable("SubscriptionStates");
                });
        }
    }
}
