using System;
using System.Collections;
using System.Text;

#if !NACL
#if !DOTNETCORE
#endif
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Globalization;
#endif

namespace FileTransfer
{
    /// <summary>
    /// Message structs for SSH datastreams
    /// </summary>
    internal partial class ChannelRequestCodec : RuntimeInfo
    {
        public const int ErrorCode = 1500;

        private static Hashtable FieldFormats;
        
        static ChannelRequestCodec()
        {
            FieldFormats = new Hashtable();
            CollectionHelper.Put(FieldFormats, "pty-req:terminaltype", "%s");
            CollectionHelper.Put(FieldFormats, "pty-req:terminalwidthcharacters", "%s,i");
            CollectionHelper.Put(FieldFormats, "pty-req:terminalheightrows", "%s,i,i");
            CollectionHelper.Put(FieldFormats, "pty-req:terminalwidthpixels", "%s,i,i,i");
            CollectionHelper.Put(FieldFormats, "pty-req:terminalheightpixels", "%s,i,i,i,i");
            CollectionHelper.Put(FieldFormats, "pty-req:terminalmodes", "%s,i,i,i,i,s");
            CollectionHelper.Put(FieldFormats, "x11-req:singleconnection", "%f");
            CollectionHelper.Put(FieldFormats, "x11-req:x11authprotocol", "%f,s");
            CollectionHelper.Put(FieldFormats, "x11-req:x11authcookie", "%f,s,s");
            CollectionHelper.Put(FieldFormats, "x11-req:x11screennumber", "%f,s,s,i");
            CollectionHelper.Put(FieldFormats, "env:variablename", "%s");
            CollectionHelper.Put(FieldFormats, "env:variablevalue", "%s,s");
            CollectionHelper.Put(FieldFormats, "exec:command", "%s");
            CollectionHelper.Put(FieldFormats, "exit-status:status", "%i");
            CollectionHelper.Put(FieldFormats, "exit-signal:signalname", "%s");
            CollectionHelper.Put(FieldFormats, "exit-signal:coredumped", "%s,f");
            CollectionHelper.Put(FieldFormats, "exit-signal:errormessage", "%s,f,s");
            CollectionHelper.Put(FieldFormats, "exit-signal:language", "%s,f,s,s");
            CollectionHelper.Put(FieldFormats, "subsystem:subsystem", "%s");
            CollectionHelper.Put(FieldFormats, "xon-xoff:clientcando", "%f");
            CollectionHelper.Put(FieldFormats, "signal:signalname", "%s");

        }

        public static byte[] ReadField(byte[] data, string field)
        {
            Packet packet = new Packet(data);
            string format = field;
            byte command = packet.ReadByte();

            if (StringHelper.AreEqual(field, "sshCommand"))
            {
                return new byte[] { command };
            }
            else
            {
                if (command == 98) //channelRequest
                {
                    int channelId = packet.ReadInt32();

                    if (StringHelper.AreEqual(field, "channelId"))
                    {
                        return StringHelper.GetBytes(channelId.ToString() ?? "");
                    }

                    string requestType = packet.ReadString();
                    if (StringHelper.AreEqual(field, "requestType"))
                    {
                        return StringHelper.GetBytes(requestType ?? "");
                    }

                    bool wantsReply = packet.ReadBoolean();
                    if (StringHelper.AreEqual(field, "wantsReply"))
                    {
                        return StringHelper.GetBytes(wantsReply.ToString() ?? "");
                    }

                    if (!field.StartsWith("%", StringComparison.Ordinal))
                    {
                        string key = (requestType + ":" + field).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                        if (!FieldFormats.ContainsKey(key))
                        {
                            throw new SshException(ChannelRequestCodec.ErrorCode,
                                ("Cannot read parameter: field name unknown."));
                        }
                        format = (string)CollectionHelper.Get(FieldFormats, key);
                    }
                }
            }

            format = StringHelper.SubstringFrom(format, 1);
            string[] types = StringHelper.Split(format, ",", true);
            byte[] result = EmptyBytes;
            for (int i = 0; i < (int)types.Length; i++)
            {
                string type = types[i];
                if (StringHelper.AreEqual(type, "s") || StringHelper.AreEqual(type, "m"))
                {
                    result = packet.ReadBytes();
                }
                else
                {
                    if (StringHelper.AreEqual(type, "i"))
                    {
                        result = StringHelper.GetBytes(packet.ReadInt32().ToString() ?? "");
                    }
                    else
                    {
                        if (StringHelper.AreEqual(type, "l"))
                        {
                            result = StringHelper.GetBytes(packet.ReadInt64().ToString() ?? "");
                        }
                        else
                        {
                            if (StringHelper.AreEqual(type, "b"))
                            {
                                result = StringHelper.GetBytes(packet.ReadByte().ToString() ?? "");
                            }
                            else
                            {
                                if (StringHelper.AreEqual(type, "f"))
                                {
                                    result = StringHelper.GetBytes(packet.ReadBoolean().ToString() ?? "");
                                }
                                else
                                {
                                    throw new SshException(ChannelRequestCodec.ErrorCode,
                                        ("Cannot read parameter: field type unknown."));
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        public static string ReadFieldText(byte[] data, string field)
        {
            return StringHelper.GetString(ChannelRequestCodec.ReadField(data, field));
        }

        public static byte[] WriteField(byte[] data, string type, string value)
        {
            Packet packet = new Packet();
            if (data != null)
            {
                packet.WriteRaw(data);
            }

            int offset = 0;
            int radix = 10;
            if (value.StartsWith("0x", StringComparison.Ordinal))
            {
                offset = 2;
                radix = 16;
            }

            if (StringHelper.AreEqual(type, "s"))
            {
                packet.WriteString(value);
            }
            else
            {
                if (StringHelper.AreEqual(type, "sb"))
                {
                    packet.WriteBytes(StringHelper.EncodeBytes((int)8, StringHelper.GetBytes(value)));
                }
                else
                {
                    if (StringHelper.AreEqual(type, "m"))
                    {
                        packet.WriteBytes((new BigNumber(StringHelper.SubstringFrom(value, offset), radix)).ToByteArray());
                    }
                    else
                    {
                        if (StringHelper.AreEqual(type, "l"))
                        {
                            packet.WriteInt64(StringHelper.ParseLong(StringHelper.SubstringFrom(value, offset), radix));
                        }
                        else
                        {
                            if (StringHelper.AreEqual(type, "i"))
                            {
                                packet.WriteInt32((int)StringHelper.ParseLong(StringHelper.SubstringFrom(value, offset), radix));
                            }
                            else
                            {
                                if (StringHelper.AreEqual(type, "b"))
                                {
                                    packet.WriteByte((byte)StringHelper.ParseLong(StringHelper.SubstringFrom(value, offset), radix));
                                }
                                else
                                {
                                    if (StringHelper.AreEqual(type, "f"))
                                    {
                                        packet.WriteBoolean(bool.Parse(value));
                                    }
                                    else
                                    {
                                        throw new SshException(ChannelRequestCodec.ErrorCode,
                                            ("Cannot write parameter: field type unknown."));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return packet.ToArray();
        }

        public static string BytesToText(byte[] data)
        {
            return StringHelper.FromBytes(StringHelper.DecodeBytes(8, data));
        }

        public static byte[] TextToBytes(string text)
        {
            return StringHelper.EncodeBytes((int)8, StringHelper.ToBytes(text));
        }

        public static Packet CreateMessage(byte messageType)
        {
            Packet packet = new Packet();
            packet.WriteInt32(0);
            packet.WritePaddingLength(0);
            packet.WriteByte(messageType);
            return packet;
        }

    }
}
