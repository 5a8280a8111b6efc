/*
 * Delegate for a function mapping one object to another; any method or lambda taking and returning
 * object fits it, so conversions can be plugged in without a shared base type.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CertificateModel;

namespace FileTransfer {
	internal delegate object ValueConverter(object o);
}
