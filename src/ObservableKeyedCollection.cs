/*
 * Reports every insert, replace, remove and clear that goes through the keyed collection's base
 * hooks, after the base list has changed. Inserts and removals raise a collection change plus a
 * "Count" property change. Replacements raise only the collection change. A clear raises a Reset,
 * and a "Count" change only if items were removed. The device-count event is raised only when a
 * derived class calls its protected raiser with a number it supplies.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Peltevel.Dormezo.OBBERIA.EC.VendorDeviceManager
{
	#region ObservableKeyedCollection<Key, Value>
	/// <summary>
	/// A KeyedCollection that provides Observable and
	/// NotifyPropertyChange functionality for <Key, Value> pairs.
	/// 
	/// This is an abstract class from which you can derive Observable
	/// collection such as ObservableCollection<T> (for single perspective)
	/// or ObservableDictionary<Key, Value> (for <Key, Value> pairs).
	/// </summary>
	/// <typeparam name="Key">Type of key.</typeparam>
	/// <typeparam name="Value">Type of value.</typeparam>
	public abstract class ObservableKeyedCollection<Key, Value> :
		KeyedCollection<Key, Value>, INotifyCollectionChanged,
		INotifyPropertyChanged
	{
		#region Events
		#region Device Count Changed Event

		public event DeviceCountChangedHandler OnDeviceCountChangedEvent;

		/// <summary>
		/// Does nothing when no handler is attached; none of the overrides in this class call it.
		/// </summary>
		protected void RaiseOnDeviceCountChangedEvent(int deviceCount)
		{
			if (OnDeviceCountChangedEvent != null)
				OnDeviceCountChangedEvent(deviceCount);
		}
		#endregion Device Count Changed Event


		#region events
		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion
		#endregion Events


		#region Protected Overriden Methods

		protected override void InsertItem(int index, Value newItem)
		{
			base.InsertItem(index, newItem);

			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Add, newItem, index));

			OnPropertyChanged("Count");
		}

		protected override void SetItem(int index, Value newItem)
		{
			// Read before the base call overwrites this slot, so the Replace event can carry the
			// old item.
			Value replacedItem = Items[index];

			base.SetItem(index, newItem);

			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Replace, newItem, replacedItem, index));
		}

		protected override void RemoveItem(int index)
		{
			// Captured first because the base removal shifts later items down, after which this
			// index holds a different item or none.
			Value removedItem = Items[index];

			base.RemoveItem(index);

			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Remove, removedItem, index));

			OnPropertyChanged("Count");
		}

		protected override void ClearItems()
		{
			// Kept so that clearing an already empty collection, where 0 still equals 0
			// afterwards, skips the "Count" notification.
			int count = this.Count;

			base.ClearItems();

			if (CollectionChanged != null)
				CollectionChanged(this, new NotifyCollectionChangedEventArgs(
					NotifyCollectionChangedAction.Reset));

			if (count != this.Count) OnPropertyChanged("Count");
		}
		#endregion Protected Overriden Methods

		private void OnPropertyChanged(string property)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(property));
		}
	}
	#endregion
}
