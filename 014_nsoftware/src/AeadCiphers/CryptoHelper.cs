/*
 * Reads and writes typed fields of binary packets. GetParameter walks a packet from its first
 * byte. It returns that byte, or, for packets whose first byte is 98, the channel id, request type
 * or reply flag. Otherwise it reads a comma-separated list of field types and returns the last one
 * read, and the static fieldFormats table turns request-specific field names into such lists.
 * AppendParameter does the reverse for one value, adding its encoding after an existing packet,
 * and CreatePacket starts a new packet with its code byte in place.
 */
using System;
using System.Collections;
using System.Globalization;
using AeadCiphers;
using ScpIO;

namespace AeadCiphers
{
    internal partial class CryptoHelper : ProtocolConstants
    {
        /// <summary>
        /// Error code carried by every EngineException thrown here for an unknown field name or
        /// field type.
        /// </summary>
        public const int ParameterErrorCode = 1500;

        /// <summary>
        /// Maps "requestType:fieldname" to a format that reaches that field: a leading "%" and then
        /// the types of every request-specific field up to and including it, because GetParameter
        /// can only read fields in order.
        /// </summary>
        private static Hashtable fieldFormats;

        static CryptoHelper()
        {
            fieldFormats = new Hashtable();
            ThreadWaiter.Put(fieldFormats, "pty-req:terminaltype", "%s");
            ThreadWaiter.Put(fieldFormats, "pty-req:terminalwidthcharacters", "%s,i");
            // Example: terminal height is the third field, so its format reads a string and two
            // ints and returns the second int.
            ThreadWaiter.Put(fieldFormats, "pty-req:terminalheightrows", "%s,i,i");
            ThreadWaiter.Put(fieldFormats, "pty-req:terminalwidthpixels", "%s,i,i,i");
            ThreadWaiter.Put(fieldFormats, "pty-req:terminalheightpixels", "%s,i,i,i,i");
            ThreadWaiter.Put(fieldFormats, "pty-req:terminalmodes", "%s,i,i,i,i,s");
            ThreadWaiter.Put(fieldFormats, "x11-req:singleconnection", "%f");
            ThreadWaiter.Put(fieldFormats, "x11-req:x11authprotocol", "%f,s");
            ThreadWaiter.Put(fieldFormats, "x11-req:x11authcookie", "%f,s,s");
            ThreadWaiter.Put(fieldFormats, "x11-req:x11screennumber", "%f,s,s,i");
            ThreadWaiter.Put(fieldFormats, "env:variablename", "%s");
            ThreadWaiter.Put(fieldFormats, "env:variablevalue", "%s,s");
            ThreadWaiter.Put(fieldFormats, "exec:command", "%s");
            ThreadWaiter.Put(fieldFormats, "exit-status:status", "%i");
            ThreadWaiter.Put(fieldFormats, "exit-signal:signalname", "%s");
            ThreadWaiter.Put(fieldFormats, "exit-signal:coredumped", "%s,f");
            ThreadWaiter.Put(fieldFormats, "exit-signal:errormessage", "%s,f,s");
            ThreadWaiter.Put(fieldFormats, "exit-signal:language", "%s,f,s,s");
            ThreadWaiter.Put(fieldFormats, "subsystem:subsystem", "%s");
            ThreadWaiter.Put(fieldFormats, "xon-xoff:clientcando", "%f");
            ThreadWaiter.Put(fieldFormats, "signal:signalname", "%s");
        }

        /// <summary>
        /// Returns the named value as bytes. Numbers come back as decimal text and booleans as
        /// "True"/"False", while strings and blobs come back as raw bytes. Name matching ignores
        /// case. Reading moves forward through the packet, so each fixed field is consumed before
        /// the next one can be reached.
        /// </summary>
        public static byte[] GetParameter(byte[] packet, string paramName)
        {
            DataEventArgs reader = new DataEventArgs(packet);
            // Outside the 98 branch, or when the name starts with "%", the name itself is used as
            // the format, so a caller can pass e.g. "%s,i" directly.
            string format = paramName;
            byte command = reader.ReadByte();
            // "sshCommand" is checked first and is answered from the first byte alone, for any
            // packet.
            if (BufferHelper.EqualsIgnoreCase(paramName, "sshCommand"))
            {
                return new byte[1]
                {
                    command
                };
            }
            // Only packets starting with 98 carry a channel id, request type and reply flag ahead
            // of the request-specific fields, and only these packets use the fieldFormats lookup.
            if (command == 98)
            {
                int channelId = reader.ReadInt();
                if (BufferHelper.EqualsIgnoreCase(paramName, "channelId"))
                {
                    return BufferHelper.StringToBytes(channelId.ToString());
                }
                string requestType = reader.ReadString();
                if (BufferHelper.EqualsIgnoreCase(paramName, "requestType"))
                {
                    return BufferHelper.StringToBytes(requestType);
                }
                bool wantsReply = reader.ReadBoolean();
                if (BufferHelper.EqualsIgnoreCase(paramName, "wantsReply"))
                {
                    return BufferHelper.StringToBytes(wantsReply.ToString());
                }
                if (!paramName.StartsWith("%", StringComparison.Ordinal))
                {
                    // Lowercased with the invariant culture so lookups ignore case the same way
                    // under any locale. For this reason, every key in the table is lowercase.
                    string key = (requestType + ":" + paramName).ToLower(CultureInfo.InvariantCulture);
                    // A plain name that is not in the table ends the call with an exception
                    // instead of being parsed as a format.
                    if (!fieldFormats.ContainsKey(key))
                    {
                        throw new EngineException(CryptoHelper.ParameterErrorCode, "Cannot read parameter: field name unknown.");
                    }
                    format = (string)ThreadWaiter.Get(fieldFormats, key);
                }
            }
            // Drops the leading "%", leaving e.g. "s,i,i" for terminalheightrows.
            format = BufferHelper.Substring(format, 1);
            string[] fields = BufferHelper.Split(format, ",", true);
            byte[] result = ProtocolConstants.EmptyData;
            // Each field is read in turn and overwrites result, so only the last one is returned.
            // With "s,i,i" the terminal type and width are skipped and the height is returned. If
            // the list holds no fields, EmptyData is returned.
            for (int i = 0; i < fields.Length; i++)
            {
                string field = fields[i];
                if (BufferHelper.EqualsIgnoreCase(field, "s") || BufferHelper.EqualsIgnoreCase(field, "m"))
                {
                    result = reader.ReadBytes();
                }
                else if (BufferHelper.EqualsIgnoreCase(field, "i"))
                {
                    result = BufferHelper.StringToBytes(reader.ReadInt().ToString());
                }
                else if (BufferHelper.EqualsIgnoreCase(field, "l"))
                {
                    result = BufferHelper.StringToBytes(reader.ReadLong().ToString());
                }
                else if (BufferHelper.EqualsIgnoreCase(field, "b"))
                {
                    result = BufferHelper.StringToBytes(reader.ReadByte().ToString());
                }
                else
                {
                    if (BufferHelper.EqualsIgnoreCase(field, "f"))
                    {
                        // A boolean is read like any other field, and later field types follow it.
                        result = BufferHelper.StringToBytes(reader.ReadBoolean().ToString());
                        continue;
                    }
                    // A letter other than s, m, i, l, b or f stops the read with an exception,
                    // even after earlier fields were consumed.
                    throw new EngineException(CryptoHelper.ParameterErrorCode, "Cannot read parameter: field type unknown.");
                }
            }
            return result;
        }

        public static string GetParameterString(byte[] packet, string paramName)
        {
            return BufferHelper.BytesToString(CryptoHelper.GetParameter(packet, paramName));
        }

        /// <summary>
        /// Returns a new array that holds packet (when it is not null) followed by param encoded as
        /// paramType. Numeric types take decimal or "0x"-prefixed hex text: "0x1F" with type i
        /// drops two characters, parses "1F" in radix 16 and writes 31.
        /// </summary>
        public static byte[] AppendParameter(byte[] packet, string paramType, string param)
        {
            DataEventArgs writer = new DataEventArgs();
            if (packet != null)
            {
                writer.WriteRaw(packet);
            }
            byte prefixLength = 0;
            int radix = 10;
            // The check is ordinal and case-sensitive, so "0X" is not treated as hex.
            if (param.StartsWith("0x", StringComparison.Ordinal))
            {
                prefixLength = 2;
                radix = 16;
            }
            if (BufferHelper.EqualsIgnoreCase(paramType, "s"))
            {
                writer.WriteString(param);
            }
            else if (BufferHelper.EqualsIgnoreCase(paramType, "sb"))
            {
                // sb decodes the text with BufferHelper.Decode(8) and writes the resulting bytes
                // as a blob.
                writer.WriteBlob(BufferHelper.Decode(8, BufferHelper.StringToBytes(param)));
            }
            else if (BufferHelper.EqualsIgnoreCase(paramType, "m"))
            {
                writer.WriteBlob(new Asn1Integer(BufferHelper.Substring(param, prefixLength), radix).ToByteArray());
            }
            else if (BufferHelper.EqualsIgnoreCase(paramType, "l"))
            {
                writer.WriteLong(BufferHelper.ParseLong(BufferHelper.Substring(param, prefixLength), radix));
            }
            else if (BufferHelper.EqualsIgnoreCase(paramType, "i"))
            {
                writer.WriteInt((int)BufferHelper.ParseLong(BufferHelper.Substring(param, prefixLength), radix));
            }
            else if (BufferHelper.EqualsIgnoreCase(paramType, "b"))
            {
                writer.WriteByte((byte)BufferHelper.ParseLong(BufferHelper.Substring(param, prefixLength), radix));
            }
            else
            {
                if (!BufferHelper.EqualsIgnoreCase(paramType, "f"))
                {
                    throw new EngineException(CryptoHelper.ParameterErrorCode, "Cannot write parameter: field type unknown.");
                }
                // bool.Parse accepts "True" or "False" in any letter case and throws
                // FormatException on other text.
                writer.WriteBoolean(bool.Parse(param));
            }
            return writer.ToArray();
        }

        public static string PacketToString(byte[] packet)
        {
            // Encodes with BufferHelper.Encode(8) and reads the result as ASCII; StringToPacket
            // runs these steps in reverse.
            return BufferHelper.BytesToAscii(BufferHelper.Encode(8, packet));
        }

        public static byte[] StringToPacket(string packetString)
        {
            return BufferHelper.Decode(8, BufferHelper.AsciiToBytes(packetString));
        }

        public static DataEventArgs CreatePacket(byte packetCode)
        {
            DataEventArgs packet = new DataEventArgs();
            // A zero int and WritePadding(0) go ahead of the code byte, so the code sits after
            // these header bytes and fields written later follow it.
            packet.WriteInt(0);
            packet.WritePadding(0);
            packet.WriteByte(packetCode);
            return packet;
        }
    }

}
