/*
 * Runs a helper process, entered with a "--sstp-worker" argument, that brings up one SSTP
 * connection for a parent process and tears it down when told to or when the parent exits.
 * Dispatch lets only one worker run at a time through a named mutex. Run then checks the parent's
 * identity, reads one JSON request line from standard input, builds connect material and a
 * profile, connects, and reports progress on standard output. A further input line, end of input,
 * parent exit or a lost session ends the wait, and cleanup retries until disconnect and profile
 * removal both succeed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace EllaVan {
    internal static class SstpWorker {
	internal static bool Dispatch(string[] args) {
	    // Returns false so the caller handles any other command line; once the flag matches it
	    // returns true, even when the worker is refused.
	    if (args.Length < 2 || args[1] != "--sstp-worker") return false;
	    using (var owner = new Mutex(false, "Local\\WELTALIO.SstpWorkerOwner")) {
		bool owned = false;
		try {
		    // Waits up to 10 seconds; a mutex abandoned by a worker that died still counts as
		    // owned. Exit code 2 means ownership was not gained.
		    try { owned = owner.WaitOne(10000); }
		    catch (AbandonedMutexException) { owned = true; }
		    Environment.ExitCode = owned ? Run(args).GetAwaiter().GetResult() : 2;
		} finally { if (owned) owner.ReleaseMutex(); }
	    }
	    return true;
	}

	private static void Status(string text) {
	    try { Console.WriteLine(text); Console.Out.Flush(); }
	    catch (IOException) {} catch (ObjectDisposedException) {}
	}

	private static async Task<int> Run(string[] args) {
	    if (args.Length != 4) return 2;
	    var session = new SstpRasSession();
	    SstpProfile profile = null;
	    using (var cancel = new CancellationTokenSource()) {
		try {
		    // args[2] is the parent process id and args[3] its start time in UTC ticks; comparing
		    // both rejects a different process that reuses the same id.
		    long parentId = long.Parse(args[2]);
		    long startedAt = long.Parse(args[3]);
		    using (var parent = System.Diagnostics.Process.GetProcessById(checked((int)parentId))) {
			DateTime startedUtc = parent.StartTime.ToUniversalTime();
			if (startedUtc.Ticks != startedAt) return 2;
			var gone = Task.Run(delegate {
			    parent.WaitForExit();
			    try { cancel.Cancel(); } catch (ObjectDisposedException) {}
			});
			var reader = new StreamReader(Console.OpenStandardInput(),
			    new UTF8Encoding(false, true));
			Task<string> input = reader.ReadLineAsync();
			// No request within 10 seconds, or a parent exit that cancels the delay, ends quietly
			// with exit code 0.
			if (await Task.WhenAny(input, Task.Delay(10000, cancel.Token)) != input)
			    return 0;
			string json = await input;
			if (json == null) return 0;
			// Lines over 8192 characters are refused before parsing, matching the serializer's
			// MaxJsonLength.
			if (json.Length > 8192) return 2;
			var serializer = new JavaScriptSerializer { MaxJsonLength = 8192 };
			var request = serializer.Deserialize<Request>(json);
			json = null;
			DirectoryState.Node dynamicNode = null;
			// A dynamic node cannot be combined with any direct flag; the throw reaches the outer
			// catch, which prints FAILED.
			if (request.DynamicId != null || request.DynamicHost != null) {
			    if (request.Direct || request.Node2Direct || request.Node3Direct)
				throw new InvalidDataException();
			    dynamicNode = new DirectoryState.Node(request.DynamicId,
				request.DynamicId, null,
				new DirectoryEndpoint("sstp", request.DynamicHost, 443, request.DynamicHost));
			}
			// The credentials are serialized again into the JSON shape Parse reads; serverId comes
			// from the dynamic node, else Node3Direct, then Direct, else the second fixed server.
			using (SstpConnectMaterial material = SstpConnectClient.Parse(
			    new JavaScriptSerializer().Serialize(new {
				identity = request.Identity, secret = request.Secret, transport = "sstp",
				serverId = dynamicNode != null ? dynamicNode.Id : request.Node3Direct ? "seoul-03" :
				    request.Direct ? "seoul-01" : "seoul-02" }),
			    request.Direct, request.Node2Direct, request.Node3Direct,
			    dynamicNode)) {
			    // The credentials are cleared from the request once the material holds them.
			    request.Identity = null;
			    request.Secret = null;
			    // Any further input line, or end of input, counts as a stop signal and cancels the
			    // session.
			    var stop = Task.Run(async delegate {
				try { await reader.ReadLineAsync(); }
				finally { try { cancel.Cancel(); } catch (ObjectDisposedException) {} }
			    });
			    cancel.Token.ThrowIfCancellationRequested();
			    profile = dynamicNode != null ? new SstpProfile(dynamicNode) :
				new SstpProfile(material.Direct, material.Node2Direct, material.Node3Direct);
			    await profile.CreateAsync();
			    await session.ConnectAsync(profile, material, cancel.Token);
			    Status("CONNECTED " + profile.Name);
			    // Polls every 200 ms so a dropped session is noticed even when neither the stop
			    // task nor the parent-exit task completes.
			    while (!cancel.IsCancellationRequested && session.IsConnected)
				await Task.WhenAny(stop, gone, Task.Delay(200));
			}
		    }
		} catch { Status("FAILED"); }
		finally {
		    Status("DISCONNECTED");
		    // Loops until both steps succeed, waiting one second between attempts; a failed
		    // profile removal repeats the disconnect as well.
		    while (true) {
			try {
			    await session.DisconnectAsync();
			    if (profile != null) await profile.RemoveAsync();
			    break;
			} catch { await Task.Delay(1000); }
		    }
		}
	    }
	    return 0;
	}

	/// <summary>
	/// Fields bound by JavaScriptSerializer from the request line; DynamicId or DynamicHost selects
	/// a node on port 443 instead of the fixed servers.
	/// </summary>
	internal sealed class Request {
	    public string Identity;
	    public string Secret;
	    public bool Direct;
	    public bool Node2Direct;
	    public bool Node3Direct;
	    public string DynamicId;
	    public string DynamicHost;
	}
    }
}
