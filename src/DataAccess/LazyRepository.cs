/*
 * Buffers saves and removals of objects keyed by identifier and writes them in batches to an
 * IRepository, from a ThriftyTimer callback, from an explicit SaveAllWaitingImmediately call or on
 * disposal. Each scheduling call records only the latest intent per key, so a later save cancels a
 * pending removal of the same key and a removal drops a pending save. Two locks guard the two
 * pending collections, and wherever both are taken, the upsert lock comes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.ProcessingService.Common;
using BraroTec.ProcessingService.Common.Threading;

namespace BraroTec.ProcessingService.Core.DataAccess
{
    public class LazyRepository<TObj, TKey> : IDisposable
        where TKey : struct
    {
        private readonly ThriftyTimer savingTimer;
        private readonly IRepository<TObj, TKey> repository;
        private readonly Func<TObj, TKey> identifierSelector;
        private readonly object upsertLock = new object();
        private readonly object deleteLock = new object();
        /// <summary>
        /// Pending deletions; the scheduling methods keep a key from sitting in this set and in
        /// itemsToUpsert at the same time.
        /// </summary>
        private readonly HashSet<TKey> identifiersOfItemsToDelete = new HashSet<TKey>();
        /// <summary>
        /// Pending upserts, one object per key, holding only the latest object scheduled for that
        /// key.
        /// </summary>
        private readonly Dictionary<TKey, TObj> itemsToUpsert = new Dictionary<TKey, TObj>();

        public LazyRepository(IRepository<TObj, TKey> repository, TimeSpan savingInterval, Func<TObj, TKey> identifierSelector)
        {
            Guard.CheckForNull(repository, nameof(repository));
            Guard.CheckGreaterThanZero(savingInterval, nameof(savingInterval));
            Guard.CheckForNull(identifierSelector, nameof(identifierSelector));
            this.repository = repository;
            // The timer gets the flush method as its callback, and each scheduling call asks it to
            // schedule a run.
            savingTimer = new ThriftyTimer(savingInterval, SaveAllWaitingImmediately);
            this.identifierSelector = identifierSelector;
        }

        /// <summary>
        /// Runs the same flush as Dispose, so pending changes are still written when the object is
        /// finalized without being disposed.
        /// </summary>
        ~LazyRepository()
        {
            Dispose(false);
        }

        public void ScheduleForSaving(TObj objToSave)
        {
            Guard.CheckForNull(objToSave, nameof(objToSave));
            var identifier = identifierSelector(objToSave);
            // Both changes are made under the upsert lock, as in ScheduleForRemoval, so the key
            // cannot end up in both pending collections.
            lock (upsertLock)
            {
                lock (deleteLock)
                {
                    // Example: after ScheduleForRemoval([5]), saving a record with key 5 drops 5
                    // from the deletions, so only the upsert is written.
                    if (identifiersOfItemsToDelete.Contains(identifier))
                    {
                        identifiersOfItemsToDelete.Remove(identifier);
                    }
                }
                // Dictionary.Add throws for an existing key, so an older pending object for the
                // same key is removed first and the newest one wins.
                if (itemsToUpsert.ContainsKey(identifier))
                {
                    itemsToUpsert.Remove(identifier);
                }
                itemsToUpsert.Add(identifier, objToSave);
            }
            // Called after both locks are released.
            savingTimer.Schedule();
        }

        public void ScheduleForRemoval(TKey[] identifiersOfItemsToRemove)
        {
            Guard.CheckForNull(identifiersOfItemsToRemove, nameof(identifiersOfItemsToRemove));
            // An empty array returns before any lock is taken, and the timer is not scheduled.
            if (!identifiersOfItemsToRemove.Any()) return;
            lock (upsertLock)
            {
                foreach (var identifierOfItemToRemove in identifiersOfItemsToRemove)
                {
                    if (itemsToUpsert.ContainsKey(identifierOfItemToRemove))
                    {
                        itemsToUpsert.Remove(identifierOfItemToRemove);
                    }
                }
                lock (deleteLock)
                {
                    foreach (var identifierOfItemToRemove in identifiersOfItemsToRemove)
                    {
                        // The HashSet ignores keys that are already pending.
                        identifiersOfItemsToDelete.Add(identifierOfItemToRemove);
                    }
                }
            }
            savingTimer.Schedule();
        }

        /// <summary>
        /// Deletes run before upserts, and each pending set is copied under its own lock so writes
        /// to the database happen outside the locks; only what was written is then dropped, so a
        /// failed write stays pending.
        /// </summary>
        public void SaveAllWaitingImmediately()
        {
            TKey[] identifiersOfItemsToRemove;
            lock (deleteLock)
            {
                identifiersOfItemsToRemove = identifiersOfItemsToDelete.ToArray();
            }
            // An exception here ends the flush before any upsert and leaves both pending
            // collections untouched.
            repository.Remove(identifiersOfItemsToRemove);
            lock (deleteLock)
            {
                // Only the snapshot is removed; keys scheduled during the write stay for the next
                // flush.
                identifiersOfItemsToDelete.ExceptWith(identifiersOfItemsToRemove);
            }

            KeyValuePair<TKey, TObj>[] itemsToSave;
            lock (upsertLock)
            {
                itemsToSave = itemsToUpsert.ToArray();
            }
            // The Select is lazy, so values are read from the snapshot array only when the
            // repository enumerates them.
            repository.Save(itemsToSave.Select(x => x.Value));
            lock (upsertLock)
            {
                // A pair is dropped only while it still holds the saved object, so a newer one stays.
                foreach (var savedItem in itemsToSave)
                {
                    ((ICollection<KeyValuePair<TKey, TObj>>)itemsToUpsert).Remove(savedItem);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // The final flush in finally runs even if disposing the timer throws.
            try
            {
                savingTimer?.Dispose();
            }
            finally
            {
                SaveAllWaitingImmediately();
            }
            // Only an explicit Dispose suppresses finalization; the finalizer path skips it.
            if (disposing) GC.SuppressFinalize(this);
        }
    }
}
