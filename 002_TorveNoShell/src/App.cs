using App.Clocks;
using App.Configuration;
using App.Logging;
using App.Matches;
using App.Services;
using App.Telemetry;
using App.Windowing;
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
	FileLogger _log;

	HttpClient? _http;

	ErrorReporter? _reporter;

	string? _rulesetsDirectory;
	bool _rulesetsOpened;

	bool _wipeRulesetsOnExit;

	HousekeepingService? _housekeeping;

	PendingResultQueue? _results;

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

		var options = ShellSettings.Load(Path.Combine(appDirectory, Strings.StringTable.CachedText71()));
		var paths = ResolveGamePaths(options, appDirectory);

		Directory.CreateDirectory(paths.CacheMetaPath());

		ShellStrings.UseDataDirectory(paths.CacheMetaPath());

		_log = new FileLogger(Path.Combine(paths.CacheMetaPath(), Strings.StringTable.CachedText72()), options.EncryptShellLog);
		_log.WriteInfo(Strings.StringTable.CachedText73() + options.ClientVersion + Strings.StringTable.CachedText74() + paths.InstallPath());

		// Leftover transient files from an earlier run are removed; a file that cannot be deleted
		// is skipped so startup is not blocked.
		foreach (var transient in new[]
		{
			Path.Combine(paths.ClientPath(), Strings.StringTable.CachedText75()),
			Path.Combine(paths.InstallPath(), Strings.StringTable.CachedText76())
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
				  _log.WriteError(Strings.StringTable.CachedText322(),
					      args.ExceptionObject as Exception);

		// The base address is built from the configured server with any trailing slash removed, so
		// the appended path never yields a double slash. Requests give up after 30 seconds.
		_http = new HttpClient
		{
			BaseAddress = new Uri(options.ApiBaseUrl.TrimEnd('/') + Strings.StringTable.CachedText77()),
			Timeout = TimeSpan.FromSeconds(30)
		};

		_http.DefaultRequestHeaders.UserAgent.ParseAdd(Strings.StringTable.CachedText78() + options.ClientVersion);

		var tokens = new SessionTokenProvider();

		// A failure to build the API client is reported and ends the app with code 2; the main
		// window is never shown.
		ShellApiClient api;
		try
		{
			api = new ShellApiClient(_http, tokens, _log, false);
		}
		catch (InvalidOperationException invalidEx)
		{
			_log.WriteError(Strings.StringTable.CachedText79(), invalidEx);

			MessageBox.Show(ShellStrings.T(Strings.StringTable.CachedText80(), invalidEx.Message),
				ShellStrings.T(Strings.StringTable.CachedText69()), MessageBoxButton.OK,
				MessageBoxImage.Error);

			Shutdown(2);
			return;
		}

		var hashCache = new FileHashCache();
		var machineId = new MachineIdProvider(paths.CacheMetaPath());
		var tunnelShim = new TunnelShim();
		var gameLauncher = new GameLauncher(paths,
			_log,
			() => _housekeeping?.OnGameExited());
		var hostDiscovery = new HostDiscoveryService(_log);
		var tunnelDiscovery = new TunnelDiscoveryService(_log);
		var relays = new RelayRegistry(
			 ct => api.GetTunnelsAsync(null, ct),
			 Path.Combine(paths.CacheMetaPath(), Strings.StringTable.CachedText81()), _log, null);
		var connectionPlanner = new ConnectionPlanner(
			hostDiscovery,
			tunnelDiscovery,
			relays,
			_log);

		var clockSync = new ClockSync(_log, null);
		_rulesetsDirectory = paths.CachePath();
		var cleanRulesetsOnStartup = paths.HasPriorInstall();

		if (cleanRulesetsOnStartup && options.WipeRulesetsOnExit)
		{
			RulesetCleaner.Wipe(paths.CachePath(), true, m => _log.WriteInfo(m), WipeReason.Startup);
			_log.WriteWarning(Strings.StringTable.CachedText82());
		}

		// Rule sets are wiped on exit only when the option asks for it and they were not already
		// cleaned at startup, so one session never cleans them twice.
		_wipeRulesetsOnExit = options.WipeRulesetsOnExit && !cleanRulesetsOnStartup;
		// Remembered so the exit wipe in OnExit knows whether anything was opened; a count of zero
		// means false.
		_rulesetsOpened =
			RulesetCleaner.Wipe(
				 paths.CachePath(), m => _log.WriteInfo(m), _wipeRulesetsOnExit) > 0;
		var loadedManifest = LoadManifest(paths, _log);
		var rulesetCatalog = RulesetCatalog.Open(
			 Path.Combine(paths.CachePath(), Strings.StringTable.CachedText83()), _log);
		var mapComposer = new MapComposer(paths, loadedManifest, _log,
			 rulesetCatalog);
		var housekeeping = new HousekeepingService(paths, _log,
			 options.DeleteLocalRecordings, null);
		_housekeeping = housekeeping;
		housekeeping.Load();
		housekeeping.Sweep();

		var results = new PendingResultQueue(
			 new PendingResultStore(
				  Path.Combine(paths.CacheMetaPath(), Strings.StringTable.CachedText84()),
				  options.EncryptShellLog, _log),
			 api.SubmitResultAsync, _log, null);
		_results = results;
		// A failed index load on the results store is logged as a warning and startup continues.
		try
		{
			results.Start();
		}
		catch (Exception indexEx)
		{
			_log.WriteWarning(Strings.StringTable.CachedText85() + indexEx.Message);
		}

		var reportUploader = new PendingReportUploader(
			 Path.Combine(paths.CacheMetaPath(), Strings.StringTable.CachedText86()), options.EncryptShellLog, api.SubmitDiagnosticsAsync,
			 () => tokens.UserId, _log, null, null);
		var fileSystemAccess = new FileSystemAccess(paths, _log,
			api,
			options.ClientVersion, null, null, null,
			reportUploader);
		new InstalledVersionStamp(paths.VersionPath(), _log).Record(paths.CacheMetaPath(), null);
		var matchController = new SpawnSynchronizer(api, paths, mapComposer, tunnelShim, gameLauncher,
			 hashCache, machineId, _log, options.ClientVersion, housekeeping, options.WipeMatchFiles,
			 fileSystemAccess, results);
		var mapDownloader = new MapDownloader(paths, hashCache);
		var overlayHost = new WebOverlayHost(options, paths, _log);
		var gameSpawner = new GameSpawner(api, tunnelShim, gameLauncher, paths,
			 _log,
			 mapComposer, mapDownloader,
			 overlayHost,
			 housekeeping,
			 () => false
		);
		var spawnService = new SpawnService(api, gameSpawner, paths, _log);
		var packageSource = new PackageSource(_log, null);
		var updateService = new UpdateService(api, _http,
			 packageSource, paths, options, _log);
		var manifestUpdater = new ManifestUpdater(api,
			 new PackageVerifier(packageSource, _log),
			 paths,
			 fileSystemAccess,
			 new InstallLocation(new RegistryReader(),
				  _log),
			 _log, null);
		var integrityChecker = new GameIntegrityChecker(paths, UpdateService.BaseDirectoryPath, options.ClientVersion,
			 new ManifestFetcher(api, _http, options, _log),
			updateService,
			packageSource, _log, null,
			options.DisableUpdateCheck,
			manifestUpdater);

		_reporter = new ErrorReporter(_http, options.ApiBaseUrl, options.ClientVersion);
		// From here on, logged errors are also forwarded to the reporter; the null-conditional
		// calls keep this harmless after OnExit clears nothing but disposal.
		FileLogger.ErrorHandler =
			 (
				  message,
				  ex
			  ) =>
			  _reporter?.Report(message, ex, Strings.StringTable.CachedText323());
		AppDomain.CurrentDomain.UnhandledException +=
			 (
				  _,
				  e
			  ) =>
			  {
				  _reporter?.Report(Strings.StringTable.CachedText324(), e.ExceptionObject as Exception,
					       Strings.StringTable.CachedText325());
				  _reporter?.Flush();
			  };
		System.Threading.Tasks.TaskScheduler.UnobservedTaskException +=
			 (
				  _,
				  e
			  ) =>
			  {
				  _reporter?.Report(Strings.StringTable.CachedText326(), e.Exception,
					       Strings.StringTable.CachedText327());
				  // Marking the exception observed keeps an unobserved task fault from escalating
				  // after it is reported.
				  e.SetObserved();
			  };

		var context = new ShellContext
		{
			Settings = options,
			Install = paths,
			Api = api,
			Tokens = tokens,
			HashCache = hashCache,
			MachineId = machineId,
			HostDiscovery = hostDiscovery,
			TunnelDiscovery = tunnelDiscovery,
			Relays = relays,
			ConnectionPlanner = connectionPlanner,
			ClockSync = clockSync,
			RulesetManifest = loadedManifest,
			RulesetCatalog = rulesetCatalog,
			TunnelShim = tunnelShim,
			Matches = matchController,
			GameSpawner = gameSpawner,
			SpawnService = spawnService,
			Updates = updateService,
			PackageSource = packageSource,
			IntegrityChecker = integrityChecker,
			FileSystemAccess = fileSystemAccess,
			ReportUploader = reportUploader,
			PendingResults = results,
			Log = _log,
		};

		// Every service is registered in the context before the window is built, so the window can
		// resolve all of them.
		var main = new MainWindow(context);
		MainWindow = main;
		main.Show();

		// The clock sync runs after the window is shown, with no cancellation.
		clockSync.SyncAsync(api, CancellationToken.None);
	}

	static GameInstall ResolveGamePaths(ShellSettings options, string baseDirectory)
	{
		// An explicit game folder in the options wins; otherwise a folder is searched from the
		// base directory, falling back to the base directory itself.
		if (!string.IsNullOrWhiteSpace(options.GameInstallRoot))
		{
			return new GameInstall(options.GameInstallRoot!);
		}

		return GameInstall.Locate(baseDirectory) ?? new GameInstall(baseDirectory);
	}

	/// <summary>
	/// Never throws: a missing or unreadable seed file is logged and an empty manifest is returned.
	/// </summary>
	static RulesetManifest LoadManifest(GameInstall paths, ILogSink log)
	{
		var seed = Path.Combine(paths.CachePath(), Strings.StringTable.CachedText87());
		try
		{
			if (File.Exists(seed))
			{
				var manifest = MapComposer.LoadManifest(seed);
				log.WriteInfo(
					 $"{Strings.StringTable.CachedText88()}{manifest.Fragments.Count}{Strings.StringTable.CachedText89()}{manifest.Modes.Count}{Strings.StringTable.CachedText90()}");
				return manifest;
			}

			log.WriteWarning(Strings.StringTable.CachedText91() + seed + Strings.StringTable.CachedText92());
		}
		catch (Exception ex)
		{
			log.WriteError(Strings.StringTable.CachedText93() + seed, ex);
		}

		return new RulesetManifest();
	}

	void OnDispatcherUnhandledException(object sender,
		 DispatcherUnhandledExceptionEventArgs e)
	{
		_log?.WriteError(Strings.StringTable.CachedText94(), e.Exception);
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
		_log?.WriteInfo(Strings.StringTable.CachedText96());
		// Rule sets are wiped before housekeeping and disposal, while the log is still open to
		// record messages.
		if (_wipeRulesetsOnExit && _rulesetsDirectory != null)
		{
			RulesetCleaner.Wipe(_rulesetsDirectory,
				_rulesetsOpened,
				 message => _log?.WriteInfo(message),
				 WipeReason.Exit);
		}

		_housekeeping?.Sweep();
		_housekeeping?.Flush();
		_results?.Dispose();
		_reporter?.Dispose();
		_http?.Dispose();
		// The log is disposed last so the earlier cleanup steps can still write to it.
		_log?.Dispose();

		base.OnExit(e);
	}
}
