/*
 * Holds the state of one connection: timing and buffer fields, two queues and two stream adapters.
 * Messages are added through ProtocolHelpers.InsertSorted and ids are appended in order; adds and
 * removals lock on the Connection. CloseChannels flushes and may close the adapters, then clears
 * them. ClientEngine only passes owner and context to its SftpClient base.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;

namespace AeadCiphers
{
	/// <summary>
	/// The constructor sets only Payload, so Sequence and Length stay 0 until a caller assigns
	/// them.
	/// </summary>
	class Chunk 
	{
    public byte[] Payload;
    public long Sequence;
    public int Length;

    internal Chunk (byte[] payload)
    { 
	    Payload = payload;
    }
  }
	class Connection
	{
  public int SendWindow;
  public int ReceiveWindow;
  public int Port;
  public int BufferSize;
  public int SequenceNumber;
  public int ProtocolVersion;
  public int MaxMessageSize;
  public int AckCount;
  public long Deadline;
  public long Lifetime;
  public long StartTicks;
  public long LastSentTicks;
  public long LastReceivedTicks;
  public long TimeoutTicks;
  public byte[] SendBuffer;
  public int Attempts;
  public byte[] ReceiveBuffer;
  public byte[] HeaderBytes;
  public byte[] TrailerBytes;
  public byte[] Nonce;

  public bool IsConnected;
  public bool IsClosed;
  public bool IsServer;
  public bool UseCompression;
  public bool IsEncrypted;
  public bool IsReady;
  public bool IsAuthenticated;

  public ScpIO.StreamAdapter Primary;
  public ScpIO.StreamAdapter Secondary;

  public DateFormatter Options;
  public SftpAttributes Stats;
  public EngineException Log;

  public string HostName = "";
  public string Token = "";
  public bool AutoReconnect = true;
  public bool IsEnabled = true;
  public int MaxRetries = 3;
  public int TimeoutSeconds = 8;
  public string Label = "";
  public string Region = "";
  public string Description = "";
  public string Address = "";
  public string Key = "";
  public string Secret = "";
  public int SelectedIndex = -1;
  public ScpIO.ObjectList Pending = new ScpIO.ObjectList ();
  private ScpIO.ObjectList pendingIds = new ScpIO.ObjectList ();
  private ScpIO.ObjectList messages = new ScpIO.ObjectList ();

  public bool HasPendingId (int id)
  { return pendingIds.Contains (id);
  }
  /// <summary>
  /// The lock covers only the insert; PeekMessage and MessageCount read without it.
  /// </summary>
  public void EnqueueMessage(DataEventArgs message)
  { lock (this)
    { ProtocolHelpers.InsertSorted (message, messages);
    }
  }
  /// <summary>
  /// This returns the entry at index 0 without removing it, and DequeueMessage removes that same
  /// entry, so peek before dequeue.
  /// </summary>
  public DataEventArgs PeekMessage()
  { return (DataEventArgs) messages [0];
  }
  public void DequeueMessage()
  { lock (this)
    { messages.RemoveAt (0);
    }
  }
  public int MessageCount()
  { return messages.Count;
  }
  /// <summary>
  /// Ids keep arrival order: PeekId reads the oldest one and DequeueId drops it.
  /// </summary>
  public void EnqueueId(int id)
  { lock (this)
      pendingIds.Add (id);
  }
  public int PeekId()
  { return (int)pendingIds[0];
  }
  public void DequeueId()
  { lock (this)
      pendingIds.RemoveAt (0);
  }
  public int IdCount()
  { return pendingIds.Count;
  }
  /// <summary>
  /// An IOException from Flush is swallowed, so teardown still goes on to close and clear both
  /// adapters.
  /// </summary>
  public void CloseChannels()
  { if (Primary != null)
    { try
      { Primary.Flush();
      }
      catch (IOException) {}
      // With AutoReconnect false the adapters are never closed, only dropped, and Secondary is
      // never flushed.
      if (AutoReconnect)
      { try
        { Primary.Close();
        }
        catch (IOException) {}
      }
      Primary = null;
    }
    if (Secondary != null)
    { if (AutoReconnect)
      { try
        { Secondary.Close();
        }
        catch (IOException) {}
      }
      Secondary = null;
    }
  }
  }
	partial class ClientEngine: SftpClient, IServerEvents
	{
  public ClientEngine(Object owner, Object context)
    : base (owner, context)
  { }
  }
}
