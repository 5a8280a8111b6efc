/*
 * Keeps up to capacity ints in arrival order, adding at the back and removing only from the front.
 * Enqueue and RemoveIfAtFront return 0 on success and 1 when full or on mismatch.
 */
using ScpIO;
namespace AeadCiphers {
	internal partial class ByteQueue {
		private int[] items;
		private int count;
		private int tag;
		public SftpAttributes Options;
		public EngineException LastError;
		private int capacity = 128;
		internal ByteQueue() {
			this.items = new int[capacity];
		}
		public int Enqueue(int value) {
			if (this.count < capacity) {
				this.items[this.count] = value;
				this.count++;
				return 0;
			}
			return 1;
		}
		/// <summary>
		/// Removes only a matching front item, shifting later items left, so [5,7,9] with value 5
		/// becomes [7,9].
		/// </summary>
		public int RemoveIfAtFront(int value) {
			if ((this.count > 0) && (this.items[0] == value)) {
				for (int i = 1; i < this.count; i++) {
					this.items[i - 1] = this.items[i];
				}
				this.count--;
				return 0;
			}
			return 1;
		}
		internal int Peek() {
			if (this.count <= 0) {
				return -1;
			}
			return this.items[0];
		}
		internal bool IsFull() {
			return this.count == capacity;
		}
		internal int GetCount() {
			return this.count;
		}
		internal int GetTag() {
			return this.tag;
		}
		internal int SetTag(int value) {
			this.tag = value;
			return 0;
		}
		/// <summary>
		/// The array only grows here, never shrinks.
		/// </summary>
		internal int SetCapacity(int value) {
			capacity = value;
			if (value > this.items.Length) {
				System.Array.Resize(ref this.items, value);
			}
			return 0;
		}
		internal int GetCapacity() {
			return capacity;
		}
	}
}
