using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using BraroTec.ProcessingService.Common;

namespace BraroTec.ProcessingService.Core.DataAccess
{
    public class Repository<TObj, TKey> : IRepository<TObj, TKey> where TKey : struct
    {
        private readonly string databaseFilePath;
        private readonly string databaseTypeIdentifier;
        private readonly Func<TObj, TKey> idSelector;

        /// <summary>
        ///     Creates an instance of a repository using a file based database.
        /// </summary>
        /// <param name="databaseFilePath">The path to the database file.</param>
        /// <param name="databaseTypeIdentifier">The type name with which the objects are stored in the database.</param>
        /// <param name="objectIdentifierSelector">The function to get the key identifier of the type.</param>
        public Repository(string databaseFilePath, string databaseTypeIdentifier, Func<TObj, TKey> objectIdentifierSelector)
        {
            Guard.ValidatePath(databaseFilePath, nameof(databaseFilePath));
            Guard.CheckNotEmtpy(databaseTypeIdentifier, nameof(databaseTypeIdentifier));
            Guard.CheckForNull(objectIdentifierSelector, nameof(objectIdentifierSelector));
            this.databaseFilePath = databaseFilePath;
            this.databaseTypeIdentifier = databaseTypeIdentifier;
            idSelector = objectIdentifierSelector;
        }

        public void Save(IEnumerable<TObj> itemsToSave)
        {
            Guard.CheckForNull(itemsToSave, nameof(itemsToSave));
            if (!itemsToSave.Any()) return;
            // Each call opens and closes the database file, so data is on disk once the call
            // returns.
            using (var db = new LiteDatabase(databaseFilePath))
            {
                var itemsCollection = db.GetCollection<TObj>(databaseTypeIdentifier);
                foreach (var item in itemsToSave)
                {
                    var id = idSelector(item);
                    // The key comes from idSelector, so records are matched by Id and overwritten
                    // instead of duplicated.
                    itemsCollection.Upsert(new BsonValue(id), item);
                }
            }
        }

        public void Remove(IEnumerable<TKey> objectIdentifiers)
        {
            Guard.CheckForNull(objectIdentifiers, nameof(objectIdentifiers));
            if (!objectIdentifiers.Any()) return;
            using (var db = new LiteDatabase(databaseFilePath))
            {
                var itemsCollection = db.GetCollection<TObj>(databaseTypeIdentifier);
                foreach (var identifier in objectIdentifiers)
                {
                    itemsCollection.Delete(new BsonValue(identifier));
                }
                // Shrinking after every batch of deletes frees space in the file, at the cost of
                // rewriting it each time.
                db.Rebuild();
            }
        }

        public void RemoveAll()
        {
            using (var db = new LiteDatabase(databaseFilePath))
            {
                db.DropCollection(databaseTypeIdentifier);
                db.Rebuild();
            }
        }

        public IEnumerable<TObj> GetAll()
        {
            using (var db = new LiteDatabase(databaseFilePath))
            {
                // ToArray materializes the results before the database is closed, since a lazy
                // result would read from a closed database.
                return db.GetCollection<TObj>(databaseTypeIdentifier).FindAll().ToArray();
            }
        }

        /// <summary>
        /// Shrinks the database after a time of cache usage, in order to remove all empty positions in the underlying file.
        /// </summary>
        public void Shrink()
        {
            using (var db = new LiteDatabase(databaseFilePath))
            {
                db.Rebuild();
            }
        }
    }
}
