/*
 * Entity Framework Core context over a per-device SQLite file holding saved tunes and subscription
 * states. The first construction in the process applies pending migrations under a static lock.
 * OnConfiguring picks the file path by platform and attaches a logger factory when
 * TIYEFCoreLoggerProvider.AddToTIYDbContext is set. Both SaveChanges overrides first truncate
 * over-long strings on added or modified entities through EntityStringLengthValidator, then run
 * the normal save.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using TuneItYourself.Database.Models;
using System.Threading.Tasks;
using System.Threading;

namespace TuneItYourself.Database
{
    public class TIYDBContext : DbContext
    {
        /// <summary>
        /// Set once migrations have run, so later contexts skip Migrate; the lock lets only one of
        /// several concurrent first constructions run it.
        /// </summary>
        static bool bInitialised = false;
        static object _initLock = new object();

        private const string databaseName = "TuneItYourself.db";

        public DbSet<DB_SavedTune> SavedTunes { get; set; }

        public DbSet<DB_SubscriptionState> SubscriptionStates { get; set; }

        public TIYDBContext()
        {
            lock (_initLock)
            {
                if (!bInitialised)
                {
                    // Migrate triggers OnConfiguring, so an unsupported platform throws here from
                    // the constructor and bInitialised stays false.
                    Database.Migrate();
                    bInitialised = true;
                }
            }
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            string databasePath = "";
            switch (Device.RuntimePlatform)
            {
                case "iOS":
                    // Initialises the bundled SQLite provider on iOS before the connection string
                    // is used.
                    SQLitePCL.Batteries_V2.Init();

                    // On iOS the file goes in the Library folder that sits beside the Documents
                    // folder, reached by going up one level.
                    databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "..", "Library", databaseName);
                    break;
                case "Android":
                    databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), databaseName);
                    break;
                default:
                    throw new NotImplementedException("Platform not supported");
            }

            optionsBuilder.UseSqlite("Filename=" + databasePath);

            if (TIYEFCoreLoggerProvider.AddToTIYDbContext)
            {
                optionsBuilder.UseLoggerFactory(TIYEFCoreLoggerProvider.TIYEFCoreLoggerFactory);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Adds an index on LastUsedDateTimeUTC, so queries that filter or sort saved tunes by
            // that column can use it.
            modelBuilder.Entity<DB_SavedTune>().HasIndex(e => e.LastUsedDateTimeUTC);

            base.OnModelCreating(modelBuilder);
        }

        #region Override Save Changes With String Trucation Validation

        private void ValidateChangedEntities()
        {
            try
            {
                // Only added and modified entries are checked; unchanged and deleted entities are
                // not touched.
                var changedEntities = ChangeTracker.Entries().Where(e => (e.State == EntityState.Added) || (e.State == EntityState.Modified)).Select(e => e.Entity).ToList();
                foreach (var e in changedEntities)
                {
                    // Truncation happens in place on the tracked entity before the base save
                    // detects changes, so the shortened values are the ones written.
                    EntityStringLengthValidator.ValidateStringLengths(e);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// In EF Core the parameterless SaveChanges and the token-only SaveChangesAsync route to
        /// these overloads, so every save path truncates first.
        /// </summary>
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ValidateChangedEntities();

            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ValidateChangedEntities();

            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        #endregion

    }
}
