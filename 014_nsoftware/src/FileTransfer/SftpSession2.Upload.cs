/*
 * Uploads one or more local sources to an SFTP server by moving each transfer through a numbered
 * state machine while several requests stay in flight. Queued work comes from scratchPacket as
 * pairs of names. When that list is empty, a single transfer is built from the currentFileName,
 * dataStream, bytesDone and bytesTotal fields, and any error it hits is rethrown rather than
 * reported. Each pass of the main loop takes new pairs while fewer than retryLimit transfers are
 * active, sends at most one request per active transfer, then drains queued replies in order of
 * the oldest outstanding request id. Finished or aborted transfers are swept from the list, and
 * the finally block closes any left unfinished before ShutdownAsync and DeleteAsync run.
 */
using System;
using System.IO;
using CertificateModel;

namespace FileTransfer
{
	internal partial class SftpSession2 : SshSession3, ISftpRequestSender
	{
		private async System.Threading.Tasks.Task UploadFilesAsync()
		{
			// The transfer currently being worked on. The reply loop reassigns it to whichever
			// transfer owns the oldest outstanding request, so after draining it may not be the
			// one the send step handled.
			TransferRequest chunkBuffer;

			// Holds the active TransferRequest objects; its count is checked against retryLimit,
			// and the finally block closes its entries and passes it to DeleteAsync.
			AlgorithmList header = new AlgorithmList();
			// Both flags are set only in single-transfer mode. finished makes a transfer error
			// rethrow; hasFaulted lets an open failure reach the reply catch instead of being
			// reported and skipped.
			bool finished = false;
			bool hasFaulted = false;

			PrepareTransfer();
			if (scratchPacket.Count == 0)
			{
				finished = true;
				hasFaulted = true;

				// One-element array that OpenForUpload fills with the local file size.
				long[] sizes = new long[1];
				LocalFileStream uploadStream = null;

				try
				{
					// A caller-supplied dataStream takes precedence; the file is opened only when
					// none is set.
					if (dataStream == null)
						uploadStream =  TransferRequest.OpenForUpload( currentFileName , sizes , bytesDone );
				}
				catch (SshException ce)
				{
					// The partly opened stream is closed before the failure propagates; close
					// errors are dropped so the original exception surfaces.
					if (uploadStream != null)
					{
						try
						{
							uploadStream.Close();
						}
						catch (IOException) { }
					}
					throw ce;
				}

				chunkBuffer = new TransferRequest(localDirectory , null);
				chunkBuffer.ResumeOffset = bytesTotal;
				chunkBuffer.SetStartByte( bytesDone );
				chunkBuffer.SetFilePath( currentFileName );
				chunkBuffer.SetLocalFile( localDirectory );
				// connectionState 4 starts the transfer at state 3 (open directly) and 5 at state
				// 0 (fetch remote properties first); any other value keeps the default state.
				chunkBuffer.PendingParts.SetLimit( maxOutstanding );
				if (connectionState == 4)
					chunkBuffer.PendingParts.SetState( 3 );
				else if (connectionState == 5)
					chunkBuffer.PendingParts.SetState( 0 );

				try  {
					if (dataStream != null)
					{
						try
						{
							// When resuming, the first bytesDone bytes of the stream are skipped;
							// a skip failure is reported with code 305 but the upload carries on.
							if (bytesDone > 0)
								dataStream.Skip( bytesDone );
						}
						catch (IOException)
						{
							await OnErrorWithTokenAsync( 305 , "Failed to skip '" + bytesDone + "' bytes for upload stream." , GetCancellationToken() ).ConfigureAwait(false);
						}

						chunkBuffer.SetTransferTarget("" , dataStream , closeDataStream);
						// The progress total is the stream length, plus bytesDone when
						// connectionState is 4; if the length can't be read, no offset is set
						// here.
						try { chunkBuffer.SetOffset( dataStream.GetLength() + (connectionState == 4 ? bytesDone : 0)); } catch (Exception) { }
					}
					else
					{
						chunkBuffer.SetTransferTarget( currentFileName , uploadStream , true );
						// Example: a 1000-byte file with bytesDone 400 gives a total of 600, or
						// 1000 when connectionState is 4, where the 400 resumed bytes are also
						// credited as sent so progress still reaches 100.
						chunkBuffer.SetOffset( sizes[ 0 ] - (connectionState == 4 ? 0 : bytesDone));
					}

					if (connectionState == 4) chunkBuffer.AddBytesSent( bytesDone );
				}
				catch (SshException connection)
				{
					// Cleanup errors are swallowed so the original exception is the one rethrown.
					try {
						await chunkBuffer.CloseAsync().ConfigureAwait(false);
						await AppendAsync( chunkBuffer.GetBuffer() ).ConfigureAwait(false);
					}
					catch(SshException) { }

					throw connection;
				}

				header.Add( chunkBuffer );
				await RenameAsync( 0 , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() ).ConfigureAwait(false);
				chunkBuffer = null;
			}

			if (!IsConnected()) throw new SshException(32000 , "Connection closed unexpectedly.");

			// One read buffer of maxPacketSize is reused for every chunk; buffer keeps the most
			// recently sent bytes for WriteBlockAsync.
			byte[] payload = new byte[maxPacketSize];
			byte[] buffer = null;

			try
			{
				while (scratchPacket.Count > 0 || header.Count > 0)
				{
					if (scratchPacket.Count > 0)
					{
						// While paused with nothing active, the loop stops and the remaining pairs
						// stay queued.
						if (isPaused && header.Count == 0)
							break;

						// Each queued entry spans two elements: the first is the name sent to the
						// server and the second is the local path opened for reading.
						while (!isPaused && (scratchPacket.Count >= 2 && header.Count < retryLimit ))
						{
							if (!IsConnected()) throw new SshException(32000 , "Connection closed unexpectedly.");
							string fileName = (string) scratchPacket[0];
							string path = (string) scratchPacket[1];
							scratchPacket.RemoveAt( 0 );
							scratchPacket.RemoveAt( 0 );

							try
							{
								chunkBuffer = new TransferRequest(fileName , null);
								chunkBuffer.SetFilePath( path );
								chunkBuffer.SetLocalFile( fileName );
								chunkBuffer.PendingParts.SetLimit( maxOutstanding );
								if (connectionState == 4)
									chunkBuffer.PendingParts.SetState( 3 );
								else if (connectionState == 5)
									chunkBuffer.PendingParts.SetState( 0 );

								long[] fileSizes = new long[1];

								LocalFileStream frameInfo = null;
								try
								{
									frameInfo =  TransferRequest.OpenForUpload( path , fileSizes , 0 );
									chunkBuffer.SetTransferTarget( path , frameInfo , true );
									// The local file size becomes the total used for progress.
									chunkBuffer.SetOffset( fileSizes[0] );
									await RenameAsync( 0 , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() ).ConfigureAwait(false);
								}
								catch (SshException ex)
								{
									if (frameInfo != null)
									{
										try
										{
											frameInfo.Close();
										}
										catch (IOException) { }
									}
									throw ex;
								}

								if (chunkBuffer != null) header.Add( chunkBuffer );
								chunkBuffer = null;
								frameInfo = null;
							}
							catch (SshException ex)
							{
								// An open failure for one pair is reported with its names, and the
								// loop moves on to the next pair.
								await ExecuteCommandAsync( ex.GetCode() , ex.GetText() , path , fileName).ConfigureAwait(false);
							}
						}
					}

					// Each active transfer gets at most one new request, chosen by its state,
					// followed by a drain of any replies already queued.
					for (int offset = 0; offset < header.Count; offset++)
					{
						if (!IsConnected()) throw new SshException(32000 , "Connection closed unexpectedly.");

						chunkBuffer = (TransferRequest) header[ offset ];
						// Done transfers are marked state 1 so the sweep below removes them.
						if (chunkBuffer.IsDone())
						{
							chunkBuffer.PendingParts.SetState( 1 );
							continue;
						}

						// On pause or error, an unblocked transfer in state 4 or 5 that already
						// has a handle moves to 6 to close it; one in state 3 or lower has nothing
						// open and is aborted.
						if (isPaused || chunkBuffer.PendingParts.Error != null)
						{
							if (!chunkBuffer.PendingParts.IsBlocked())
							{
								if (3 < chunkBuffer.PendingParts.GetState() && chunkBuffer.PendingParts.GetState() < 6)
								{
									if (chunkBuffer.GetBuffer() != null)
										chunkBuffer.PendingParts.SetState( 6 );
								}
								else if (chunkBuffer.PendingParts.GetState() <= 3)
									chunkBuffer.PendingParts.SetState( Aborted );
							}
						}

						// In state 0 with connectionState 5, the remote file's properties are
						// requested and the transfer waits in state 2. Otherwise it moves to state
						// 3, and the open request goes out on a later pass.
						if (chunkBuffer.PendingParts.GetState() == 0 && !chunkBuffer.PendingParts.IsBlocked())
						{
							if (connectionState == 5)
							{
								if (chunkBuffer.GetLocalFile().Length == 0)
									throw new SshException(1107 , "You must set RemoteFile before attempting a download or upload.");

								string remotePath = chunkBuffer.GetLocalFile();
								// Paths not already under the root are joined using the host's
								// separator.
								if( ! remotePath.StartsWith( FileHelpers.ConvertBackslashRoot( isWriteEnabled , LicenseChecker.RootPath ) , StringComparison.Ordinal ) )
									remotePath = FileHelpers.JoinPathForHost( isWriteEnabled , directorySeparator , chunkBuffer.GetLocalFile() );

								Packet statRequest = FileHelpers.CreateRequest( 17 );
								statRequest.WriteString( remotePath , GetCharset() );
								// The extra 65535 int is appended only when RequestCounter is at
								// least 4.
								if (RequestCounter >= 4)
									statRequest.WriteInt( 65535 );

								await WriteEntryAsync( statRequest ).ConfigureAwait(false);
								// Request ids are recorded per transfer so the reply loop can
								// match replies in order.
								chunkBuffer.PendingParts.AddRequest( requestId );

								chunkBuffer.PendingParts.SetState( 2 );  // Wait for SSH_FXP_STAT reply packet
							}
							else
							{
								chunkBuffer.PendingParts.SetState( 3 );
								continue;
							}
						}
						else if (chunkBuffer.PendingParts.GetState() == 3 && !chunkBuffer.PendingParts.IsBlocked())
						{
							if (chunkBuffer.GetLocalFile().Length == 0)
								throw new SshException(1107 , "You must set RemoteFile before attempting a download or upload.");

							// bytesDone feeds into the open request and is reset once a handle
							// arrives, so a resume offset applies only to the first open.
							Packet openRequest = FileHelpers.CreateOpenRequest( directorySeparator , chunkBuffer.GetLocalFile() , connectionState , bytesDone , RequestCounter , transferMode , isTracing , isWriteEnabled , LicenseChecker.RootPath , GetCharset() );

							await WriteEntryAsync( openRequest ).ConfigureAwait(false);
							chunkBuffer.PendingParts.AddRequest( requestId );

							chunkBuffer.PendingParts.SetState( 4 );  // Wait for SSH_FXP_HANDLE reply packet
						}
						else if (chunkBuffer.PendingParts.GetState() == 5 && !chunkBuffer.PendingParts.IsBlocked())
						{
							// With compression, a ChunkInfo handler is created lazily and replaced
							// after each acknowledged write.
							if (isCompressed && chunkBuffer.GetHandler() == null)
								chunkBuffer.SetHandler( new ChunkInfo().Init( connectionCount ) );

							try
							{
								int writeCount = await chunkBuffer.GetUploadStream().ReadAsync( payload , 0 , payload.Length ).ConfigureAwait(false);

								// At end of data, the handler can defer completion while it
								// reports remaining delay. Otherwise the transfer moves to close
								// only once no writes are outstanding.
								if (writeCount <= 0)
								{
									if (isCompressed && chunkBuffer.GetHandler().GetRemainingDelayAsInt( ChunkInfo.EmptyBuffer() ) > 0)
										continue;

									if (chunkBuffer.PendingParts.PendingCount() == 0)
										chunkBuffer.PendingParts.SetState( 6 );
								}
								else
								{
									Packet writeRequest = FileHelpers.CreateRequest( 6 );
									writeRequest.WriteHandle( chunkBuffer.GetBuffer() );
									// Each write goes to the transfer's start byte, which then
									// advances by the bytes actually sent.
									writeRequest.WriteLong( chunkBuffer.GetStartByte() );

									if (transferMode == 1 && FileHelpers.IsDifferentBytes( localEncodedPath , remoteEncodedPath ))
									{
										// Line-ending conversion can change a chunk's size. The
										// sequence array carries conversion state between chunks,
										// and the total shifts by the difference: 100 bytes
										// becoming 104 add 4.
										int originalCount = writeCount;
										int[] sequence = new int[]{ chunkBuffer.GetSequence() };
										buffer = FileHelpers.ConvertLineEndings( payload , localEncodedPath , remoteEncodedPath , writeCount , sequence );
										chunkBuffer.SetSequence( sequence[0] );
										writeCount =  buffer.Length;
										writeRequest.WriteData( buffer , 0 , writeCount );
										if (!isCompressed)
											chunkBuffer.SetOffset( chunkBuffer.GetOffset() + ( writeCount - originalCount) );
									}
									else
									{
										writeRequest.WriteData( payload , 0 , writeCount );
										buffer = new byte[ writeCount ];
										Array.Copy( payload , 0 , buffer , 0 , writeCount );
									}

									await WriteEntryAsync( writeRequest ).ConfigureAwait(false);
									chunkBuffer.PendingParts.AddRequest( requestId );
									chunkBuffer.SetStartByte( chunkBuffer.GetStartByte() + writeCount );
									chunkBuffer.AddBytesSent( writeCount );
								}
							}
							catch (SshException ex)
							{
								// Failures are stored on the transfer rather than thrown, so other
								// transfers keep running; this one is closed once its pending
								// replies drain.
								chunkBuffer.PendingParts.Error = ex;
							}
							catch (IOException ex)
							{
								string message = 	"Cannot read LocalFile: " +  SshException.Describe( ex );
								chunkBuffer.PendingParts.Error = new SshException(305 , message );
							}

							if (chunkBuffer.PendingParts.Error != null)
								continue;		// Error reading local file
						}
						else if (chunkBuffer.PendingParts.GetState() == 6 && !chunkBuffer.PendingParts.IsBlocked())
						{
							// Flush file
							Packet closeRequest = FileHelpers.CreateRequest( 4 );
							closeRequest.WriteHandle( chunkBuffer.GetBuffer() );

							await WriteEntryAsync( closeRequest ).ConfigureAwait(false);
							chunkBuffer.PendingParts.AddRequest( requestId );

							chunkBuffer.PendingParts.SetState( 7 );
						}
						else if (chunkBuffer.PendingParts.GetState() == 8 && !chunkBuffer.PendingParts.IsBlocked())
						{
							// State 8 gets an attributes request from WrapStreamAsync for the
							// finished file; its reply is handled in state 9.
							Packet attributesRequest = await WrapStreamAsync( chunkBuffer ).ConfigureAwait(false);

							await WriteEntryAsync( attributesRequest ).ConfigureAwait(false);
							chunkBuffer.PendingParts.AddRequest( requestId );

							chunkBuffer.PendingParts.SetState( 9 );
						}

						// readCount ends up holding the request id being answered, so the catch
						// below can complete it.
						int readCount = 0;

						// PIPELINED SERVER RESPONSES

						if( outgoingPacket.Count == 0 )
							await ProcessPacketAsync( 1 ).ConfigureAwait(false);  // we want to see if there's more data waiting to be received.

						try
						{
							while (outgoingPacket.Count > 0)
							{
								// Picks the transfer with the smallest outstanding request id,
								// starting from the current requestId. For example, oldest ids 12
								// and 9 choose the transfer at 9, and ties go to the later
								// transfer in the list.
								readCount = requestId;  // we want to choose the handle with the oldest response time
								for (int index = 0; index < header.Count; index++)
								{
									TransferRequest candidate = (TransferRequest) header[ index ];
									if(candidate.PendingParts.PendingCount() > 0 && candidate.PendingParts.OldestRequest() <= readCount)
									{
										chunkBuffer = candidate;
										readCount = candidate.PendingParts.OldestRequest();
									}
								}

								// If the first queued reply carries an id, read at offset 1, above
								// that oldest id, the awaited reply hasn't arrived and draining
								// stops.
								if((( Packet) outgoingPacket[ 0 ] ).ReadIntAt( 1 ) > readCount)
									break;

								if (chunkBuffer.PendingParts.GetState() == 2)
								{
									try
									{
										// A failed property lookup is ignored; RemoteInfo stays
										// null, so the start byte is not moved to the remote size.
										Packet info =  await ReadChunkAsync( 105 , 0 , readCount , "Get file properties" ).ConfigureAwait(false);
										chunkBuffer.PendingParts.RemoteInfo = new FileInfoRecord( info , RequestCounter );
									}
									catch (SshException)
									{
									}

									chunkBuffer.PendingParts.CompleteRequest( readCount );
									chunkBuffer.PendingParts.SetState( 3 );
								}
								else if (chunkBuffer.PendingParts.GetState() == 4)  // Wait for SSH_FXP_HANDLE reply packet
								{
									Packet result = null;

									// In single-transfer mode an open failure propagates to the
									// catch below and becomes the transfer's error; in queued mode
									// it is reported and the transfer is aborted.
									if (hasFaulted)
									{
										result =  await ReadChunkAsync( 102 , 0 , readCount , "Open remote file" ).ConfigureAwait(false);
									}
									else
									{
										try
										{
											result =  await ReadChunkAsync( 102 , 0 , readCount , "Open remote file" ).ConfigureAwait(false);
										}
										catch (SshException ctl)
										{
											if (chunkBuffer.GetUploadStream() != null)
											{
												try
												{
													chunkBuffer.GetUploadStream().Close();
												}
												catch (IOException) { }
											}

											chunkBuffer.PendingParts.CompleteRequest( readCount );
											chunkBuffer.PendingParts.SetState( Aborted );  // Error

											await ExecuteCommandAsync( ctl.GetCode() , ctl.GetText() , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile()).ConfigureAwait(false);
											continue;
										}
									}

									if (chunkBuffer.PendingParts.Error == null)
									{
										chunkBuffer.SetBuffer( result.ReadBytes() );

										// With connectionState 5 and known remote properties,
										// writing starts at the remote file size.
										if (connectionState == 5 && chunkBuffer.PendingParts.RemoteInfo != null)
											chunkBuffer.SetStartByte( chunkBuffer.PendingParts.RemoteInfo.FileSize );

										chunkBuffer.PendingParts.SetState( 5 );  // Start uploading file data packets
									}

									bytesDone = 0;
									chunkBuffer.PendingParts.CompleteRequest( readCount );
								}
								else if (chunkBuffer.PendingParts.GetState() == 5) // Wait for SSH_FXP_STATUS reply packet
								{
									try
									{
										await ReadChunkAsync( 101 , 0 , readCount , "Write remote file" ).ConfigureAwait(false);
									}
									catch (SshException ctl)
									{
										// Code 1103 with writes still outstanding lowers the limit
										// to the number pending and keeps draining. Any other
										// failure, or 1103 with nothing pending, is rethrown.
										if (ctl.GetCode() == 1103)
										{
											chunkBuffer.PendingParts.CompleteRequest( readCount );
											if (chunkBuffer.PendingParts.PendingCount() > 0)		// Didn't finish writing this file
											{
												chunkBuffer.PendingParts.SetLimit( chunkBuffer.PendingParts.PendingCount() );
												continue;
											}
										}

										throw ctl;
									}

									chunkBuffer.PendingParts.CompleteRequest( readCount );

									// Progress is bytes sent over the total: 32768 of 131072 gives
									// 25. It is -1 when the total is zero or compression is on.
									int percent = (chunkBuffer.GetOffset() != 0L && ! isCompressed) ? (int)((double)chunkBuffer.GetBytesSent() / (double)chunkBuffer.GetOffset() * 100) : -1;
									bool[] flags = new bool[1];
									await  WriteBlockAsync( 0 , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() , chunkBuffer.GetBytesSent() , percent , buffer , flags ).ConfigureAwait(false);

									// WriteBlockAsync can set flags[0] to request an early close
									// of the file.
									if (flags[0])
										chunkBuffer.PendingParts.SetState( 6 ); // Flush file

									if (isCompressed)
										chunkBuffer.SetHandler( new ChunkInfo().Init( connectionCount ) );
								}
								else if (chunkBuffer.PendingParts.GetState() == 7)	// Wait for SSH_FXP_CLOSE reply packet
								{
									Packet reply =  await ReadChunkAsync( 103 , 1 , readCount , "Close file handle(" + StringHelper.ToHex( chunkBuffer.GetBuffer() ) + ")" ).ConfigureAwait(false);
									chunkBuffer.PendingParts.CompleteRequest( readCount );

									// A successful close with nothing outstanding goes to state 8
									// for attributes when isReadingAhead is set and the transfer
									// isn't paused; otherwise it ends as Aborted, which the code
									// below treats as a completed file.
									if( SshSessionBase.ReadMessageType( reply ) == 101 && chunkBuffer.PendingParts.PendingCount() == 0)
									{
										if (isReadingAhead && !isPaused)
											chunkBuffer.PendingParts.SetState( 8 );		// File has been flushed - done w/ this file	(go to get attribs)
										else
											chunkBuffer.PendingParts.SetState( Aborted );	// File has been flushed - done w/ this file	(go to next file)
									}
								}
								else if (chunkBuffer.PendingParts.GetState() == 9)
								{
									Packet reply =  await ReadChunkAsync( 101 , 0 , readCount , "Set file properties" ).ConfigureAwait(false);
									chunkBuffer.PendingParts.CompleteRequest( readCount );

									if( SshSessionBase.ReadMessageType( reply ) == 101 && chunkBuffer.PendingParts.PendingCount() == 0)
										chunkBuffer.PendingParts.SetState( Aborted );	// Done w/ this file	(go to next file)
								}
								else if (chunkBuffer.PendingParts.GetState() == 6) // Wait for SSH_FXP_STATUS reply packet
								{
									// Write replies that arrive after the close was sent are
									// consumed here.
									await  ReadChunkAsync( 101 , 0 , readCount , "Write remote file" ).ConfigureAwait(false);
									chunkBuffer.PendingParts.CompleteRequest( readCount );
								}
								else if (chunkBuffer.PendingParts.GetState() == Aborted)
									break;
							}
						}
						catch (SshException ex)
						{
							// Any reply failure becomes the transfer's error, and its request is
							// marked complete.
							chunkBuffer.PendingParts.Error = ex;
							chunkBuffer.PendingParts.CompleteRequest( readCount );
						}

						if (chunkBuffer.PendingParts.Error != null && chunkBuffer.PendingParts.PendingCount() > 0)
							continue;		// Didn't finish writing file but server reported an error.

						bool closed = false;

						// Aborted marks both finished and failed transfers; either way the streams
						// are closed, and ChangeModeAsync runs only when no error is set.
						if (chunkBuffer.PendingParts.GetState() == Aborted || chunkBuffer.PendingParts.Error != null)
						{
							await chunkBuffer.CloseAsync().ConfigureAwait(false);
							closed = true;
						}

						if (chunkBuffer.PendingParts.Error != null)
						{
							// In single-transfer mode the error is rethrown; in queued mode it is
							// reported and the loop goes on.
							if( finished )
								throw chunkBuffer.PendingParts.Error;
							else
							{
								// An error occurred in the transfer
								await ExecuteCommandAsync( chunkBuffer.PendingParts.Error.GetCode() , chunkBuffer.PendingParts.Error.GetText() , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() ).ConfigureAwait(false);
							}
						}
						else if( closed )	// success
						{
							await ChangeModeAsync( 0 , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() ).ConfigureAwait(false);
						}

						chunkBuffer = null;
					}

					int retryCount = 0;
					// retryCount advances only when an entry stays, since RemoveAt shifts the rest
					// down. Entries that are done, Aborted or in state 1 are removed; those not
					// yet done are first closed and passed to ChangeModeAsync.
					while (retryCount < header.Count)
					{
						chunkBuffer = (TransferRequest) header[ retryCount ];
						if (!chunkBuffer.IsDone() && chunkBuffer.PendingParts.GetState() != Aborted && chunkBuffer.PendingParts.GetState() != 1)
						{
							retryCount++;
						}
						else
						{
							if (!chunkBuffer.IsDone())
							{
								await chunkBuffer.CloseAsync().ConfigureAwait(false);
								await ChangeModeAsync( 0 , chunkBuffer.GetFilePath() , chunkBuffer.GetLocalFile() ).ConfigureAwait(false);
							}

							header.RemoveAt( retryCount );
						}

						chunkBuffer = null;
					}
				}
			}
			finally
			{
				// Runs on completion, pause or exception. Unfinished transfers are closed with
				// their errors ignored, so ShutdownAsync and DeleteAsync still run.
				for (int retryCount = 0; retryCount < header.Count; retryCount++)
				{
					TransferRequest request = (TransferRequest) header[ retryCount ];
					if (request.IsDone())
						continue;

					try
					{
						await request.CloseAsync().ConfigureAwait(false);
					}
					catch (Exception) { }
				}

				await ShutdownAsync().ConfigureAwait(false);
				await DeleteAsync( header ).ConfigureAwait(false);
			}
		}
	}
}
