using TorveNo.Shell.Core.Rules;
using TorveNo.Shell.Overlay;

using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TorveNo.Shell;

public partial class App:Application
{
	d.S _log;

	HttpClient? _http;

	b.F? _reporter;

	string? _rulesetsDirectory;
	bool _rulesetsOpened;

	bool _wipeRulesetsOnExit;

	a.H? _housekeeping;

	a.C? _results;

	protected override void OnStartup(StartupEventArgs e)
	{
		try
		{
			StartupCore(e);

			return;
		}
		catch (Exception ex)
		{
			// Startup failed before the main window existed; the user can answer Yes to open the
			// help target, and any failure to launch it is ignored since the app is shutting down
			// with code 3 anyway.
			if (MessageBox.Show(
				    ShellStrings.T(IsNoWriteAccess(ex) ? Strings.StringTable.CachedText68() : Strings.StringTable.CachedText67(),
					     ex.GetType().Name, ex.Message),
				    ShellStrings.T(Strings.StringTable.CachedText69()),
				    MessageBoxButton.YesNo,
				    MessageBoxImage.Error)
			    == MessageBoxResult.Yes)
			{
				try
				{
					System.Diagnostics.Process.Start(
						 new System.Diagnostics.ProcessStartInfo(Strings.StringTable.CachedText70())
							 { UseShellExecute = true });
				}
				catch
				{
				}
			}

			Shutdown(3);
		}
	}

	/// <summary>
	/// An IOException whose low 16 bits of HResult equal 5 is treated like
	/// UnauthorizedAccessException, so both show the no-write-access message instead of the generic
	/// one.
	/// </summary>
	static bool IsNoWriteAccess(Exception ex) =>
		ex is UnauthorizedAccessException
		|| ex is IOException ioEx && (ioEx.HResult & 0xffff) == 5;

	void StartupCore(StartupEventArgs e)
	{
		base.OnStartup(e);

		var appDirectory = AppContext.BaseDirectory;

		var options = b.j.e(Path.Combine(appDirectory, Strings.StringTable.CachedText71()));
		var paths = ResolveGamePaths(options, appDirectory);

		Directory.CreateDirectory(paths.K());

		ShellStrings.UseDataDirectory(paths.K());

		_log = new d.S(Path.Combine(paths.K(), Strings.StringTable.CachedText72()), options.j());
		_log.A(Strings.StringTable.CachedText73() + options.D() + Strings.StringTable.CachedText74() + paths.A());

		// Leftover transient files from an earlier run are removed; a file that cannot be deleted
		// is skipped so startup is not blocked.
		foreach (var transient in new[]
		{
			Path.Combine(paths.h(), Strings.StringTable.CachedText75()),
			Path.Combine(paths.A(), Strings.StringTable.CachedText76())
		})
		{
			try
			{
				if (File.Exists(transient))
				{
					File.Delete(transient);
				}
			}
			catch
			{
			}
		}

		// Handlers are attached only after _log exists, because the AppDomain handler calls _log
		// without a null check.
		DispatcherUnhandledException += OnDispatcherUnhandledException;
		AppDomain.CurrentDomain.UnhandledException +=
			 (_, args) =>
				  _log.A(Strings.StringTable.CachedText322(),
					      args.ExceptionObject as Exception);

		// The base address is built from the configured server with any trailing slash removed, so
		// the appended path never yields a double slash. Requests give up after 30 seconds.
		_http = new HttpClient
		{
			BaseAddress = new Uri(options.A().TrimEnd('/') + Strings.StringTable.CachedText77()),
			Timeout = TimeSpan.FromSeconds(30)
		};

		_http.DefaultRequestHeaders.UserAgent.ParseAdd(Strings.StringTable.CachedText78() + options.D());

		var tokens = new E.P();

		// A failure to build the API client is reported and ends the app with code 2; the main
		// window is never shown.
		b.n api;
		try
		{
			api = new b.n(_http, tokens, _log, false);
		}
		catch (InvalidOperationException invalidEx)
		{
			_log.A(Strings.StringTable.CachedText79(), invalidEx);

			MessageBox.Show(ShellStrings.T(Strings.StringTable.CachedText80(), invalidEx.Message),
				ShellStrings.T(Strings.StringTable.CachedText69()), MessageBoxButton.OK,
				MessageBoxImage.Error);

			Shutdown(2);
			return;
		}

		var overlayPipe = new B.m();
		var changeLog = new d.j(paths.K());
		var sessionState = new A.O();
		var launchGate = new B.i(paths,
			_log,
			() => _housekeeping?.d());
		var bestOverlay =
			new a.o(_log);
		var egosOverlay = new a.s(_log);
		var tunnelSelector = new a.q(
			 ct => api.a(null, ct),
			 Path.Combine(paths.K(), Strings.StringTable.CachedText81()), _log, null);
		var updater = new a.n(
			bestOverlay,
			egosOverlay,
			tunnelSelector,
			_log);

		var startupChecks = new b.U(_log, null);
		_rulesetsDirectory = paths.J();
		var cleanRulesetsOnStartup = paths.k();

		if (cleanRulesetsOnStartup && options.J())
		{
			_log.a(Strings.StringTable.CachedText82());
		}

		// Rule sets are wiped on exit only when the option asks for it and they were not already
		// cleaned at startup, so one session never cleans them twice.
		_wipeRulesetsOnExit = options.J() && !cleanRulesetsOnStartup;
		// Remembered so the exit wipe in OnExit knows whether anything was opened; a count of zero
		// means false.
		_rulesetsOpened =
			A.w.A(
				 paths.J(), m => _log.A(m), _wipeRulesetsOnExit) > 0;
		var loadedManifest = LoadManifest(paths, _log);
		var rulesUpdater = A.W.A(
			 Path.Combine(paths.J(), Strings.StringTable.CachedText83()), _log);
		var rules = new A.r(paths, loadedManifest, _log,
			 rulesUpdater);
		var housekeeping = new a.H(paths, _log,
			 options.i(), null);
		_housekeeping = housekeeping;
		housekeeping.b();
		housekeeping.E();

		var results = new a.C(
			 new a.b(
				  Path.Combine(paths.K(), Strings.StringTable.CachedText84()),
				  options.j(), _log),
			 api.A, _log, null);
		_results = results;
		// A failed index load on the results store is logged as a warning and startup continues.
		try
		{
			results.b();
		}
		catch (Exception indexEx)
		{
			_log.a(Strings.StringTable.CachedText85() + indexEx.Message);
		}

		var sync = new b.i(
			 Path.Combine(paths.K(), Strings.StringTable.CachedText86()), options.j(), api.A,
			 () => tokens.A(), _log, null, null);
		var tunnelSynchronizer = new A.i(paths, _log,
			api,
			options.D(), null, null, null,
			sync);
		new B.M(paths.e(), _log).A(paths.K(), null);
		var matchController = new A.q(api, paths, rules, sessionState, launchGate,
			 overlayPipe, changeLog, _log, options.D(), housekeeping, options.I(),
			 tunnelSynchronizer, results);
		var overlayViewModel = new A.P(paths, overlayPipe);
		var overlayHost = new WebOverlayHost(options, paths, _log);
		var launcher = new a.e(api, sessionState, launchGate, paths,
			 _log,
			 rules, overlayViewModel,
			 overlayHost,
			 housekeeping,
			 () => false
		);
		var appLauncher = new 
			a.D(api, launcher, paths, _log);
		var serverStatusMonitor = new A.n(_log, null);
		var upnpPortForwarder = new C.G(api, _http,
			 serverStatusMonitor, paths, options, _log);
	var bestUpdater = new B.V(api,
		 new b.A(serverStatusMonitor, _log),
		 paths,
		 tunnelSynchronizer,
		 new b.d(new d.m(),
			  _log),
		 _log, null);
		var tunnelStats = new B.n(paths, C.G.B(), options.D(),
			 new d.k(api, _http, options, _log),
			upnpPortForwarder,
			serverStatusMonitor, _log, null,
			options.h(),
			bestUpdater);

		_reporter = new b.F(_http, options.A(), options.D());
		// From here on, logged errors are also forwarded to the reporter; the null-conditional
		// calls keep this harmless after OnExit clears nothing but disposal.
		d.S.A(
			 (
				  message,
				  ex
			  ) =>
			  _reporter?.A(message, ex, Strings.StringTable.CachedText323()));
		AppDomain.CurrentDomain.UnhandledException +=
			 (
				  _,
				  e
			  ) =>
			  {
				  _reporter?.A(Strings.StringTable.CachedText324(), e.ExceptionObject as Exception,
					       Strings.StringTable.CachedText325());
				  _reporter?.A();
			  };
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
			 (
				  _,
				  e
			  ) =>
			  {
				  _reporter?.A(Strings.StringTable.CachedText326(), e.Exception,
					       Strings.StringTable.CachedText327());
				  // Marking the exception observed keeps an unobserved task fault from escalating
				  // after it is reported.
				  e.SetObserved();
			  };

		var context = new b.k();
		context.A(options);
		context.A(paths);
		context.A(api);
		context.A(tokens);
		context.A(overlayPipe);
		context.A((b.a)changeLog);
		context.A(bestOverlay);
		context.A(egosOverlay);
		context.A(tunnelSelector);
		context.A(updater);
		context.A(startupChecks);
		context.A(loadedManifest);
		context.A(rulesUpdater);
		context.A(sessionState);
		context.A(matchController);
		context.A(launcher);
		context.A(appLauncher);
		context.A(upnpPortForwarder);
		context.A(serverStatusMonitor);
		context.A(tunnelStats);
		context.A(tunnelSynchronizer);
		context.A(sync);
		context.A(results);
		context.A((b.g)_log);

		// Every service is registered in the context before the window is built, so the window can
		// resolve all of them.
		var main = new MainWindow(context);
		MainWindow = main;
		main.Show();

		// Checks run after the window is shown, with no cancellation.
		startupChecks.A(api, CancellationToken.None);
	}

	static B.K ResolveGamePaths(b.j options, string baseDirectory)
	{
		// An explicit game folder in the options wins; otherwise a folder is searched from the
		// base directory, falling back to the base directory itself.
		if (!string.IsNullOrWhiteSpace(options.c()))
		{
			return new B.K(options.c()!);
		}

		return B.K.A(baseDirectory) ?? new B.K(baseDirectory);
	}

	/// <summary>
	/// Never throws: a missing or unreadable seed file is logged and an empty manifest is returned.
	/// </summary>
	static RulesetManifest LoadManifest(B.K paths, b.g log)
	{
		var seed = Path.Combine(paths.J(), Strings.StringTable.CachedText87());
		try
		{
			if (File.Exists(seed))
			{
				var manifest = A.r.A(seed);
				log.A(
					 $"{Strings.StringTable.CachedText88()}{manifest.Fragments.Count}{Strings.StringTable.CachedText89()}{manifest.Modes.Count}{Strings.StringTable.CachedText90()}");
				return manifest;
			}

			log.a(Strings.StringTable.CachedText91() + seed + Strings.StringTable.CachedText92());
		}
		catch (Exception ex)
		{
			log.A(Strings.StringTable.CachedText93() + seed, ex);
		}

		return new RulesetManifest();
	}

	void OnDispatcherUnhandledException(object sender,
		 DispatcherUnhandledExceptionEventArgs e)
	{
		_log?.A(Strings.StringTable.CachedText94(), e.Exception);
		MessageBox.Show(ShellStrings.T(Strings.StringTable.CachedText95(), e.Exception.Message),
			 ShellStrings.T(Strings.StringTable.CachedText69()),
			 MessageBoxButton.OK,
			 MessageBoxImage.Error);
		// The exception is marked handled so WPF does not crash the process, and the app exits
		// with code 1.
		e.Handled = true;
		Shutdown(1);
	}

	protected override void OnExit(ExitEventArgs e)
	{
		_log?.A(Strings.StringTable.CachedText96());
		// Rule sets are wiped before housekeeping and disposal, while the log is still open to
		// record messages.
		if (_wipeRulesetsOnExit && _rulesetsDirectory != null)
		{
			A.w.A(_rulesetsDirectory,
				_rulesetsOpened,
				 message => _log?.A(message),
				 b.G.a);
		}

		_housekeeping?.E();
		_housekeeping?.B();
		_results?.Dispose();
		_reporter?.a();
		_http?.Dispose();
		// The log is disposed last so the earlier cleanup steps can still write to it.
		_log?.Dispose();

		base.OnExit(e);
	}
}
