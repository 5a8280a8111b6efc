/*
 * Reports a set of property names as a string array, together with a flag an implementer returns
 * to say whether serialization should take place.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;
using System.IO.Compression;
using System.Net.Security;
using System.Linq.Expressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Net.Mime;

namespace FileTransfer {
	public interface IDescriptiveProperties {
		string[] GetDescriptiveProps();
		bool GetShouldSerialize();
	}
}
