/*
 * Declares a list contract that raises collection-change notifications and adds bulk adding and
 * removing of whole item sequences.
 */
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;

namespace Collections
{
    interface IObservableList<T> : IEnumerable,  IList<T>, ICollection<T>,
             IEnumerable<T>, INotifyCollectionChanged
    {     
        void AddRange(IEnumerable<T> items);
        void RemoveRange(IEnumerable<T> items);
    }  
}
