using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Collections;
using GalaSoft.MvvmLight.Threading;

namespace CustomCollections
{
    /// <summary>
    /// An observable list that worker threads may change while WPF binds to it. Callers lock on
    /// the list itself around every change; with a UI dispatcher the list is registered with
    /// WPF's collection synchronisation under that same lock, so change events may come from
    /// any thread.
    /// </summary>
    public class ObservableList<T> : ObservableCollection<T>, IObservableList<T>
    {
        public ObservableList()
        {
            // The registration belongs to the UI thread's binding engine.
            if (DispatcherHelper.UIDispatcher != null)
                DispatcherHelper.CheckBeginInvokeOnUI(EnableSynchronization);
        }

        private void EnableSynchronization()
        {
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(this, this);
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items.ToList())
                Add(item);
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            foreach (T item in items.ToList())
                Remove(item);
        }

        public void RemoveWhere(Predicate<T> match)
        {
            RemoveRange(this.Where(item => match(item)));
        }
    }
}
