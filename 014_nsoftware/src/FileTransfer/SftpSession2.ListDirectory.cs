/*
 * Lists a directory over the session. It checks directorySeparator, runs CreateDirectoryAsync2 and
 * RenameAsync, then repeatedly sends a type-12 request and reads replies until a type-101 reply or
 * an empty record batch arrives. Each record becomes a FileEntry. The entry passes include masks
 * in localDirectory and exclude masks in pendingCommand before ApplyOptionsAsync receives it. On
 * SshException the requestId goes into requestBuffer, ShutdownAsync runs and the error is
 * rethrown. Once the loop starts, CommitAsync always runs, and ChangeModeAsync runs only if
 * nothing threw.
 */
using System;
using System.Threading.Tasks;
using CertificateModel;

namespace FileTransfer
{
	internal partial class SftpSession2 : SshSession3, ISftpRequestSender
	{
		public async Task ListDirectoryAsync()
		{
			responsePacket.Clear();
			// A null or empty directorySeparator fails with code 1106 before any request is sent.
			if (directorySeparator == null || directorySeparator.Length == 0)
			{
				string desc = "You must set RemotePath before attempting to list the directory.";
				throw new SshException(1106, desc);
			}
			await CreateDirectoryAsync2(directorySeparator).ConfigureAwait(false);
			bool finished = false;
			try
			{
				try
				{
					await RenameAsync(1, "", directorySeparator).ConfigureAwait(false);
					do
					{
						await ShutdownAsync().ConfigureAwait(false);
						Packet ps1 = FileHelpers.CreateRequest(12);
						ps1.WriteBytes(emptyBytes);
						Packet ps2 = await ReadBlockAsync(ps1, 104, 1, "Read remote directory").ConfigureAwait(false);
						// The reply type drives the loop: 104 carries records, 101 sets finished,
						// and any other type leaves finished false, so another request is sent.
						if (SshSessionBase.ReadMessageType(ps2) != 104)
						{
							if (SshSessionBase.ReadMessageType(ps2) == 101)
							{
								finished = true;
							}
						}
						else
						{
							int recordCount = ps2.ReadInt32();
							// A batch of zero records ends the loop, and the for loop below then
							// does nothing.
							if (recordCount == 0)
							{
								await ReportStatusAsync(1, "Empty directory listing packet. Aborting read remote directory.", "Info", GetCancellationToken()).ConfigureAwait(false);
								finished = true;
							}
							for (int ri = 0; ri < recordCount; ri++)
							{
								string filePath = ps2.ReadString(GetEncoding());
								string fileNameTemp = filePath;
								// When RequestCounter is 3 or less, each record carries a second
								// string, used as the entry name while the first stays the path;
								// above 3 both are the first string.
								if (RequestCounter <= 3)
								{
									fileNameTemp = ps2.ReadString(GetEncoding());
								}
								FileInfoRecord rd = new FileInfoRecord(ps2, RequestCounter);
								// defaultAttributes holds the current record only while it is
								// processed and is cleared after each one.
								defaultAttributes = rd;

								FileEntry dip = new FileEntry(fileNameTemp, filePath, rd.IsDirectory, rd.IsSymlink, rd.FileSize, FormatTimestamp(rd.ChangeTime));

								dip.SetAccessTime(FormatTimestamp(rd.ModifiedTime));
								dip.SetMode(rd.GetMode());
								// Non-numeric owner text makes int.Parse throw, which is
								// swallowed, so the owner id stays unset; the group id works the
								// same way.
								if (rd.GetOwnerName().Length > 0)
								{
									try
									{
										dip.SetOwnerId(int.Parse(rd.GetOwnerName()));
									}
									catch (Exception) { }
								}
								if (rd.GetGroupName().Length > 0)
								{
									try
									{
										dip.SetGroupId(int.Parse(rd.GetGroupName()));
									}
									catch (Exception) { }
								}

								// With neither include nor exclude masks, every entry is kept.
								bool includeFile = StringHelper.IsNullOrEmpty(localDirectory) && StringHelper.IsNullOrEmpty(pendingCommand);
								if (!includeFile)
								{
									if (!(StringHelper.IsNullOrEmpty(lastCommand)))
									{
										if (!(StringHelper.IsNullOrEmpty(localDirectory)))
										{
											// lastCommand is the mask separator: localDirectory
											// "*.txt;*.log" with lastCommand ";" gives two
											// patterns, so a.log is kept by the second unless an
											// exclude pattern also matches it.
											string[] patterns = StringHelper.Split(localDirectory, lastCommand, true);
											for (int i = 0; ((i < patterns.Length) && !(includeFile)); i++)
											{
												includeFile = MaskMatcher.Matches(filePath, patterns[i], preserveTimes);
											}
										}
										else
										{
											includeFile = true;
										}
										if (!(StringHelper.IsNullOrEmpty(pendingCommand)))
										{
											string[] ePatterns = StringHelper.Split(pendingCommand, lastCommand, true);
											bool excludeFile = false;
											for (int i = 0; ((i < ePatterns.Length) && !(excludeFile)); i++)
											{
												excludeFile = MaskMatcher.Matches(filePath, ePatterns[i], preserveTimes);
											}
											if (excludeFile)
											{
												includeFile = false;
											}
										}
									}
									else
									{
										// Without a separator, each mask string is matched whole
										// as one pattern.
										if (!(StringHelper.IsNullOrEmpty(localDirectory)))
										{
											includeFile = MaskMatcher.Matches(filePath, localDirectory, preserveTimes);
										}
										else
										{
											includeFile = true;
										}
										if (!(StringHelper.IsNullOrEmpty(pendingCommand)))
										{
											if (MaskMatcher.Matches(filePath, pendingCommand, preserveTimes))
											{
												includeFile = false;
											}
										}
									}
								}

								if (includeFile)
								{
									await ApplyOptionsAsync(dip).ConfigureAwait(false);
								}

								defaultAttributes = null;
							}
						}
					}
					while (!finished);
				}
				catch (SshException ex)
				{
					// The failed requestId is stored as a one-element range or as a single id,
					// depending on the buffer's mode.
					if (requestBuffer.UsesRanges())
					{
						requestBuffer.AddRange(requestId, requestId);
					}
					else
					{
						requestBuffer.Add(requestId);
					}

					await ShutdownAsync().ConfigureAwait(false);
					throw ex;
				}
			}
			finally
			{
				try
				{
					// Runs whether the loop finished or threw, and its own failure is handled the
					// same way.
					await CommitAsync().ConfigureAwait(false);
				}
				catch (SshException ex)
				{
					if (requestBuffer.UsesRanges())
					{
						requestBuffer.AddRange(requestId, requestId);
					}
					else
					{
						requestBuffer.Add(requestId);
					}

					await ShutdownAsync().ConfigureAwait(false);
					throw ex;
				}
			}

			// Reached only when neither the loop nor CommitAsync threw.
			await ChangeModeAsync(1, "", directorySeparator).ConfigureAwait(false);

		}
	}
}
