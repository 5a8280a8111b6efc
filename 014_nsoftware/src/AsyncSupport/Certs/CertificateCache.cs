using System.Collections.Generic;

namespace AeadCiphers
{
	/// <summary>The async CertificateBuilder's calls on the shared certificate list cache.</summary>
	internal sealed partial class CertificateCache
	{
		public List<NativeCertificate> Get(string name) { return Lookup(name); }
		public void Put(string name, List<NativeCertificate> list) { Store(name, list); }

		/// <summary>Keeps only the lists cached under these names and drops every other one.</summary>
		public void Retain(string[] names)
		{
			lock (cache)
			{
				HashSet<string> kept = new HashSet<string>(names);
				List<string> dropped = new List<string>();
				foreach (string name in cache.Keys)
				{
					if (!kept.Contains(name)) dropped.Add(name);
				}
				foreach (string name in dropped) cache.Remove(name);
			}
		}
	}
}
