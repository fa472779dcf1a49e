// Stand-in for the EA host's automation interface (the host program is not rebuilt): a collection
// that makes its items through the owner's creator and may rebuild itself on Refresh.
using System;
using System.Collections.Generic;

namespace EA {
	public class Collection {
		internal List<object> Items = new List<object>();
		Func<string, string, object> creator;
		internal Action Refresher;

		internal Collection(Func<string, string, object> creator) {
			this.creator = creator;
		}

		public int Count {
			get { return Items.Count; }
		}

		public object GetAt(short index) {
			return Items[index];
		}

		public object GetByName(string name) {
			return Items.Find(delegate(object item) {
				return (string)item.GetType().GetProperty("Name").GetValue(item, null) == name;
			});
		}

		public object AddNew(string name, string type) {
			object item = creator(name, type);
			Items.Add(item);
			return item;
		}

		public void Refresh() {
			if (Refresher != null) {
				Refresher();
			}
		}
	}
}
