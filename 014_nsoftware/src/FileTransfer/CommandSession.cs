/*
 * Runs a remote command on a channel and streams standard input to it. StartAsync optionally opens
 * a terminal channel, sends an exec request and resets the step counter Attempts to 0.
 * SendStdInAsync then moves Attempts through states 0 to 3, pushing inputBuffer and then the file
 * named by GetInputText in 16 KB chunks. When Completed is true each call does one step and
 * returns; otherwise it loops to the end. State 3 sends EOF and may wait for exit, and CloseAsync
 * reports the result and wakes waiters on UploadKey.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using CertificateModel;
using FileTransfer;
#pragma warning disable CA2007
namespace FileTransfer {
    partial class CommandSession : ChannelSession {

    private LocalFileReader stdInFile;

    public CommandSession(string e) : base(e){
        SetEchoEnabled(false);
    }

    public override void OnInitialize(){
        // Echo is cleared again before base initialization, so StartAsync opens a terminal channel
        // only if echo is enabled after this point.
        SetEchoEnabled(false);
        base.OnInitialize();
    }

    public override async Task StartAsync(FileTransferClient e) {
      await base.StartAsync(e).ConfigureAwait(false);
      if(GetEchoEnabled()){
        // The terminal channel is requested before the exec request so the command starts attached
        // to it.
        await e.OpenTerminalChannelAsync(this, GetTerminalType(), GetTerminalWidth(), GetTerminalHeight(), GetUseTerminalModes(), StringHelper.GetString(GetTerminalModes())).ConfigureAwait(false);
      }
      await e.SendChannelRequestAsync(this, "exec", GetCommand2()).ConfigureAwait(false);
      // The open flag is false while the command runs; WaitForExitAsync waits until CloseAsync
      // sets it back to true.
      SetOpen(false);
      Attempts = 0;
    }
    public override  void OnChildAttached(UploadSession e) {
      base.OnChildAttached(e);
    }

    public override async Task FinalizeAsync(){
      if(Completed){
        // A non-zero Attempts means a stdin pass is still unfinished; state 3 always resets it to
        // 0.
        if(Attempts != 0){
          await SendStdInAsync().ConfigureAwait(false);
        }
      }
    }

    public async Task<string> SendStdInAsync(){
      do {
        try{
          // On re-entry with a stored error, this rethrows it so the catch closes the file,
          // reports the error again and moves to state 3.
          if(Attempts != 0 && Status != null){throw Status;}
          switch(Attempts){
            case 0 : {
              Status = null;
              if(Completed){
                SessionLabel = Uploader.GetCurrentPath();
              }
              Attempts = 1;
              break;
            }
            case 1 :
            case 2 : {
              if(Attempts == 1){
                if(inputBuffer != null){
                  try{
                    byte[] buffer = new byte[16*1024];
                    int count = 0;
                    // After a chunk is written, the break leaves the switch with Attempts still 1,
                    // so the next step reads inputBuffer again; only an empty read moves on to the
                    // file.
                    if((count = await inputBuffer.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false)) > 0){
                      await WriteAsync(buffer,0,count).ConfigureAwait(false);
                      break;
                    }
                    buffer = null;
                  }catch(IOException ex){
                    throw new SshException(305,"Could not send std in to executing command: " + SshException.GetMessage(ex));
                  }
                }
                if(!StringHelper.IsEmpty(GetInputText())){
                  try{
                    stdInFile = new LocalFileReader(GetInputText());
                    await Uploader.SendMessageAsync("[StdInFile] Start sending \"" + inputText + "\"." ).ConfigureAwait(false);
                    byteCount = 0L;
                  }catch(Exception ex){
                    throw new SshException(305,"An I/O exception has occurred: " + SshException.GetMessage(ex));
                  }
                }
                Attempts = 2;
              }
              // For a 40 KB file, three steps send 16384, 16384 and 8192 bytes and report totals
              // of 16384, 32768 and 40960. The fourth read returns 0, which logs the finish.
              if(stdInFile != null){
                try{
                  int count = 0;
                  byte[] buffer = new byte[16 * 1024];
                  if((count = await stdInFile.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0){
                    await WriteAsync(buffer, 0, count).ConfigureAwait(false);
                    byteCount += (long)count;
                    await Uploader.SendMessageAsync("[StdInFile] " + byteCount.ToString() + " bytes sent for \"" + inputText + "\"." ).ConfigureAwait(false);
                    break;
                  }
                  await Uploader.SendMessageAsync("[StdInFile] Finish sending \"" + inputText + "\"." ).ConfigureAwait(false);
                  buffer = null;
                }catch(IOException ex){
                  throw new SshException(305,"An I/O exception has occurred: " + SshException.GetMessage(ex));
                }
                // Errors from closing the finished file are ignored so the step still reaches
                // state 3.
                try{stdInFile.Close();}catch(Exception){}
                stdInFile = null;
              }
              inputText = "";
              Attempts = 3;
              break;
            }
          }
        }catch(Exception ex){
          // stdInFile may already be null here; the empty catch absorbs whatever Close throws.
          try{stdInFile.Close();}catch(Exception){}
          stdInFile = null;
          if(ex is SshException){Status = (SshException)ex;}else{Status = new SshException(ex);}
          await Uploader.OpenSessionAsync(SessionLabel, Status.GetCode(), Status.GetMessage()).ConfigureAwait(false);
          Attempts = 3;
        }
        if(Attempts == 3){
          await SendEofAsync().ConfigureAwait(false);
          // The wait for exit happens only when the session reports a positive value from GetTimeout.
          if(GetSession() != null && GetSession().GetTimeout() > 0){
            await WaitForExitAsync().ConfigureAwait(false);
          }
          Attempts = 0;
          break;
        }else if(Completed){break;}
      }while(Completed == false);
      // Only the looping mode rethrows a stored error; step mode returns the label and leaves
      // Status for the next call.
      if(Completed == false && Status != null){
        throw Status;
      }
      return SessionLabel;
    }

    public async Task WaitForExitAsync(){
      // The loop waits for data until CloseAsync flips the open flag, and throws code 1001 once
      // the uploader reports a lost connection.
      while(IsOpen() == false){
        await Uploader.WaitForDataAsync().ConfigureAwait(false);
        if(IsOpen() == false){
          if(!Uploader.IsConnected()){
            throw new SshException(1001,"Command execution failed: server disconnected before the process exited.");
          }
        }
      }

      try{
        await SendCloseAsync().ConfigureAwait(false);
      }catch(SshException ex){
        // A failed close is reported rather than thrown, so the wait itself still returns
        // normally.
        await Uploader.OpenSessionAsync(SessionLabel,ex.GetCode(),ex.GetMessage()).ConfigureAwait(false);
      }
    }
    public override async Task CloseAsync(){
      SetOpen(true);
      if(Completed){
        // With no stored error, the result is reported with code 0 and an empty message.
        int code = (Status != null ? Status.GetCode() : 0);
        string message = (Status != null ? Status.GetMessage() : "");
        await Uploader.ResolveAddressAsync(SessionLabel,code,message,GetExitStatus2()).ConfigureAwait(false);
      }
      // Waiters on UploadKey are pulsed before Reset clears the session.
      CollectionHelper.PulseAll(UploadKey);
      Reset();
    }
}
}
namespace FileTransfer {internal class RunOptions {
          /// <summary>
          /// Option holder with public fields; the strings start empty and ShowOutput starts true.
          /// </summary>
          public long BytesSent;
          public LocalFileStream Channel;
          public bool IsEnabled;
          public bool ShowOutput = true;
          public string Host = "";
          public string Shell = "";
          public string Command = "";
          public string WorkingDirectory = "";}
}
