using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace Recipes;

/// <summary>
/// Ensures only one instance of the application runs per Windows user session.
/// Uses a Mutex for exclusive ownership and a Named Pipe for command-line forwarding
/// between instances.
/// </summary>
public sealed class SingleInstanceGuard
{
	/// <summary>
	/// Timeout in milliseconds when connecting to the primary instance pipe.
	/// </summary>
	private const int PipeConnectTimeout = 3000;

	/// <summary>
	/// Maximum allowed number of command-line arguments forwarded through the named pipe.
	/// Protects the primary instance from deserializing unbounded data from an untrusted client.
	/// </summary>
	private const int MaxArgumentCount = 256;

	/// <summary>
	/// Whether the guard should coordinate between instances. When <c>false</c>, the
	/// application is run without exclusivity.
	/// </summary>
	private readonly bool isExclusive;

	/// <summary>
	/// The primary <see cref="MainApplication"/> instance. <c>null</c> while the application
	/// has not been created yet.
	/// </summary>
	private MainApplication application;

	/// <summary>
	/// Captured UI dispatcher used to marshal forwarded command-line actions
	/// onto the main thread. Assigned during construction, which runs on the UI thread.
	/// </summary>
	private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

	/// <summary>
	/// Constructor. Captures the UI dispatcher so that
	/// forwarded requests can be safely marshaled to the UI thread.
	/// </summary>
	/// <param name="exclusive">
	/// Whether to enforce exclusivity. Pass <c>false</c> to skip the cross-process handshake.
	/// </param>
	public SingleInstanceGuard(bool exclusive = true)
	{
		// Only the flag is stored here; the dispatcher field initializer has already captured the
		// constructing thread's dispatcher, so the guard must be built on the UI thread.
		isExclusive = exclusive;
	}

	/// <summary>
	/// Attempts to acquire single-instance ownership.
	/// <para>
	/// If this is the first instance, starts listening for commands forwarded from
	/// subsequent instances via the named pipe and runs the application.
	/// If another instance is already running, forwards <paramref name="args"/>
	/// to it and returns so the caller can safely exit.
	/// </para>
	/// </summary>
	/// <param name="args">Command-line arguments to forward when another instance is running.</param>
	/// <exception cref="LaunchException">
	/// Thrown when the mutex cannot be created or the arguments cannot be forwarded.
	/// </exception>
	public void Launch(string[] args)
	{
		// Without exclusivity no mutex or pipe is created, so several copies can run side by side
		// and forwarded arguments are never received.
		if (!isExclusive)
		{
			// Exclusivity disabled. Still run the application normally.
			RunApplication();
			return;
		}

		// The same identifier feeds both the mutex name and the pipe name, so primary and
		// secondary agree on the pipe only if they compute identical ids.
		string instanceId = BuildInstanceId();

		Mutex mutex;
		try
		{
			// The mutex is created unowned; ownership is taken separately so that failing to own
			// it is a normal outcome rather than an exception.
			mutex = new Mutex(initiallyOwned: false, ResourceStrings.Lookup(110845) + instanceId);
		}
		catch (Exception ex)
		{
			throw new LaunchException(ResourceStrings.Lookup(110748), ex);
		}

		using (mutex)
		{
			// Returns immediately; a second launch never waits for the first to exit.
			bool acquired = TryAcquireMutex(mutex);

			if (!acquired)
			{
				// Another instance owns the mutex - forward args and let
				// the caller terminate this process.
				SendArguments(BuildPipeName(instanceId), args ?? new string[0]);
				return;
			}

			// We own the mutex. Start the pipe server and the primary app.
			try
			{
				using var cancellation = new CancellationTokenSource();
				// The listener is started before the application runs so that a second launch
				// during startup can already connect; the task is discarded and its failures are
				// swallowed inside the loop.
				_ = ListenForArguments(BuildPipeName(instanceId), DispatchArguments, cancellation.Token);

				RunApplication();

				// Cancelling only after Run returns stops the pipe loop when the application
				// exits; a pending WaitForConnectionAsync then throws OperationCanceledException
				// and the loop returns.
				cancellation.Cancel();
			}
			finally
			{
				// Released in finally so a crash in the application still frees the name for the
				// next launch; this must run on the thread that acquired the mutex.
				mutex.ReleaseMutex();
			}
		}
	}

	/// <summary>
	/// Creates the primary <see cref="MainApplication"/>, initializes it and runs it.
	/// </summary>
	private void RunApplication()
	{
		using (Profiler.Begin2(ResourceStrings.Lookup(121971), null))
			application = new MainApplication();

		using (Profiler.Begin2(ResourceStrings.Lookup(123462), null))
			application.InitializeComponent();

		application.Run();
	}

	/// <summary>
	/// Marshals <paramref name="args"/> to the primary application instance.
	/// Fire-and-forget; the request is queued on the UI thread dispatcher.
	/// </summary>
	/// <param name="args">Command-line arguments forwarded from a secondary instance.</param>
	private void DispatchArguments(string[] args)
	{
		// Pipe batches arrive on a thread-pool thread, so the call is queued to the UI dispatcher;
		// the null check drops batches that arrive before the application object exists.
		dispatcher.BeginInvoke(() => application?.TryActivateWithArgs(args));
	}

	/// <summary>
	/// Tries to acquire ownership of the mutex. If another instance already holds it,
	/// <see cref="Mutex.WaitOne(int)"/> will return <c>false</c>.
	/// </summary>
	/// <remarks>
	/// An abandoned mutex is one owned by a thread that terminated without release,
	/// <see cref="Mutex.WaitOne(int)"/> then throws <see cref="AbandonedMutexException"/>
	/// rather than signaling normal acquisition. Treating it as a successful acquisition
	/// lets this process become the new owner and recover from the abandoned state.
	/// </remarks>
	private static bool TryAcquireMutex(Mutex mutex)
	{
		try
		{
			// 0-millisecond timeout returns immediately rather than blocking
			return mutex.WaitOne(0);
		}
		catch (AbandonedMutexException)
		{
			// Ownership passes to this thread along with the exception, so it is treated as
			// acquired and later released normally.
			return true;
		}
	}

	/// <summary>
	/// Builds a per user, per session, per version identifier so that different Windows
	/// user sessions and application versions remain fully independent.
	/// </summary>
	private static string BuildInstanceId()
	{
		// Assembly version identifies a distinct build; the current (version, session, user) tuple
		// must not collide with another running instance's name.
		Assembly assembly = typeof(SingleInstanceGuard).Assembly;
		// Without an assembly GUID attribute a fixed fallback is used, so all such builds of the
		// same version share one id.
		string assemblyId = assembly.GetCustomAttribute<GuidAttribute>()?.Value ?? ResourceStrings.Lookup(123504);
		var version = assembly.GetName().Version;
		// Only major and minor versions take part, so builds differing only in build or revision
		// number still share one instance.
		string versionedId = version != null ? $"{assemblyId}{version.Major}{ResourceStrings.Lookup(122966)}{version.Minor}" : assemblyId;

		// Each RDP / User Switching login gets its own session id, so multiple users on the
		// same box cannot collide on the OS-global mutex namespace.
		int sessionId;
		using (Process process = Process.GetCurrentProcess())
		{
			sessionId = process.SessionId;
		}

		// Qualify logins by Windows identity; different accounts or domains yield different tokens
		string userId;
		using (WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent())
		{
			// The SID is preferred because user names can repeat across domains; the plain name is
			// used only when no SID is available.
			userId = currentIdentity.User?.Value ?? Environment.UserName;
		}


		// Example: id, version 3.2, session 1 and a SID give "{id}3{sep}2-1-S-1-5-...".
		return $"{versionedId}-{sessionId}-{userId}";
	}

	/// <summary>
	/// Builds the named-pipe name for the given instance identifier.
	/// </summary>
	internal static string BuildPipeName(string instanceId)
	{
		return ResourceStrings.Lookup(122962) + instanceId;
	}

	/// <summary>
	/// Client side of the IPC channel, connects to the primary instance's named
	/// pipe and writes the secondary's command-line arguments as a length-prefixed batch.
	/// </summary>
	/// <param name="pipeName">The named-pipe name agreed with the primary instance.</param>
	/// <param name="args">The command-line arguments to deliver.</param>
	/// <exception cref="LaunchException">Thrown when the pipe cannot be reached or written to.</exception>
	internal static void SendArguments(string pipeName, string[] args)
	{
		try
		{
			// CurrentUserOnly on both ends rejects pipes owned by another account with the same
			// name.
			using var client = new NamedPipeClientStream(ResourceStrings.Lookup(122955), pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
			// Throws TimeoutException after 3000 ms, for example when the primary holds the mutex
			// but has not yet created its pipe; this surfaces as LaunchException.
			client.Connect(PipeConnectTimeout);
			// leaveOpen is true so the writer flushes on dispose while the using on client still
			// owns closing the pipe.
			using (var writer = new BinaryWriter(client, Encoding.UTF8, true))
			{
				// The count prefix lets the reader size the array; strings follow as BinaryWriter
				// length-prefixed UTF-8.
				writer.Write(args.Length);
				foreach (string arg in args)
				{
					writer.Write(arg);
				}
			}
		}
		catch (Exception ex)
		{
			throw new LaunchException(ResourceStrings.Lookup(122993), ex);
		}
	}

	/// <summary>
	/// Server side of the IPC channel. Continuously accepts incoming connections
	/// on a named pipe; each batch of arguments is deserialized and handed to
	/// <paramref name="onReceived"/>, which is responsible for marshaling to the UI thread.
	/// </summary>
	/// <param name="pipeName">The named-pipe name agreed with the primary instance.</param>
	/// <param name="onReceived">Invoked with each incoming batch of command-line arguments.</param>
	/// <param name="cancellation">Signaled to stop the server loop.</param>
	internal static async Task ListenForArguments(string pipeName, Action<string[]> onReceived, CancellationToken cancellation)
	{
		while (!cancellation.IsCancellationRequested)
		{
			NamedPipeServerStream server;
			try
			{
				// A single server instance means connections are served one at a time; a new
				// instance is created per loop iteration after the previous client finishes.
				server = new NamedPipeServerStream(pipeName, PipeDirection.In, maxNumberOfServerInstances: 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
			}
			catch (Exception)
			{
				// The pipe could not be created; stop listening rather than crashing.
				return;
			}

			using (server)
			{
				try
				{
					await server.WaitForConnectionAsync(cancellation).ConfigureAwait(false);
					string[] received;

					// Reading is synchronous, so a client that connects but stalls blocks the loop
					// until it disconnects.
					received = ReadArguments(server);

					// A rejected count yields null and the batch is dropped without notifying the
					// application.
					if (received != null)
					{
						onReceived(received);
					}
				}
				catch (OperationCanceledException)
				{
					// Expected on shutdown. Exit the loop cleanly.
					return;
				}
				catch (Exception)
				{
					// Secondary instance disconnected mid-read or wrote malformed data; keep serving
				}
			}
		}
	}

	/// <summary>
	/// Deserializes a command-line array from a connected pipe stream.
	/// The wire format matches the writer in <see cref="SendArguments"/>:
	/// <c>[int length][string arg0]...[string argN]</c>.
	/// </summary>
	/// <param name="stream">The connected, readable pipe stream.</param>
	/// <returns>
	/// The deserialized argument array, or <c>null</c> if the length prefix is
	/// invalid (negative or above <see cref="MaxArgumentCount"/>).
	/// </returns>
	private static string[] ReadArguments(Stream stream)
	{
		using var reader = new BinaryReader(stream, Encoding.UTF8, true);
		int count = reader.ReadInt32();
		// The count is checked before allocating, so a bad prefix cannot force a huge array; a
		// zero count yields an empty array that is still delivered.
		if (count < 0 || count > MaxArgumentCount)
		{
			return null;
		}

		var arguments = new string[count];
		for (int index = 0; index < count; index++)
		{
			arguments[index] = reader.ReadString();
		}
		return arguments;
	}
}

/// <summary>
/// Exception wrapper used to surface single-instance failures
/// (mutex creation, pipe connection or writing) as a single type
/// so callers can distinguish them from ordinary application errors.
/// </summary>
public class LaunchException : Exception
{
	/// <summary>Initializes the exception with a message and the underlying cause.</summary>
	public LaunchException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
