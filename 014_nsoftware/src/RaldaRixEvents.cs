/*
 * Routes the base class's callbacks to the owning SshSession. Each override shown forwards its
 * arguments to one session method, and the async overrides await it with ConfigureAwait(false) so
 * they don't resume on the caller's context. The base constructor gets null plus the context. The
 * session reference, set once here, is the proxy's only state.
 */
using System;using System.Collections;using System.Text;using System.Runtime.InteropServices;using System.Collections.Generic;using System.Threading.Tasks;using System.ComponentModel;using System.IO;using System.Threading;using System.Reflection;using System.Reflection.Emit;using System.Linq;namespace FileTransfer{internal class ServiceProxy:SshSession3{private SshSession session;internal ServiceProxy(SshSession owner,object context):base(null,context){
session=owner;}

/// <summary>
/// Only the path reaches the session; the cancellation token is not passed on.
/// </summary>
protected internal override async Task CloseAsync(string path,CancellationToken token){await session.NotifyStatusAsync(path).ConfigureAwait(false);}

public override async Task ReportStatusAsync(int count,string first,string second,CancellationToken token){await session.LogAsync(count,first,second,token).ConfigureAwait(false);}

public override void OnLog(int level,string message,string category){
session.LogMessage(level,message,category);}

/// <summary>
/// Both error overrides send the same "-1" line with the code and text; this one awaits the send.
/// </summary>
public override async Task OnErrorWithTokenAsync(int code,string text,CancellationToken token){await session.SendLineAsync("-1",code,text).ConfigureAwait(false);}

public override void OnError(int code,string text){
// The synchronous override cannot await, so it hands the send task to TaskHelper.Run instead.
CertificateModel.TaskHelper.Run(session.SendLineAsync("-1",code,text));}

public override async Task OnErrorAsync(int key,string name){await session.HandleDisconnectAsync(key,name).ConfigureAwait(false);}

protected internal override async Task UploadChunkAsync(byte[] data,string first,string second,string third,string fourth,string fifth,bool[] flags){await session.ServerAuthenticateAsync(data,first,second,third,fourth,fifth,flags).ConfigureAwait(false);}

protected internal override async Task SubscribeAsync(string source,string target,string key,string[] values,bool force){await session.KeyboardInteractiveAsync(source,target,key,values,force).ConfigureAwait(false);}

/// <summary>
/// The session receives the channel's label and the packet's data rather than the objects
/// themselves.
/// </summary>
protected internal override async Task InvokeWithResultAsync(SshChannel2 request,Packet options,CancellationToken token){await session.ForwardChannelDataAsync(request.GetLabel(),options.GetData()).ConfigureAwait(false);}

protected internal override async Task DispatchCoreAsync(SshChannel2 request,CancellationToken token){await session.CloseForwardAsync(request.GetLabel()).ConfigureAwait(false);}

protected internal override async Task HandleInvocationAsync(SshChannel2 request,CancellationToken token){await session.ReleaseChannelAsync(request.GetLabel()).ConfigureAwait(false);}

protected internal override async Task JoinGroupsAsync(string[] items){await session.CustomAuthAsync(items).ConfigureAwait(false);}

/// <summary>
/// All eight values and the flags array pass through unchanged, in the same order.
/// </summary>
protected internal override async Task SendKexInitAsync(string name,int first,int second,int third,int fourth,int fifth,int sixth,int seventh,bool[] flags){await session.ReconnectAttemptAsync(name,first,second,third,fourth,fifth,sixth,seventh,flags).ConfigureAwait(false);}
}
}
