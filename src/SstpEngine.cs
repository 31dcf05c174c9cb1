/*
 * Runs an SSTP connection inside a second copy of the current executable and tracks whether it is
 * still up. ConnectAsync starts the child with a worker flag plus this process's id and UTC start
 * ticks. It writes one JSON line of credentials and route choices to the child's stdin, then waits
 * up to 120 seconds for one reply line that starts with "CONNECTED " and carries the interface
 * name. After that, ObserveAsync waits for any later stdout line or end of stream and then clears
 * the connected flag. StopAsync closes stdin and waits for a zero exit code before it lets go of
 * the child, and one semaphore keeps connect and disconnect from running at the same time.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan
{
    internal sealed class SstpEngine
    {
        /// <summary>
        /// Held for the whole of ConnectAsync and DisconnectAsync; StopAsync does not take it and
        /// relies on its callers holding it.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1,1);
        private Process child;
        /// <summary>
        /// Volatile because ObserveAsync clears it from a continuation that runs without the gate.
        /// </summary>
        private volatile bool connected;
        internal string InterfaceName { get; private set; }
        /// <summary>
        /// A worker that has already exited reads as disconnected even before ObserveAsync has seen
        /// its stream close.
        /// </summary>
        internal bool IsConnected { get { return connected && child!=null && !child.HasExited; } }

        internal async Task ConnectAsync(SstpConnectMaterial material, CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // A failed StopAsync keeps child set, so new connects are refused until a later
                // disconnect finishes cleanly.
                if(child!=null) throw new InvalidOperationException("기존 SSTP 정리 필요");
                cancel.ThrowIfCancellationRequested();
                using (Process current=Process.GetCurrentProcess())
                    child=Process.Start(new ProcessStartInfo(
                        current.MainModule.FileName,
                        "--sstp-worker " + current.Id.ToString() + " " +
                        current.StartTime.ToUniversalTime().Ticks.ToString()) {
                    UseShellExecute=false,
                    CreateNoWindow=true,
                    RedirectStandardInput=true,
                    RedirectStandardOutput=true,
                    RedirectStandardError=true
                });
                // The handler throws the lines away, but BeginErrorReadLine keeps reading the
                // redirected stderr pipe so it never fills up and blocks the worker.
                child.ErrorDataReceived += (_,__) => {};
                child.BeginErrorReadLine();
                try
                {
                    var request=new SstpWorker.Request {
                        Identity=material.Identity,
                        Secret=material.Secret,
                        Direct=material.Direct,
                        Node2Direct=material.Node2Direct,
                        Node3Direct=material.Node3Direct
                    };
                    if(material.DynamicNode!=null)
                    {
                        request.DynamicId=material.Node;
                        request.DynamicHost=material.Host;
                    }
                    var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(request) + "\n");
                    // Only the request object's references are dropped here; the serialized bytes
                    // are zeroed in the finally once they have been written.
                    request.Secret=null; request.Identity=null;
                    try
                    {
                        await child.StandardInput.BaseStream.WriteAsync(bytes,0,bytes.Length).ConfigureAwait(false);
                        await child.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false);
                    }
                    finally { Array.Clear(bytes,0,bytes.Length); }
                    using (var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        deadline.CancelAfter(120000);
                        Task<string> reply=child.StandardOutput.ReadLineAsync();
                        // The delay task never finishes by itself and only ends when the linked
                        // token is cancelled, either by the caller or after 120 seconds; a caller
                        // cancel is raised as OperationCanceledException and anything else as a
                        // timeout.
                        if(await Task.WhenAny(reply,Task.Delay(Timeout.Infinite,deadline.Token)).ConfigureAwait(false) != reply)
                        {
                            cancel.ThrowIfCancellationRequested();
                            throw new TimeoutException("SSTP 연결 시간 초과");
                        }
                        string response=await reply.ConfigureAwait(false);
                        if(response==null || !response.StartsWith("CONNECTED ",StringComparison.Ordinal))
                            throw new InvalidOperationException("SSTP 연결 실패");
                        // Drops the 10-character "CONNECTED " prefix, so "CONNECTED X" gives "X";
                        // the name must then pass the same ownership check used for RAS profiles.
                        string name=response.Substring(10);
                        SstpRasSession.ValidateProfile(name);
                        cancel.ThrowIfCancellationRequested();
                        InterfaceName=name; connected=true;
                        // Not awaited, so it runs alongside everything else after connect returns.
                        ObserveAsync(child);
                    }
                }
                catch { await StopAsync().ConfigureAwait(false); throw; }
            }
            finally { gate.Release(); }
        }

        private async Task ObserveAsync(Process owner)
        {
            // Any later output line, end of stream or closed stream ends the wait; the reference
            // check keeps an observer of an older child from clearing the flag for a newer one.
            try { await owner.StandardOutput.ReadLineAsync().ConfigureAwait(false); }
            catch(IOException) {}
            catch(ObjectDisposedException) {}
            finally { if(ReferenceEquals(child,owner)) connected=false; }
        }

        internal async Task DisconnectAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try { await StopAsync().ConfigureAwait(false); }
            finally { gate.Release(); }
        }

        private async Task StopAsync()
        {
            connected=false;
            if(child==null) return;
            try { child.StandardInput.Close(); }
            catch(IOException) {}
            // WaitForExit runs on the thread pool and is limited to 30 seconds; on timeout child
            // is kept, so the next connect is refused.
            Task wait=Task.Run(() => child.WaitForExit());
            if(await Task.WhenAny(wait,Task.Delay(30000)).ConfigureAwait(false) != wait)
                throw new InvalidOperationException("SSTP 정리 중 · 새 연결을 시작하지 않습니다");
            await wait.ConfigureAwait(false);
            // A nonzero exit code also keeps child, which means the field is cleared only after a
            // clean exit.
            if(child.ExitCode!=0) throw new InvalidOperationException("SSTP 종료 확인 실패");
            child.Dispose(); child=null; InterfaceName=null;
        }
    }
}
