using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TuneItYourself.Database.Migrations
{
    [DbContext(typeof(TIYDBContext))]
    [Migration("20190721083703_TIY_Initial")]
    public partial class TIY_Initial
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
        }
    }
}
