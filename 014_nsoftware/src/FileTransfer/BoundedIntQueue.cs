/*
 * Holds up to a settable number of integers in arrival order in an array, with 0 as the success
 * code and 1 as refusal. Items join at the end and leave only from the front, and only when the
 * caller names the front value.
 */
using ByteAnnotations;
using System;

namespace FileTransfer {
  internal partial class BoundedIntQueue {
    private int[] items = null;
    private int count = 0;
    private int marker = 0;
    public FileInfoRecord Observer = null;
    public SshException LastError = null;
    private int capacity = 128;

    internal BoundedIntQueue() {
      this.items = new int[this.capacity];
    }
    public int Enqueue(int value) {
      if (this.count < this.capacity) {
        this.items[this.count] = value;
        this.count++;
        return 0;
      }
      return 1;
    }
    public int TryRemoveFront(int value) {
      // Removal shifts every later item down one slot, so the front stays at index 0; e.g. [5,7,9]
      // with value 5 becomes [7,9].
      if (this.count > 0 && this.items[0] == value) {
        for (int index = 1; index < this.count; ++index) {
          this.items[index - 1] = this.items[index];
        }
        this.count--;
        return 0;
      }
      return 1;
    }
    internal int Peek() {
      if (this.count <= 0) {
        // Returns -1 when the queue is empty.
        return -1;
      }
      return this.items[0];
    }
    internal bool IsFull() {
      return this.count == this.capacity;
    }
    internal int GetLength() {
      return this.count;
    }
    internal int GetMarker() {
      return this.marker;
    }
    internal int SetMarker(int value) {
      this.marker = value;
      return 0;
    }
    /// <summary>
    /// The array only grows; a smaller value just lowers the limit that Enqueue checks.
    /// </summary>
    internal int SetCapacity(int value) {
      this.capacity = value;
      if (value > this.items.Length) {
        Array.Resize(ref this.items, value);
      }
      return 0;
    }
    internal int GetCapacity() {
      return this.capacity;
    }
  }
}
