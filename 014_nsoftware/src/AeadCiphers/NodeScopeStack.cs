using System;
using System.Collections.Generic;

namespace AeadCiphers {

	/// <summary>
	/// A stack of node lists used for scoped name lookup. Pushes that have no node yet are only
	/// counted, so they allocate no list.
	/// </summary>
	internal class NodeScopeStack {

		private IList<NamedNode> currentList;
		private IList<IList<NamedNode>> scopes = new List<IList<NamedNode>>();
		private int pendingScopes;   //Number of tables pushed, but having no value

		public IList<NamedNode> GetCurrentList() {
			return currentList;
		}

		public void Reset() {
			scopes.Clear();
			currentList = null;
			pendingScopes = 0;
		}

		/// <summary>
		/// The first pending push is stood for by the new list itself, and each further one gets a
		/// null placeholder. For example, three pushes then one add leave two nulls followed by the
		/// list.
		/// </summary>
		public void AddNode(NamedNode parameterRef) {
			if (currentList == null) {
				//Adding value.  Make sure any empty tables
				//are populated with nulls
				if (pendingScopes > 0) {
					for (int j = 0; j < (pendingScopes - 1); j++) {
						scopes.Add(null);
					}
					pendingScopes = 0;
				}
				currentList = new List<NamedNode>();
				scopes.Add(currentList);
			}
			currentList.Add(parameterRef);
		}

		public void PushScope() {
			currentList = null;
			pendingScopes++;
		}

		/* Restore the previous state by removing any new
		 * values that were added since the last push and then
		 * going back to the previous table.  The first table
		 * may be empty, but is never removed
		 */
		public void PopScope() {
			// When the popped scope never received a node there is nothing to remove from scopes.
			bool firstEmpty = false;
			if (pendingScopes > 0) {
				pendingScopes--;
				if (pendingScopes != 0) {
					//Popped table has nothing in it, but others
					//are left.  Keep current table (which is empty).
					return;
				}
				firstEmpty = true;
			}

			int last = scopes.Count;
			/* Remove any values entered at the last level, but
			 * do not remove the first table.
			 */
			if (!firstEmpty && last > 0) {
				last--;
				scopes.RemoveAt(last);
			}
			// The current list becomes the enclosing scope's entry, which may be a null
			// placeholder.
			currentList = last > 0 ? scopes[last - 1] : null;
		}

		/// <summary>
		/// Searches from the innermost scope outward, so an inner node hides an outer node of the
		/// same name. A null name is looked up as "".
		/// </summary>
		public NamedNode FindNode(String name) {
			if (name == null) {
				name = "";
			}
			IList<NamedNode> list;
			int last = scopes.Count - 1;
			while (last >= 0) {
				list = scopes[last];

				if (list != null) {
					for (int j = 0; j < list.Count; j++) {
						NamedNode entry = list[j];
						if (name.Equals(entry.GetPrefix())) {
							return entry;  //Found it!
						}
					}
				}
				last--;
			}
			return null;
		}
	}
}
