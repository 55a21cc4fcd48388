/*
 * Declares a store for one object type keyed by a value type, with bulk read, save and removal
 * operations.
 */
using System.Collections.Generic;

namespace BraroTec.ProcessingService.Core.DataAccess
{
    public interface IRepository<TObj, TKey> where TKey : struct
    {
        IEnumerable<TObj> GetAll();

        void Remove(IEnumerable<TKey> objectIdentifiers);

        void RemoveAll();

        void Save(IEnumerable<TObj> itemsToSave);
    }
}
