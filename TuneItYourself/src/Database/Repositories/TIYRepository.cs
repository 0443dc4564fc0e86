using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using RSCloudPublic.BindingModels;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TuneItYourself.Database.Models;
using TuneItYourself.Database.Models.Extensions;
using TuneItYourself.Models;
using TuningEngine.Enums;

namespace TuneItYourself.Database.Repositories
{
    /// <summary>
    /// Every method works through one shared context and its change tracker, so an entity loaded
    /// and changed by one call can be written by a later SaveChangesAsync in another method.
    /// DbContext does not support parallel operations, so each call should be awaited before the
    /// next starts.
    /// </summary>
    public class TIYRepository : IDisposable
    {
        private TIYDBContext _dc;
        private bool disposed = false;
        /// <summary>
        /// Only a repository that created its own context disposes it. The parameterless
        /// constructor always sets this flag.
        /// </summary>
        private bool _bIsContextOwner = false;

        public TIYRepository()
        {
            _bIsContextOwner = true;
            _dc = new TIYDBContext();
        }

        /// <summary>
        /// When disposing is false, nothing is released. The disposed flag makes a second Dispose
        /// call a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (_bIsContextOwner)
                    {
                        // Dispose of context
                        _dc?.Dispose();
                    }
                    
                }

            }
            this.disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the first row, or null. Null can mean there is no row, or that any exception was
        /// swallowed, so callers cannot tell the two apart.
        /// </summary>
        public async Task<DB_SubscriptionState> GetSubscriptionState()
        {
            try
            {
                DB_SubscriptionState existing = await _dc.SubscriptionStates.FirstOrDefaultAsync();

                return existing;
            }
            catch(Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Upsert of the single state row: a row is created when none exists. Any failure returns
        /// null instead of throwing.
        /// </summary>
        public async Task<DB_SubscriptionState> UpdateBetaTestersReward(bool bRewardAvailable)
        {
            try
            {
                DB_SubscriptionState existing = await this.GetSubscriptionState();
                if (existing == null)
                {
                    // Need to create record
                    existing = new DB_SubscriptionState();
                    // Only a new row needs Add. An existing row is already tracked, so changing
                    // its property is enough for SaveChangesAsync to write it.
                    _dc.SubscriptionStates.Add(existing);
                }

                existing.BetaTestersRewardActive = bRewardAvailable;
                await _dc.SaveChangesAsync();

                return existing;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        public async Task<DB_SubscriptionState> UpdateSubscriptionState(bool bActive, bool bCancelled, DateTime subscriptionPeriodEndDateTimeUTC)
        {
            try
            {
                DB_SubscriptionState existing = await this.GetSubscriptionState();
                if (existing == null)
                {
                    // Need to create record
                    existing = new DB_SubscriptionState();
                    _dc.SubscriptionStates.Add(existing);
                }

                existing.SubscriptionActive = bActive;
                existing.SubscriptionIsCancelled = bCancelled;
                existing.SubscriptionPeriodEndDateUTC = subscriptionPeriodEndDateTimeUTC;
                // The verification time is stamped here with the current UTC time cut to whole
                // seconds, whatever the caller passes.
                existing.SubscriptionLastVerificationUTC = ToRoundedDateTime(DateTime.UtcNow); 

                await _dc.SaveChangesAsync();

                return existing;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the subscription methods, this one rethrows errors. A missing tune returns null,
        /// and bad JSON throws from the deserializer.
        /// </summary>
        public async Task<CurrentTune> GetSavedTune(Guid tuneID)
        {
            try
            {
                DB_SavedTune dbSavedTune = await _dc.SavedTunes
                    .Where(e => e.TuneID == tuneID)
                    .FirstOrDefaultAsync();
                if (dbSavedTune == null)
                {
                    return null;
                }

                CurrentTune tune = JsonConvert.DeserializeObject<CurrentTune>(dbSavedTune.SerialisedTuneData);

                // Sanity check - this shouldn't be needed, but in older versions of a tune the aero was not saved correctly
                if (tune.UserParams.AdjustableAeroInstalled)
                {
                    // Example: AdjustableAeroInstalled is true, but all three aero values are 0,
                    // so the flag is turned off. This only affects the returned object; the stored
                    // JSON is not rewritten.
                    if (tune.UserParams.Deprecated_FrontAeroWeight == 0 && tune.UserParams.MaxFrontAero == 0 && tune.UserParams.MaxRearAero == 0)
                    {
                        tune.UserParams.AdjustableAeroInstalled = false;
                    }
                }

                return tune;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns summaries only, most recently used first. Soft-deleted rows, those with
        /// DeletedDateTimeUTC set, are left out unless bIncludeDeleted is true.
        /// </summary>
        public async Task<List<SelectSavedTuneModel>> EnumerateSavedTunes(GameIDs? gameIDFilter, bool bIncludeDeleted = false)
        {
            try
            {

                if (gameIDFilter == null)
                {
                    return await _dc.SavedTunes
                        .Where(e => bIncludeDeleted == true || e.DeletedDateTimeUTC == null)
                        .OrderByDescending(e => e.LastUsedDateTimeUTC)
                        .Select(e => new SelectSavedTuneModel()
                        {
                            TuneID = e.TuneID,
                            TuneName = e.TuneName,
                            LastUsedDateTimeUTC = e.LastUsedDateTimeUTC,
                            LastUpdatedDateTimeUTC = e.LastUpdatedDateTimeUTC,
                            IsSynced = e.IsSynced
                        })
                        .ToListAsync();
                }
                else
                {
                    // GameID is stored as an int (see InsertOrUpdateSavedTune), so the enum filter
                    // is cast before it is compared.
                    return await _dc.SavedTunes
                        .Where(e => (bIncludeDeleted == true || e.DeletedDateTimeUTC == null) && (gameIDFilter == null || e.GameID == (int)gameIDFilter))
                        .OrderByDescending(e => e.LastUsedDateTimeUTC)
                        .Select(e => new SelectSavedTuneModel()
                        {
                            TuneID = e.TuneID,
                            TuneName = e.TuneName,
                            LastUsedDateTimeUTC = e.LastUsedDateTimeUTC,
                            LastUpdatedDateTimeUTC = e.LastUpdatedDateTimeUTC,
                            IsSynced = e.IsSynced
                        })
                        .ToListAsync();
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Rows with IsSynced false come back newest update first. Soft-deleted rows are included
        /// on purpose, which is how a deletion is sent to the server.
        /// </summary>
        public async Task<List<DB_SavedTune>> GetSavedTunesPendingSync()
        {
            try
            {
                List<DB_SavedTune> items = await _dc.SavedTunes
                    .Where(e => e.IsSynced == false)
                    .OrderByDescending(e => e.LastUpdatedDateTimeUTC)
                    .ToListAsync();

                // Go through those with no MD5 hash and generate one
                List<DB_SavedTune> noMD5Hash = items.Where(e => string.IsNullOrEmpty(e.MD5Hash)).ToList();
                // Rows without a hash get one here, and their timestamps are cut to whole seconds.
                // All of them are written in one save, and the returned entities already carry the
                // new values.
                if (noMD5Hash.Count > 0)
                {
                    foreach(DB_SavedTune tune in noMD5Hash)
                    {
                        // Null tune data is hashed as an empty string, so the hash is never left
                        // empty.
                        tune.MD5Hash = CalculateMD5(tune.SerialisedTuneData ?? "");

                        tune.LastUsedDateTimeUTC = ToRoundedDateTime(tune.LastUsedDateTimeUTC);
                        tune.LastUpdatedDateTimeUTC = ToRoundedDateTime(tune.LastUpdatedDateTimeUTC);
                    }

                    await _dc.SaveChangesAsync();
                }

                return items;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<int> CountSavedTunes()
        {
            try
            {
                return await _dc.SavedTunes.CountAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Formats to second precision and parses the text back, which drops the fraction:
        /// 12:30:45.678 becomes 12:30:45. The parsed result has DateTimeKind Unspecified, even when
        /// the input was UTC.
        /// </summary>
        private DateTime ToRoundedDateTime (DateTime input)
        {
            return DateTime.Parse(input.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Returns the inserted/updated item or null on fail. Updates LastUpdatedDateTimeUTC if the tune have been updated
        /// </summary>
        /// <param name="tune"></param>
        /// <returns></returns>
        public async Task<DB_SavedTune> InsertOrUpdateSavedTune(CurrentTune tune)
        {
            if (tune == null)
            {
                return null;
            }

            try
            {
                // The same JSON string is stored and hashed, so the hash always describes exactly
                // what is saved.
                string json = JsonConvert.SerializeObject(tune);
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }

                bool bInsert = false;

                // One timestamp is used for every field set in this call, so on insert the
                // created, last-used and last-updated times are equal.
                DateTime utcNow = ToRoundedDateTime( DateTime.UtcNow);

                DB_SavedTune dbRecord = await _dc.SavedTunes
                    .Where(e => e.TuneID == tune.TuneID)
                    .FirstOrDefaultAsync();

                if (dbRecord == null)
                {
                    // Insert
                    dbRecord = new DB_SavedTune()
                    {
                        TuneID = tune.TuneID,
                        CreatedDateTimeUTC = utcNow
                    };

                    bInsert = true;
                }
                
                // Update
                dbRecord.TuneName = tune.UserParams.TuneName;
                dbRecord.TuneDataVersion = tune.TuneVersion;
                // Last-used time moves on every save, even when the tune data is unchanged.
                dbRecord.LastUsedDateTimeUTC = utcNow;
                dbRecord.CarID = tune.UserParams.CarID;
                dbRecord.GameID = (int)tune.UserParams.GameID;
                dbRecord.SerialisedTuneData = json;

                string md5 = CalculateMD5(json);
                // A new record has no hash, so it is always marked pending. An existing record
                // keeps its IsSynced state and LastUpdatedDateTimeUTC unless the JSON hash has
                // changed.
                if (string.IsNullOrEmpty(dbRecord.MD5Hash) || dbRecord.MD5Hash != md5)
                {
                    // Config data has changed - update
                    dbRecord.MD5Hash = md5;
                    dbRecord.LastUpdatedDateTimeUTC = utcNow;
                    dbRecord.IsSynced = false;
                }

                if (bInsert == true)
                {
                    // The record is added only after all its properties are set, so the insert is
                    // written in full in one save.
                    _dc.SavedTunes.Add(dbRecord);
                }

                int result = await _dc.SaveChangesAsync();
                // SaveChangesAsync counts the rows written. Example: the same unchanged tune saved
                // twice within one second sets every property to its current value, EF sees no
                // change, 0 rows are written, and the call returns null.
                return result == 0 ? null : dbRecord;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// The hash is taken over the UTF-8 bytes and returned as 32 lowercase hex characters. It
        /// detects changes and confirms sync with the server.
        /// </summary>
        private string CalculateMD5(string serialisedTuneDataJson)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(serialisedTuneDataJson));
                // BitConverter produces text like "0A-1B-..."; the dashes are removed and the
                // result is lowercased to form the hash string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Advised by the web API that the tune has been successfully added/updated on the server. Marks the tune as "IsSynced".
        /// Requires a hashcode to verify the server's version of the tune is identical to the MD5 hash (see DB_SavedTune.MD5Hash) * a little bit paranoid, but whatever, it's cheap!
        /// </summary>
        /// <param name="tuneID"></param>
        /// <param name="md5Hash"></param>
        /// <returns></returns>
        public async Task<bool> SetSyncCompleted(Guid tuneID, string md5Hash)
        {
            try
            {
                DB_SavedTune dbRecord = await _dc.SavedTunes
                    .Where(e => e.TuneID == tuneID)
                    .FirstOrDefaultAsync();

                // Check it exists
                if (dbRecord == null)
                {
                    return false;
                }

                // The comparison is exact and case-sensitive. If the tune was edited after the
                // upload began, its stored hash no longer matches, so it stays pending and is sent
                // again.
                if (dbRecord.MD5Hash != md5Hash)
                {
                    return false;
                }

                // remove if was deleted
                if (dbRecord.DeletedDateTimeUTC.HasValue)
                {
                    // A soft-deleted tune has now reached the server, so the local row can finally
                    // be removed.
                    _dc.SavedTunes.Remove(dbRecord);
                }
                else
                {
                    // Set flag
                    dbRecord.IsSynced = true;
                    dbRecord.HasBeenSynced = true;
                }

                return await _dc.SaveChangesAsync() == 0 ? false : true;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Server data is applied without a hash check, and whatever local IsSynced state existed,
        /// the row ends up marked synced. The second FromBindingModel argument is true only for a
        /// new row.
        /// </summary>
        public async Task<bool> InsertOrUpdateFromServer(TIY_SavedTuneBindingModel model)
        {
            try
            {
                DB_SavedTune tune = await _dc.SavedTunes
                    .Where(e => e.TuneID == model.TuneID)
                    .FirstOrDefaultAsync();

                if (tune != null)
                {
                    // Update
                    tune.FromBindingModel(model, false);
                }
                else
                {
                    // Insert
                    tune = new DB_SavedTune();
                    tune.FromBindingModel(model, true);

                    _dc.SavedTunes.Add(tune);
                }

                tune.HasBeenSynced = true;
                tune.IsSynced = true;

                int rows = await _dc.SaveChangesAsync();
                // True when at least one row was inserted or changed. An update that leaves every
                // value as it was returns false.
                return rows > 0;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<DB_SavedTune> DeleteSavedTune(Guid tuneID, bool bForceDelete = false)
        {
            try
            {
                DB_SavedTune existing = await _dc.SavedTunes
                    .Where(e => e.TuneID == tuneID)
                    .FirstOrDefaultAsync();

                if (existing == null)
                {
                    return null;
                }

                // A tune that never reached the server, or a forced delete, is removed at once.
                // Otherwise the tune is soft-deleted and marked pending, so the sync sends the
                // deletion and SetSyncCompleted removes it afterwards.
                if (bForceDelete || !existing.HasBeenSynced)
                {
                    _dc.SavedTunes.Remove(existing);
                }
                else
                {
                    DateTime utcNow = ToRoundedDateTime(DateTime.UtcNow);
                    existing.LastUpdatedDateTimeUTC = utcNow;
                    existing.DeletedDateTimeUTC = utcNow;
                    existing.IsSynced = false;
                }

                // After a hard delete, the returned entity is no longer tracked by the context.
                return await _dc.SaveChangesAsync() == 0 ? null : existing;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Clears IsSynced on every synced row so the next sync uploads everything again. Hashes
        /// are kept. The method returns true even when no rows were changed.
        /// </summary>
        public async Task<bool> MarkAllSavedTunesForResync()
        {
            try
            {
                List<DB_SavedTune> synced = await _dc.SavedTunes
                    .Where(e => e.IsSynced == true)
                    .ToListAsync();

                foreach(DB_SavedTune tune in synced)
                {
                    tune.IsSynced = false;
                }

                await _dc.SaveChangesAsync();
                return true;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes the balance and differential adjustments from the most recently used saved tune
        /// for the same car. Deleted tunes and the tune being edited (ignoreTuneID) are skipped. It
        /// returns (0, 0) when carID is empty or no tune matches.
        /// </summary>
        public async Task<(int balanceAdjustment, int diffAdjustment)> GetLastBalanceAdjustmentForCarID(string carID, Guid ignoreTuneID)
        {
            if (string.IsNullOrEmpty(carID))
            {
                return (0, 0);
            }

            try
            {
                // Look for last saved
                //  this is to pick up user defined balance adjustments ONLY, we don't care about tunes defined by the quiz
                DB_SavedTune tune = await _dc.SavedTunes
                    .Where(e => e.TuneID != ignoreTuneID && e.CarID == carID && e.DeletedDateTimeUTC == null)
                    .OrderByDescending(e => e.LastUsedDateTimeUTC)
                    .FirstOrDefaultAsync();

                if (tune == null)
                {
                    return (0, 0);
                }

                CurrentTune t = JsonConvert.DeserializeObject<CurrentTune> (tune.SerialisedTuneData);

                // JSON that deserializes to null gives 0 for both values instead of throwing.
                return (t?.UserParams.BalanceAdjustment ?? 0, t?.UserParams.DifferentialAdjustment ?? 0);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public class IntegrityFullCheckResponse
        {
            public string integrity_check { get; set; }
        }

        public class IntegrityQuickCheckResponse
        {
            public string quick_check { get; set; }
        }

        public async Task CompactDatabase()
        {
            try
            {
                // VACUUM rebuilds the SQLite database file. It needs the database to have no open
                // transaction.
                await _dc.Database.ExecuteSqlRawAsync("vacuum;");
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// An empty list means the database passed the check. Otherwise each entry is one message
        /// row returned by SQLite.
        /// </summary>
        public async Task<List<string>> IntegrityCheck(bool bQuickCheck)
        {
            if (bQuickCheck)
            {
                return await IntegrityCheck_Quick();
            }
            else
            {
                return await IntegrityCheck_Full();
            }
        }

        private async Task<List<string>> IntegrityCheck_Full()
        {
            try
            {
                List<IntegrityFullCheckResponse> result = await RawSqlQuery("PRAGMA integrity_check;", x => new IntegrityFullCheckResponse
                {
                    integrity_check = (string)x[0]
                });

                // SQLite reports a healthy database as a single row reading "ok". Any other result
                // is passed back as the list of messages.
                if (result.Count == 1 && result[0].integrity_check == "ok")
                {
                    return new List<string>();
                }

                return result.Select(e => e.integrity_check).ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        private async Task<List<string>> IntegrityCheck_Quick()
        {
            try
            {
                List<IntegrityQuickCheckResponse> result = await RawSqlQuery("PRAGMA quick_check;", x => new IntegrityQuickCheckResponse
                {
                    quick_check = (string)x[0]
                });

                if (result.Count == 1 && result[0].quick_check == "ok")
                {
                    return new List<string>();
                }

                return result.Select(e => e.quick_check).ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs raw SQL on the context's underlying connection and maps each row with map while the
        /// reader sits on that row. The mapper must therefore read its values at once, for example
        /// x[0] for the first column.
        /// </summary>
        private async Task<List<T>> RawSqlQuery<T>(string query, Func<DbDataReader, T> map)
        {
            using (var command = _dc.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = query;
                command.CommandType = System.Data.CommandType.Text;

                // EF opens the connection explicitly here, and the matching close in finally
                // returns it to the context even if the query or mapping throws.
                await _dc.Database.OpenConnectionAsync();

                try
                {
                    using (var result = await command.ExecuteReaderAsync())
                    {
                        var entities = new List<T>();

                        while (await result.ReadAsync())
                        {
                            entities.Add(map(result));
                        }

                        return entities;
                    }
                }
                finally
                {  
                    await _dc.Database.CloseConnectionAsync();
                }
            }
        }
    }
}
