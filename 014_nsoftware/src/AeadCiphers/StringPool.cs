/*
 * Interns substrings of a StringBuilder so that equal character runs return one shared String
 * instance. It uses a chained hash table whose bucket count is a power of two (mask + 1), doubling
 * when full. Intern hashes the segment, walks the bucket chain comparing stored hashes and then
 * characters, and adds a new entry only on a miss. The table is not synchronized.
 */
using System;
using System.Text;

namespace AeadCiphers {
	internal class StringPool {
		private PoolEntry[] buckets;
		private int count;
		private int mask;
		private int seed;

		public StringPool() {
			this.mask = 31;
			this.buckets = new PoolEntry[mask + 1];
			// The hash seed comes from Environment.TickCount, so hash values and bucket placement
			// differ between pool instances.
			this.seed = Environment.TickCount;
		}

		public String Intern(StringBuilder str, int start, int end) {
			int len = end - start;
			// Empty or reversed ranges return "" and add nothing to the table.
			if (len <= 0) {
				return "";
			}
			int hash = seed + len;
			hash += str[start] ^ (hash << 7);
			for (int j = start + 1; j < end; j++) {
				hash += str[j] ^ (hash << 7);
			}
			// These shifts fold high bits into the low bits, which are the only bits the mask uses
			// to pick a bucket.
			hash -= hash >> 17;
			hash -= hash >> 11;
			hash -= hash >> 5;
			PoolEntry list;
			for (list = this.buckets[hash & this.mask]; list != null; list = list.Next) {
				// The cheap hash comparison comes first, and characters are compared only on a
				// hash match.
				if (list.HashCode == hash && SegmentEquals(list.Value, str, start, end)) {
					return list.Value;
				}
			}
			return this.Add(str.ToString(start, len), hash);
		}

		private String Add(String key, int hash) {
			int index = hash & this.mask;
			PoolEntry nextEntry = new PoolEntry(key, hash, this.buckets[index]);
			this.buckets[index] = nextEntry;
			// The test compares the count before the increment, so the 32nd entry in the first 32
			// buckets triggers growth to 64, and the 64th entry then triggers growth to 128.
			if (this.count++ == this.mask) {
				this.Rehash();
			}
			return key;
		}

		private void Rehash() {
			// The new mask is one bit wider: 31 becomes 63. Each entry is re-placed with its
			// stored HashCode, so no hash is recomputed.
			int chkQ = (this.mask << 1) + 1;
			PoolEntry[] list = new PoolEntry[chkQ + 1];
			PoolEntry entry;
			foreach (PoolEntry bucketEntry in this.buckets) {
				entry = bucketEntry;
				while (entry != null) {
					int index = entry.HashCode & chkQ;
					PoolEntry next = entry.Next;
					// Entries are pushed onto the front of their new chain, so chain order may
					// change, which does not affect lookups.
					entry.Next = list[index];
					list[index] = entry;
					entry = next;
				}
			}
			this.buckets = list;
			this.mask = chkQ;
		}

		public static bool SegmentEquals(String pattern, StringBuilder item, int pos, int endPos) {
			// A length mismatch returns false before any characters are compared.
			int strLng = endPos - pos;
			if (strLng != pattern.Length) {
				return false;
			}
			for (int k = 0; k < strLng; k++) {
				if (pattern[k] != item[pos + k]) {
					return false;
				}
			}
			return true;
		}

		//Used to create linked list links
		internal class PoolEntry //Bucket
		{
			public String Value;
			public int HashCode;
			public PoolEntry Next;

			public PoolEntry(String key, int hash, PoolEntry next) {
				this.Value = key;
				this.HashCode = hash;
				this.Next = next;
			}
		}
	}
}
