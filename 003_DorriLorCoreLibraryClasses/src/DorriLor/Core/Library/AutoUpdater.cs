/*
 * Checks for, downloads and installs application updates through one of two interchangeable
 * strategy families behind a single process-wide AutoUpdater. The first family drives an AppLife
 * UpdateController. The second reads an XML manifest from the update location, downloads a
 * versioned installer with the Windows Background Intelligent Transfer Service (BITS), checks its
 * Authenticode signature and runs it. Both report to an EventProvider, which relays to the
 * AutoUpdater's public events. The update location comes from a setting or from a remote lookup
 * cached in static fields. Callers must check, then download, then install, because each step
 * relies on state the previous one recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Kjs.AppLife.Update.Controller;
using DorriLor.Core.Library.Classes;
using SharpBits.Base;

namespace DorriLor.Core.Library
{
	/// <summary>
	/// Chooses a strategy once, when the singleton is created, and forwards every public operation
	/// to it. The cancellation source it holds is the one whose token was handed to the strategy,
	/// so CancelAsync here reaches the strategy's polling and controller.
	/// </summary>
	public class AutoUpdater
	{
		/// <summary>
		/// Controller-based strategy for the proxy UI process. It resolves its location through
		/// GetUpdateLocationFromProxy and applies updates with no extra options.
		/// </summary>
		private class AppLifeUpdateForProxyUIStrategy : AppLifeUpdateStrategyBase
		{
			public AppLifeUpdateForProxyUIStrategy(CancellationToken cancelToken)
				: base(ApplyUpdateOptions.None, cancelToken, GetUpdateLocationFromProxy)
			{
				// The controller compares against the host assembly's version, and elevation is
				// requested only as a preference.
				m_updateController.UseHostAssemblyVersion = true;
				m_updateController.ElevationType = UpdateElevationType.Preferred;
			}

			protected override void OnUpdateStarting(object sender, Kjs.AppLife.Update.Controller.UpdateStartingEventArgs eventArgs)
			{
				// Only a controller that did not start the update is told to pause; the initiating
				// one leaves the response as it was.
				if (!eventArgs.IsInitiatingController)
				{
					eventArgs.Response = UpdateStartingResponse.PauseUpdateUntilNextCheckpoint;
				}
			}
		}

		/// <summary>
		/// Controller-based strategy for the service process. AutoClose and NoUpdateWindow are
		/// combined, so applying an update runs without a window.
		/// </summary>
		private class AppLifeUpdateForServiceStrategy : AppLifeUpdateStrategyBase
		{
			public AppLifeUpdateForServiceStrategy(CancellationToken cancelToken)
				: base(ApplyUpdateOptions.AutoClose | ApplyUpdateOptions.NoUpdateWindow, cancelToken, GetUpdateLocationFromCloud)
			{
				m_updateController.UseHostAssemblyVersion = true;
				m_updateController.ElevationType = UpdateElevationType.Preferred;
			}

			protected override void OnUpdateStarting(object sender, Kjs.AppLife.Update.Controller.UpdateStartingEventArgs eventArgs)
			{
				base.OnUpdateStarting(sender, eventArgs);
				// Set after the base call, so the service always pauses at the next checkpoint
				// whatever the base handler did; the base handler only notifies listeners.
				eventArgs.Response = UpdateStartingResponse.PauseUpdateUntilNextCheckpoint;
			}
		}

		/// <summary>
		/// Wraps one UpdateController, built in the constructor, and turns its event-based async
		/// calls into tasks. m_updateAvailable is null until a check completes without error or
		/// cancellation.
		/// </summary>
		private abstract class AppLifeUpdateStrategyBase : IUpdateStrategy, IDisposable
		{
			private readonly ApplyUpdateOptions m_applyUpdateOptions;

			private readonly CancellationToken m_cancelToken;

			/// <summary>
			/// Created fresh by each CheckForUpdateAsync and completed once in
			/// OnCheckForUpdateCompleted.
			/// </summary>
			private TaskCompletionSource<bool> m_checkUpdateAsyncDone;

			private EventProvider m_eventProvider;

			/// <summary>
			/// Created by DownloadUpdateAsync only after the brand and bitness checks pass, and
			/// completed in OnDownloadUpdateCompleted.
			/// </summary>
			private TaskCompletionSource<bool> m_downloadUpdateAsyncDone;

			/// <summary>
			/// Highest version reported by UpdateFound since the last async check reset it; the
			/// synchronous check does not reset it.
			/// </summary>
			private Version m_foundVersion;

			private bool? m_updateAvailable;

			protected readonly UpdateController m_updateController;

			public Version FoundVersion => m_foundVersion;

			public bool IsBusy
			{
				get
				{
					if (m_updateController == null)
					{
						return false;
					}
					return m_updateController.IsBusy;
				}
			}

			public UpdateController UpdateController => m_updateController;

			public AppLifeUpdateStrategyBase(ApplyUpdateOptions applyUpdateOptions, CancellationToken cancelToken, Func<string> getUpdateLocation)
			{
				// The location is resolved once, here, so the controller keeps the same location
				// for its whole life even after the cached location expires.
				string updateLocation = getUpdateLocation();
				UpdateController updateController = new UpdateController
				{
					ApplicationId = new Guid("00000000-0000-0000-0000-000000000000"),
					PublicKeyToken = "<RSAKeyValue><Modulus>0d1GktN6Nrnq0ZGbqH5G4Me7QapRIC1V6rjSwJ+2nfdqA49nvtsb1sbe96vaTFqlOqs15vIDrk7N/Qb3Te8AgIFPrjrdFuDtzigi5+EC2Ce3j95W1gMQeT9YesxWulwnrzdmds47becJFhice8thYX1/hEsuDtzZRze9QgM9fBU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
					UpdateLocation = updateLocation
				};
				// Handlers are attached before any check can run, so no completion event is
				// missed.
				updateController.CheckForUpdateCompleted += OnCheckForUpdateCompleted;
				updateController.UpdateFound += OnUpdateFound;
				updateController.DownloadUpdateProgressChanged += OnDownloadUpdateProgressChanged;
				updateController.DownloadUpdateCompleted += OnDownloadUpdateCompleted;
				updateController.UpdateStarting += OnUpdateStarting;
				m_cancelToken = cancelToken;
				m_updateController = updateController;
				m_applyUpdateOptions = applyUpdateOptions;
				// Needs m_updateController already assigned, because the proxy callback writes
				// straight into the controller.
				RefreshWebProxy(this);
				// Register runs the callback at once if the token is already cancelled, so the
				// controller field must be set before this line.
				cancelToken.Register(CancelAsync);
			}

			private void CancelAsync()
			{
				LogWriter.writeDebugMessageToLog($"Cancelling update from {m_updateController.UpdateLocation}", "AutoUpdater");
				m_updateController.CancelAsync();
			}

			public bool CheckForUpdate()
			{
				LogWriter.writeDebugMessageToLog($"Checking update from {m_updateController.UpdateLocation}", "AutoUpdater");
				// Blocks until the controller answers; an exception from the controller propagates
				// to the caller, as Update relies on its catch.
				m_updateAvailable = m_updateController.CheckForUpdate();
				if (m_updateAvailable.Value)
				{
					LogWriter.writeDebugMessageToLog($"{m_updateController.AvailableUpdates.Count} update(s) available. Current update: {m_updateController.CurrentUpdate.Version}", "AutoUpdater");
				}
				else
				{
					LogWriter.writeDebugMessageToLog("No update found", "AutoUpdater");
				}
				return m_updateAvailable.Value;
			}

			public Task<bool> CheckForUpdateAsync()
			{
				LogWriter.writeDebugMessageToLog($"Checking update async from {m_updateController.UpdateLocation}", "AutoUpdater");
				// Cleared so that a cancelled or failed check leaves the task result false,
				// because OnCheckForUpdateCompleted reports HasValue && Value.
				m_updateAvailable = null;
				m_foundVersion = null;
				m_checkUpdateAsyncDone = new TaskCompletionSource<bool>();
				m_updateController.CheckForUpdateAsync();
				return m_checkUpdateAsyncDone.Task;
			}

			public void Dispose()
			{
				m_updateController.Dispose();
			}

			public bool DownloadUpdate()
			{
				// As in DownloadUpdateAsync, the server's custom data must name both the brand and
				// this process's bitness, or nothing is downloaded; errors show only as exceptions
				// thrown by the controller.
				string customData = m_updateController.CurrentUpdate.CustomData;
				string platform = ((IntPtr.Size == 8) ? "x64" : "x86");
				if (string.IsNullOrWhiteSpace(customData) || customData.IndexOf(BRAND, StringComparison.OrdinalIgnoreCase) == -1 || customData.IndexOf(platform, StringComparison.OrdinalIgnoreCase) == -1)
				{
					LogWriter.writeDebugMessageToLog("An update is found, but the brand or platform don't match with the current proxy. The update will be ignored. Update info: " + customData, "AutoUpdater");
					return false;
				}
				m_updateController.DownloadUpdate();
				return true;
			}

			public Task<bool> DownloadUpdateAsync()
			{
				if (!m_updateAvailable.HasValue)
				{
					return Task.FromResult(result: false);
				}
				if (!m_updateAvailable.Value)
				{
					return Task.FromResult(result: false);
				}
				string customData = m_updateController.CurrentUpdate.CustomData;
				// An 8-byte pointer means a 64-bit process; matching is a case-insensitive
				// substring search, so custom data containing "X64" matches "x64".
				string platform = ((IntPtr.Size == 8) ? "x64" : "x86");
				if (string.IsNullOrWhiteSpace(customData))
				{
					LogWriter.writeDebugMessageToLog("An update is found, but no brand or platform info are found. The update will be ignored.", "AutoUpdater");
					return Task.FromResult(result: false);
				}
				if (customData.IndexOf(BRAND, StringComparison.OrdinalIgnoreCase) == -1 || customData.IndexOf(platform, StringComparison.OrdinalIgnoreCase) == -1)
				{
					LogWriter.writeDebugMessageToLog("An update is found, but the brand or platform don't match with the current proxy. The update will be ignored. Update info: " + customData, "AutoUpdater");
					return Task.FromResult(result: false);
				}
				m_downloadUpdateAsyncDone = new TaskCompletionSource<bool>();
				m_updateController.DownloadUpdateAsync();
				return m_downloadUpdateAsyncDone.Task;
			}

			/// <summary>
			/// Exceptions from applying are logged and swallowed, so the caller gets no sign of
			/// failure except the missing UpdateStarted event.
			/// </summary>
			public void InstallUpdate()
			{
				LogWriter.writeDebugMessageToLog("Ready to update. Starting to apply...", "AutoUpdater");
				try
				{
					// A true result means the controller launched the update; UpdateStarted is
					// raised only in that case.
					if (m_updateController.ApplyUpdate(m_applyUpdateOptions))
					{
						LogWriter.writeDebugMessageToLog("Update is launched successfully", "AutoUpdater");
						if (m_eventProvider != null)
						{
							m_eventProvider.OnUpdateStarted(this);
						}
					}
					else
					{
						LogWriter.writeDebugMessageToLog("Update cannot be launched", "AutoUpdater");
					}
				}
				catch (Exception ex)
				{
					LogWriter.writemessageToLog($"Failed to launch update for {m_updateController.Version}: {ex}", "AutoUpdater");
				}
			}

			/// <summary>
			/// Error or cancellation leaves m_updateAvailable as it was, which after an async start
			/// is null, so the awaiting task gets false.
			/// </summary>
			protected virtual void OnCheckForUpdateCompleted(object sender, CheckForUpdateCompletedEventArgs eventArgs)
			{
				if (!eventArgs.Cancelled && eventArgs.Error == null)
				{
					m_updateAvailable = eventArgs.Result;
				}
				if (m_checkUpdateAsyncDone != null)
				{
					// SetResult throws if the same source is completed twice, so this relies on
					// one completion event per CheckForUpdateAsync call.
					m_checkUpdateAsyncDone.SetResult(m_updateAvailable.HasValue && m_updateAvailable.Value);
				}
				if (m_eventProvider != null)
				{
					m_eventProvider.OnCheckForUpdateCompleted(this, eventArgs.Cancelled, eventArgs.Error);
				}
			}

			protected virtual void OnDownloadUpdateCompleted(object sender, AsyncCompletedEventArgs eventArgs)
			{
				if (m_downloadUpdateAsyncDone != null)
				{
					// True only when the download finished with neither error nor cancellation.
					bool result = eventArgs.Error == null && !eventArgs.Cancelled;
					m_downloadUpdateAsyncDone.SetResult(result);
				}
				if (eventArgs.Error != null)
				{
					LogWriter.writeDebugMessageToLog($"Failed when downloading update, Exception: {eventArgs.Error}", "AutoUpdater");
				}
				if (m_eventProvider != null)
				{
					m_eventProvider.OnDownloadUpdateCompleted(this, eventArgs.Cancelled, eventArgs.Error);
				}
			}

			protected virtual void OnDownloadUpdateProgressChanged(object sender, DownloadUpdateProgressChangedEventArgs eventArgs)
			{
				if (m_eventProvider != null)
				{
					m_eventProvider.OnDownloadProgressChanged(this, eventArgs.ProgressPercentage);
				}
			}

			/// <summary>
			/// Reports every update the controller finds, including ones whose custom data does not
			/// name the brand and bitness; those are passed on with a file size of 0.
			/// </summary>
			protected virtual void OnUpdateFound(object sender, Kjs.AppLife.Update.Controller.UpdateFoundEventArgs eventArgs)
			{
				UpdateInformation selectedUpdate = eventArgs.SelectedUpdate;
				Version version = selectedUpdate.Version;
				DateTime postedDate = selectedUpdate.PostedDate;
				long fileSize = selectedUpdate.FileSize;
				string platform = ((IntPtr.Size == 8) ? "x64" : "x86");
				if (selectedUpdate.CustomData == null || selectedUpdate.CustomData.IndexOf(BRAND, StringComparison.OrdinalIgnoreCase) == -1 || selectedUpdate.CustomData.IndexOf(platform, StringComparison.OrdinalIgnoreCase) == -1)
				{
					fileSize = 0L;
					LogWriter.writeDebugMessageToLog("Update is found with incorrect brand and platform data. Update info: " + selectedUpdate.CustomData, "AutoUpdater");
				}
				// Keeps the highest version seen, e.g. finds of 5.2 then 5.1 leave 5.2.
				if (m_foundVersion == null || version > m_foundVersion)
				{
					m_foundVersion = version;
				}
				if (m_eventProvider != null)
				{
					m_eventProvider.OnUpdateFound(this, version, postedDate, fileSize);
				}
			}

			protected virtual void OnUpdateStarting(object sender, Kjs.AppLife.Update.Controller.UpdateStartingEventArgs eventArgs)
			{
				if (m_eventProvider != null)
				{
					m_eventProvider.OnUpdateStarting(this);
				}
			}

			public void SetEventProvider(EventProvider eventProvider)
			{
				m_eventProvider = eventProvider;
			}

			/// <summary>
			/// An empty URI falls back to proxy auto-detection, unless the
			/// AutoUpdate.AutoDetectProxy setting turns it off, and clears any explicit address.
			/// </summary>
			public void UpdateWebProxySettings(string uri, string username, string password)
			{
				if (string.IsNullOrWhiteSpace(uri))
				{
					m_updateController.AutoDetectProxy = Settings.GetBool("AutoUpdate.AutoDetectProxy", defaultValue: true);
					m_updateController.ProxyAddress = null;
					m_updateController.ProxyUseDefaultCredentials = false;
					return;
				}
				m_updateController.AutoDetectProxy = false;
				m_updateController.ProxyAddress = new Uri(uri);
				// An empty user name selects the process's default credentials; otherwise the
				// given user name and password are stored on the controller.
				m_updateController.ProxyUseDefaultCredentials = string.IsNullOrEmpty(username);
				if (!m_updateController.ProxyUseDefaultCredentials)
				{
					m_updateController.ProxyUserName = username;
					m_updateController.ProxyPassword = password;
				}
			}
		}

		/// <summary>
		/// Completion details passed to CheckForUpdateCompleted and DownloadUpdateCompleted
		/// listeners.
		/// </summary>
		public class CompletedEventArgs : EventArgs
		{
			public bool Cancelled { get; set; }

			public Exception Error { get; set; }
		}

		public class DownloadProgressEventArgs : EventArgs
		{
			public int ProgressPercentage { get; set; }
		}

		/// <summary>
		/// Relays strategy callbacks to the owning AutoUpdater's events. Each call logs first, then
		/// raises the event only when it has subscribers, with the AutoUpdater as sender rather
		/// than the strategy.
		/// </summary>
		private class EventProvider
		{
			private readonly AutoUpdater m_parent;

			public EventProvider(AutoUpdater parent)
			{
				m_parent = parent;
			}

			public void OnCheckForUpdateCompleted(IUpdateStrategy strategy, bool cancelled, Exception error)
			{
				LogWriter.writeDebugMessageToLog($"CheckForUpdateCompleted: [{strategy}] cancelled:{cancelled} error:{error}", "AutoUpdater");
				// Reads the event field on the parent directly, which is allowed because this is a
				// nested class.
				if (m_parent.CheckForUpdateCompleted != null)
				{
					CompletedEventArgs e = new CompletedEventArgs
					{
						Cancelled = cancelled,
						Error = error
					};
					m_parent.CheckForUpdateCompleted(m_parent, e);
				}
			}

			public void OnDownloadProgressChanged(IUpdateStrategy strategy, int percentage)
			{
				LogWriter.writeDebugMessageToLog($"DownloadProgressChanged: [{strategy}] percentage:{percentage}", "AutoUpdater");
				if (m_parent.DownloadUpdateProgressChanged != null)
				{
					DownloadProgressEventArgs e = new DownloadProgressEventArgs
					{
						ProgressPercentage = percentage
					};
					m_parent.DownloadUpdateProgressChanged(m_parent, e);
				}
			}

			public void OnDownloadUpdateCompleted(IUpdateStrategy strategy, bool cancelled, Exception error)
			{
				LogWriter.writeDebugMessageToLog($"DownloadUpdateCompleted: [{strategy}] cancelled:{cancelled} error:{error}", "AutoUpdater");
				if (m_parent.DownloadUpdateCompleted != null)
				{
					CompletedEventArgs e = new CompletedEventArgs
					{
						Cancelled = cancelled,
						Error = error
					};
					m_parent.DownloadUpdateCompleted(m_parent, e);
				}
			}

			public void OnUpdateFound(IUpdateStrategy strategy, Version version, DateTime postedDate, long fileSize)
			{
				LogWriter.writeDebugMessageToLog($"UpdateFound: [{strategy}] version:{version} date:{postedDate} size:{fileSize}", "AutoUpdater");
				if (m_parent.UpdateFound != null)
				{
					UpdateFoundEventArgs e = new UpdateFoundEventArgs
					{
						Version = version,
						PostedDate = postedDate,
						FileSize = fileSize
					};
					m_parent.UpdateFound(m_parent, e);
				}
			}

			public void OnUpdateStarted(IUpdateStrategy strategy)
			{
				LogWriter.writeDebugMessageToLog($"UpdateStarted: [{strategy}]", "AutoUpdater");
				if (m_parent.UpdateStarted != null)
				{
					m_parent.UpdateStarted(m_parent, new UpdateStartedEventArgs());
				}
			}

			public void OnUpdateStarting(IUpdateStrategy strategy)
			{
				LogWriter.writeDebugMessageToLog($"UpdateStarting: [{strategy}]", "AutoUpdater");
				if (m_parent.UpdateStarting != null)
				{
					m_parent.UpdateStarting(m_parent, new UpdateStartingEventArgs());
				}
			}
		}

		/// <summary>
		/// Installer strategy for the service process; its update location comes from
		/// GetUpdateLocationFromCloud.
		/// </summary>
		private class InstallerUpdateForServiceStrategy : InstallerUpdateStrategyBase
		{
			public InstallerUpdateForServiceStrategy(CancellationToken cancelToken)
				: base(cancelToken, GetUpdateLocationFromCloud)
			{
			}
		}

		/// <summary>
		/// Installer strategy for the UI process; its update location comes from
		/// GetUpdateLocationFromProxy.
		/// </summary>
		private class InstallerUpdateForUIStrategy : InstallerUpdateStrategyBase
		{
			public InstallerUpdateForUIStrategy(CancellationToken cancelToken)
				: base(cancelToken, GetUpdateLocationFromProxy)
			{
			}
		}

		/// <summary>
		/// Implements checking against an XML manifest, a BITS download of "&lt;version&gt;.exe"
		/// into a temp folder, signature checks and a silent installer launch. Two counters feed
		/// IsBusy, and m_bitsLock serialises all use of the BITS manager and job.
		/// </summary>
		private class InstallerUpdateStrategyBase : IUpdateStrategy
		{
			/// <summary>
			/// Display name used to find this strategy's BITS jobs again, including ones left over
			/// from an earlier process.
			/// </summary>
			private const string DOWNLOAD_JOB_DISPLAY_NAME = "Download auto-update package for ZENMEZO";

			private const string MANIFEST_FILENAME = "Director.Xml";

			private readonly CancellationToken m_cancelToken;

			private readonly Func<string> m_getUpdateLocation;

			private readonly object m_bitsLock = new object();

			private EventProvider m_eventProvider;

			/// <summary>
			/// Raised for the length of each check and lowered in its finally block, so IsBusy
			/// stays true while a check runs.
			/// </summary>
			private int m_checkUpdateCount;

			/// <summary>
			/// Holds 1 while the download job is active and 0 once it ends or stops; the polling
			/// loops stop when it reads 0.
			/// </summary>
			private int m_downloadUpdateCount;

			/// <summary>
			/// Cached local installer path; null means it must be worked out again from
			/// m_foundVersion.
			/// </summary>
			private string m_updateFileLocalPath;

			private Version m_foundVersion;

			private TaskCompletionSource<bool> m_downloadUpdateAsyncDone;

			/// <summary>
			/// One-shot timer that re-arms itself from ScheduleCheckDownloadJobProgress; only the
			/// async download uses it.
			/// </summary>
			private Timer m_downloadProgressCheckTimer;

			private BitsManager m_bitsManager;

			private BitsJob m_downloadUpdateJob;

			public Version FoundVersion => m_foundVersion;

			public bool IsBusy
			{
				get
				{
					if (m_checkUpdateCount <= 0)
					{
						return m_downloadUpdateCount > 0;
					}
					return true;
				}
			}

			public InstallerUpdateStrategyBase(CancellationToken cancelToken, Func<string> getUpdateLocation)
			{
				m_cancelToken = cancelToken;
				m_getUpdateLocation = getUpdateLocation;
			}

			private void ApplyUpdate(string path)
			{
				// The installer log goes into the same temp subfolder that holds the downloaded
				// installer.
				string installerLogPath = Path.Combine(Path.GetTempPath(), "ZENMEZOAutoUpdate");
				installerLogPath = Path.Combine(installerLogPath, "installer.log");
				// The arguments come from the AutoUpdate.InstallerArguments setting, whose default
				// runs the installer quietly, with no restart and a verbose log at the path above.
				ProcessStartInfo processStartInfo = new ProcessStartInfo
				{
					FileName = path,
					Arguments = Settings.GetString("AutoUpdate.InstallerArguments", "MSIRMSHUTDOWN=2 MSIDISABLERMRESTART=1 /qn /norestart /l*v \"" + installerLogPath + "\"")
				};
				LogWriter.writeDebugMessageToLog("Applying update from " + processStartInfo.FileName + " with arguments: " + processStartInfo.Arguments, "AutoUpdater");
				// Starts the installer and returns at once, without waiting for it to exit or
				// checking its exit code.
				Process.Start(processStartInfo);
			}

			/// <summary>
			/// Runs one poll of the BITS job, mapping its state to m_downloadUpdateCount and to
			/// events. The lock is re-entrant, so the completion and error handlers can call
			/// DisposeBitsManager while it is held.
			/// </summary>
			private void CheckDownloadJobProgress()
			{
				lock (m_bitsLock)
				{
					BitsJob downloadUpdateJob = m_downloadUpdateJob;
					if (downloadUpdateJob != null)
					{
						JobState state = downloadUpdateJob.State;
						LogWriter.writeDebugMessageToLog("Download job state: " + state, "AutoUpdater");
						switch (state)
						{
						case JobState.Queued:
							// A queued job is resumed on every poll and counted as active.
							downloadUpdateJob.Resume();
							Interlocked.Exchange(ref m_downloadUpdateCount, 1);
							break;
						case JobState.Connecting:
							Interlocked.Exchange(ref m_downloadUpdateCount, 1);
							m_eventProvider.OnDownloadProgressChanged(this, 0);
							break;
						case JobState.Transferring:
							{
								Interlocked.Exchange(ref m_downloadUpdateCount, 1);
								// Both counts are cast to float before dividing, so very large
								// byte counts lose precision; BytesTotal may be zero early in a
								// transfer, which is reported as 0 percent.
								double transferredFraction = (downloadUpdateJob.Progress.BytesTotal == 0) ? 0.0 : ((double)(float)downloadUpdateJob.Progress.BytesTransferred / (double)(float)downloadUpdateJob.Progress.BytesTotal);
								if (m_eventProvider != null)
								{
									m_eventProvider.OnDownloadProgressChanged(this, (int)(transferredFraction * 100.0));
								}
								break;
							}
						case JobState.Suspended:
							// When forced resume is off, a suspended job counts as finished, which
							// ends both polling loops without an error or completion event from
							// this method.
							if (!Settings.GetBool("AutoUpdate.ForceResumeIfSuspended", defaultValue: true))
							{
								Interlocked.Exchange(ref m_downloadUpdateCount, 0);
								break;
							}
							downloadUpdateJob.Resume();
							Interlocked.Exchange(ref m_downloadUpdateCount, 1);
							break;
						case JobState.Error:
							Interlocked.Exchange(ref m_downloadUpdateCount, 0);
							// The error handler cancels the job and disposes the manager, so the
							// next poll finds no job and does nothing.
							OnDownloadJobError(downloadUpdateJob, downloadUpdateJob.Error);
							break;
						case JobState.TransientError:
							Interlocked.Exchange(ref m_downloadUpdateCount, 1);
							LogWriter.writeDebugMessageToLog("Transient error: " + downloadUpdateJob.Error, "AutoUpdater");
							break;
						case JobState.Transferred:
							Interlocked.Exchange(ref m_downloadUpdateCount, 0);
							// Only this state leads to Complete(), which moves the downloaded file
							// to its local name; before that IsUpdateFileDownloaded stays false.
							OnDownloadJobCompleted(downloadUpdateJob);
							break;
						case JobState.Acknowledged:
						case JobState.Cancelled:
							Interlocked.Exchange(ref m_downloadUpdateCount, 0);
							// Acknowledged or cancelled jobs need no further polling, so the
							// manager and job reference are released.
							DisposeBitsManager();
							break;
						}
					}
				}
			}

			/// <summary>
			/// Synchronous check that loads the manifest straight from its URI. Every failure,
			/// including a bad version string in the manifest, is caught and passed to listeners as
			/// the error, and the method returns false.
			/// </summary>
			public bool CheckForUpdate()
			{
				bool result = false;
				Exception error = null;
				// Cleared before checking so that a failed or negative check leaves no version for
				// a later download.
				m_foundVersion = null;
				Interlocked.Increment(ref m_checkUpdateCount);
				try
				{
					result = CheckForUpdate(XElement.Load(GetUri(MANIFEST_FILENAME).AbsoluteUri));
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					Interlocked.Decrement(ref m_checkUpdateCount);
					if (m_eventProvider != null)
					{
						// The completion event fires on success and on failure alike, always with
						// cancelled false.
						m_eventProvider.OnCheckForUpdateCompleted(this, cancelled: false, error);
					}
				}
				return result;
			}

			/// <summary>
			/// Picks the highest "number" attribute among nodes selected by the configurable XPath.
			/// Example: versions 3.1 and 3.4 (fileSize 1024) against a current 3.2 give true with
			/// 3.4 and 1024; against a current 3.4 they give false and no UpdateFound.
			/// </summary>
			private bool CheckForUpdate(XElement root)
			{
				Version version = null;
				long fileSize = 0L;
				DateTime postedDate = DateTime.MinValue;
				XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(new NameTable());
				// Binds the prefix "u" to the manifest's default namespace, so the default
				// selector "//u:Version" matches elements in that namespace.
				xmlNamespaceManager.AddNamespace("u", root.GetDefaultNamespace().NamespaceName);
				string versionSelector = Settings.GetString("AutoUpdate.VersionSelector", "//u:Version");
				foreach (XElement item in root.XPathSelectElements(versionSelector, xmlNamespaceManager))
				{
					XAttribute numberAttribute = item.Attribute("number");
					XAttribute postDateAttribute = item.Attribute("postdate");
					XAttribute fileSizeAttribute = item.Attribute("fileSize");
					if (numberAttribute != null)
					{
						// A malformed number throws here, which ends the whole check; the calling
						// method reports it as the error.
						Version itemVersion = new Version(numberAttribute.Value);
						if (version == null || itemVersion > version)
						{
							version = itemVersion;
							if (postDateAttribute != null)
							{
								// Date and size come only from the element that currently holds
								// the highest version; a failed parse leaves DateTime.MinValue or
								// 0, because TryParse writes the default to its out argument.
								DateTime.TryParse(postDateAttribute.Value, out postedDate);
							}
							if (fileSizeAttribute != null)
							{
								long.TryParse(fileSizeAttribute.Value, out fileSize);
							}
						}
					}
				}
				bool updateFound = version != null && version > GetCurrentVersion();
				if (updateFound)
				{
					LogWriter.writeDebugMessageToLog($"Update version found: {version}", "AutoUpdater");
					m_foundVersion = version;
					// The local path is worked out again for the version this check found.
					m_updateFileLocalPath = null;
					if (m_eventProvider != null)
					{
						m_eventProvider.OnUpdateFound(this, version, postedDate, fileSize);
					}
				}
				return updateFound;
			}

			/// <summary>
			/// Same flow as CheckForUpdate, but the manifest is downloaded as a string on the web
			/// client and parsed afterwards.
			/// </summary>
			public async Task<bool> CheckForUpdateAsync()
			{
				bool result = false;
				Exception error = null;
				m_foundVersion = null;
				Interlocked.Increment(ref m_checkUpdateCount);
				try
				{
					string manifestXml = null;
					using (WebClient webClient = new WebClient())
					{
						// Runs on the thread pool because resolving the location may make a remote
						// lookup once the cached location has expired.
						Uri manifestUri = await Task.Run(() => GetUri(MANIFEST_FILENAME)).ConfigureAwait(continueOnCapturedContext: true);
						manifestXml = await webClient.DownloadStringTaskAsync(manifestUri).ConfigureAwait(continueOnCapturedContext: true);
					}
					result = CheckForUpdate(XElement.Parse(manifestXml));
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					Interlocked.Decrement(ref m_checkUpdateCount);
					if (m_eventProvider != null)
					{
						m_eventProvider.OnCheckForUpdateCompleted(this, cancelled: false, error);
					}
				}
				return result;
			}

			/// <summary>
			/// Clears the job reference with the manager, so later polls and proxy updates find no
			/// job and do nothing.
			/// </summary>
			private void DisposeBitsManager()
			{
				if (m_bitsManager != null)
				{
					lock (m_bitsLock)
					{
						m_bitsManager.Dispose();
						m_bitsManager = null;
						m_downloadUpdateJob = null;
					}
				}
			}

			/// <summary>
			/// Blocking download that starts or reuses a job and then polls until the counter drops
			/// to 0 or cancellation is seen. Its result comes from whether the local file exists,
			/// not from the job state.
			/// </summary>
			public bool DownloadUpdate()
			{
				if (m_foundVersion == null)
				{
					// Without a version found by a check there is no file to download.
					return false;
				}
				// A file already on disk is reported as a completed download, as in
				// DownloadUpdateAsync.
				if (IsUpdateFileDownloaded())
				{
					if (m_eventProvider != null)
					{
						m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: false, null);
					}
					return true;
				}
				bool cancelled = false;
				Exception error = null;
				try
				{
					StartDownloadUpdate();
					while (true)
					{
						CheckDownloadJobProgress();
						if (m_downloadUpdateCount == 0)
						{
							break;
						}
						if (m_cancelToken.IsCancellationRequested)
						{
							cancelled = true;
							break;
						}
						// The default poll interval is 60 seconds; cancellation is noticed only
						// between sleeps, so it can take up to one interval.
						Thread.Sleep(TimeSpan.FromSeconds(Settings.GetInt("AutoUpdate.DownloadProgressCheckIntervalSeconds", 60)));
					}
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					// Cancellation stops the BITS job only when AutoUpdate.CancelDownloadStopBits
					// is set; otherwise the job keeps running in the background and a later
					// download can adopt it.
					if (cancelled && Settings.GetBool("AutoUpdate.CancelDownloadStopBits", defaultValue: false))
					{
						lock (m_bitsLock)
						{
							m_downloadUpdateJob.Cancel();
						}
					}
					// Forced to 0 here so that IsBusy is false even when the loop ended by an
					// exception or by cancellation.
					Interlocked.Exchange(ref m_downloadUpdateCount, 0);
					if (m_eventProvider != null)
					{
						m_eventProvider.OnDownloadUpdateCompleted(this, cancelled, error);
					}
				}
				return IsUpdateFileDownloaded();
			}

			/// <summary>
			/// Starts or reuses the job and returns a task completed by the timer-driven polling.
			/// </summary>
			public Task<bool> DownloadUpdateAsync()
			{
				if (m_foundVersion == null)
				{
					return Task.FromResult(result: false);
				}
				if (IsUpdateFileDownloaded())
				{
					if (m_eventProvider != null)
					{
						m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: false, null);
					}
					return Task.FromResult(result: false);
				}
				// The task is completed by OnDownloadJobCompleted or OnDownloadJobError through
				// the timer chain below, or with false if cancellation stops polling first.
				m_downloadUpdateAsyncDone = new TaskCompletionSource<bool>();
				try
				{
					StartDownloadUpdate();
					ScheduleCheckDownloadJobProgress();
					return m_downloadUpdateAsyncDone.Task;
				}
				catch (Exception error)
				{
					if (m_eventProvider != null)
					{
						m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: false, error);
					}
					DisposeBitsManager();
					return Task.FromResult(result: false);
				}
			}

			/// <summary>
			/// Looks for a job with this display name whose remote file is the current version's
			/// installer, and adopts it together with its local path, which replaces the cached
			/// one.
			/// </summary>
			private void FindExistingDownloadUpdateJob()
			{
				lock (m_bitsLock)
				{
					// Jobs of all users are searched only when AutoUpdate.ShareJobBetweenUsers is
					// set; by default only the current user's jobs are searched.
					foreach (KeyValuePair<Guid, BitsJob> item in GetBitsManager().EnumJobs(Settings.GetBool("AutoUpdate.ShareJobBetweenUsers", defaultValue: false) ? JobOwner.AllUsers : JobOwner.CurrentUser))
					{
						BitsJob job = item.Value;
						if (!DOWNLOAD_JOB_DISPLAY_NAME.Equals(job.DisplayName))
						{
							continue;
						}
						IEnumerable<BitsFile> files = job.EnumFiles() ?? Enumerable.Empty<BitsFile>();
						foreach (BitsFile file in files)
						{
							if (file.RemoteName != GetDownloadPath())
							{
								LogWriter.writeDebugMessageToLog("Download job downloading " + file.RemoteName + " => " + file.LocalName, "AutoUpdater");
								continue;
							}
							LogWriter.writeDebugMessageToLog($"Found existing download job [{item.Key}] {file.RemoteName} -> {file.LocalName}", "AutoUpdater");
							m_downloadUpdateJob = job;
							m_updateFileLocalPath = file.LocalName;
							return;
						}
						// Reached only when no file of the job matched; by default such a job with
						// the same name is cancelled so it does not linger.
						if (Settings.GetBool("AutoUpdate.KillDownloadJobsWithSameName", defaultValue: true))
						{
							LogWriter.writeDebugMessageToLog("Cancelling job with same display name but not the files we want: " + item.Key, "AutoUpdater");
							job.Cancel();
						}
					}
				}
			}

			private BitsManager GetBitsManager()
			{
				if (m_bitsManager == null)
				{
					m_bitsManager = new BitsManager();
				}
				return m_bitsManager;
			}

			private string GetDownloadPath()
			{
				if (m_foundVersion == null)
				{
					return null;
				}
				return GetUri(m_foundVersion + ".exe").AbsoluteUri;
			}

			/// <summary>
			/// The path is cached after the first call, including one taken from a reused transfer
			/// job, until a check finds a version again; until a version is found it stays null.
			/// </summary>
			private string GetUpdateFileLocalPath()
			{
				// The temp folder is created each time no path is cached, which is needed before
				// BITS or a file check can use the path.
				if (m_updateFileLocalPath == null)
				{
					string updateFolder = Path.GetTempPath();
					updateFolder = Path.Combine(updateFolder, "ZENMEZOAutoUpdate");
					Directory.CreateDirectory(updateFolder);
					Version foundVersion = m_foundVersion;
					if (foundVersion != null)
					{
						m_updateFileLocalPath = Path.Combine(updateFolder, foundVersion + ".exe");
					}
				}
				return m_updateFileLocalPath;
			}

			private Uri GetUri(string relativeUri)
			{
				return new Uri(new Uri(m_getUpdateLocation()), relativeUri);
			}

			/// <summary>
			/// Runs only when the installer file exists and passes VerifyUpdate. Otherwise it logs
			/// and returns without raising any event.
			/// </summary>
			public void InstallUpdate()
			{
				string updateFileLocalPath = GetUpdateFileLocalPath();
				if (!IsUpdateFileDownloaded())
				{
					LogWriter.writeDebugMessageToLog("Download update package is missing from " + updateFileLocalPath, "AutoUpdater");
					return;
				}
				if (!VerifyUpdate(updateFileLocalPath))
				{
					LogWriter.writeDebugMessageToLog("Untrusted signature in " + updateFileLocalPath, "AutoUpdater");
					return;
				}
				LogWriter.writeDebugMessageToLog("Verified signature in " + updateFileLocalPath, "AutoUpdater");
				if (m_eventProvider != null)
				{
					m_eventProvider.OnUpdateStarting(this);
				}
				ApplyUpdate(updateFileLocalPath);
				if (m_eventProvider != null)
				{
					m_eventProvider.OnUpdateStarted(this);
				}
			}

			private bool IsUpdateFileDownloaded()
			{
				string updateFileLocalPath = GetUpdateFileLocalPath();
				if (updateFileLocalPath == null)
				{
					return false;
				}
				return File.Exists(updateFileLocalPath);
			}

			/// <summary>
			/// Called under m_bitsLock from CheckDownloadJobProgress. It stops the timer first so
			/// no further poll is scheduled, then completes the job so the file appears under its
			/// local name.
			/// </summary>
			private void OnDownloadJobCompleted(BitsJob job)
			{
				LogWriter.writeDebugMessageToLog("Completing download job " + job.DisplayName, "AutoUpdater");
				StopScheduleCheckDownloadJobProgress();
				job.Complete();
				if (m_downloadUpdateAsyncDone != null)
				{
					// Completes the async task with true; SetResult throws if the source was
					// already completed.
					m_downloadUpdateAsyncDone.SetResult(result: true);
				}
				if (m_eventProvider != null)
				{
					m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: false, null);
				}
				DisposeBitsManager();
			}

			/// <summary>
			/// Cancels the failed job and reports the BITS error to listeners wrapped in an
			/// exception.
			/// </summary>
			private void OnDownloadJobError(BitsJob job, BitsError error)
			{
				StopScheduleCheckDownloadJobProgress();
				if (m_downloadUpdateAsyncDone != null)
				{
					m_downloadUpdateAsyncDone.SetResult(result: false);
				}
				job.Cancel();
				if (m_eventProvider != null)
				{
					m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: false, new BackgroundIntelligentTransferServiceException(error));
				}
				DisposeBitsManager();
			}

			/// <summary>
			/// Polls once, then re-arms a one-shot timer while the job is active, 5 seconds by
			/// default (5 × 1000 ms). Each run replaces the previous timer, so only one timer
			/// exists at a time.
			/// </summary>
			private void ScheduleCheckDownloadJobProgress()
			{
				if (!m_cancelToken.IsCancellationRequested)
				{
					CheckDownloadJobProgress();
					// When the poll leaves the counter at 0, no timer is armed and the chain ends;
					// completion or error handling has already run inside the poll.
					if (m_downloadUpdateCount > 0)
					{
						StopScheduleCheckDownloadJobProgress();
						m_downloadProgressCheckTimer = new Timer(delegate
						{
							ScheduleCheckDownloadJobProgress();
						}, null, Settings.GetInt("AutoUpdate.DownloadAsyncProgressCheckIntervalSeconds", 5) * 1000, Timeout.Infinite);
					}
					return;
				}
				// On cancellation the BITS job is cancelled by default, unlike the blocking
				// download, where stopping BITS is off by default.
				if (Settings.GetBool("AutoUpdate.CancelDownloadAsyncStopBits", defaultValue: true))
				{
					lock (m_bitsLock)
					{
						m_downloadUpdateJob?.Cancel();
					}
				}
				Interlocked.Exchange(ref m_downloadUpdateCount, 0);
				if (m_downloadUpdateAsyncDone != null)
				{
					m_downloadUpdateAsyncDone.SetResult(result: false);
				}
				if (m_eventProvider != null)
				{
					m_eventProvider.OnDownloadUpdateCompleted(this, cancelled: true, null);
				}
				DisposeBitsManager();
			}

			public void SetEventProvider(EventProvider eventProvider)
			{
				m_eventProvider = eventProvider;
			}

			/// <summary>
			/// Reuses a matching job if one exists; otherwise it creates one, marks the download
			/// active before building it, and resumes it.
			/// </summary>
			private void StartDownloadUpdate()
			{
				FindExistingDownloadUpdateJob();
				if (m_downloadUpdateJob == null)
				{
					Interlocked.Exchange(ref m_downloadUpdateCount, 1);
					lock (m_bitsLock)
					{
						BitsJob bitsJob = GetBitsManager().CreateJob(DOWNLOAD_JOB_DISPLAY_NAME, JobType.Download);
						// The remote URL and the local path both come from m_foundVersion, so a
						// version must have been found first.
						bitsJob.AddFile(GetDownloadPath(), GetUpdateFileLocalPath());
						m_downloadUpdateJob = bitsJob;
						// Called after the job is stored, because UpdateWebProxySettings acts only
						// on m_downloadUpdateJob.
						AutoUpdater.RefreshWebProxy(this);
						// A newly created BITS job starts suspended, so it must be resumed before
						// it transfers anything.
						bitsJob.Resume();
					}
				}
			}

			/// <summary>
			/// Disables the timer before disposing it, so a pending callback does not start a new
			/// poll.
			/// </summary>
			private void StopScheduleCheckDownloadJobProgress()
			{
				if (m_downloadProgressCheckTimer != null)
				{
					m_downloadProgressCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
					m_downloadProgressCheckTimer.Dispose();
					m_downloadProgressCheckTimer = null;
				}
			}

			/// <summary>
			/// Changes only the active job's proxy settings; with no job it does nothing. Unless
			/// AutoUpdate.ManualConfigureProxy is set, the system's preconfigured proxy is always
			/// used and the arguments are ignored.
			/// </summary>
			public void UpdateWebProxySettings(string uri, string username, string password)
			{
				lock (m_bitsLock)
				{
					BitsJob downloadUpdateJob = m_downloadUpdateJob;
					if (downloadUpdateJob?.ProxySettings != null)
					{
						if (!Settings.GetBool("AutoUpdate.ManualConfigureProxy", defaultValue: false))
						{
							if (downloadUpdateJob.ProxySettings.ProxyUsage != ProxyUsage.Preconfig)
							{
								LogWriter.writeDebugMessageToLog("Changing proxy setting to preconfig", "AutoUpdater");
								downloadUpdateJob.ProxySettings.ProxyUsage = ProxyUsage.Preconfig;
								downloadUpdateJob.ProxySettings.Update();
							}
						}
						else if (!string.IsNullOrWhiteSpace(uri))
						{
							downloadUpdateJob.ProxySettings.ProxyUsage = ProxyUsage.Override;
							downloadUpdateJob.ProxySettings.ProxyList = uri;
							// Old basic proxy credentials are removed before new ones are added,
							// so a change of user name does not leave the previous credentials in
							// place.
							downloadUpdateJob.RemoveCredentials(AuthenticationTarget.Proxy, AuthenticationScheme.Basic);
							if (!string.IsNullOrEmpty(username))
							{
								BitsCredentials credentials = new BitsCredentials
								{
									AuthenticationScheme = AuthenticationScheme.Basic,
									AuthenticationTarget = AuthenticationTarget.Proxy,
									UserName = username,
									Password = password
								};
								downloadUpdateJob.AddCredentials(credentials);
							}
							downloadUpdateJob.ProxySettings.Update();
						}
						else
						{
							// With no proxy URI, the job auto-detects a proxy or uses none,
							// following AutoUpdate.AutoDetectProxy; it is updated only when the
							// mode changes.
							ProxyUsage proxyUsage = (Settings.GetBool("AutoUpdate.AutoDetectProxy", defaultValue: true) ? ProxyUsage.AutoDetect : ProxyUsage.NoProxy);
							if (downloadUpdateJob.ProxySettings.ProxyUsage != proxyUsage)
							{
								LogWriter.writeDebugMessageToLog("Changing proxy setting to " + proxyUsage, "AutoUpdater");
								downloadUpdateJob.ProxySettings.ProxyUsage = proxyUsage;
								downloadUpdateJob.ProxySettings.Update();
							}
						}
					}
				}
			}

			[DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
			private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

			/// <summary>
			/// Calls WinVerifyTrust with a WINTRUST_FILE_INFO and a WINTRUST_DATA built by hand in
			/// unmanaged memory. The sizes and offsets depend on pointer size (16 or 32 bytes for
			/// the file info), and the result is true only when the call returns 0.
			/// </summary>
			private static bool IsFileSignatureIntact(string path)
			{
				bool is64 = IntPtr.Size == 8;
				int fileInfoSize = IntPtr.Size * 4;
				int trustDataSize = is64 ? 88 : 52;
				IntPtr filePath = Marshal.StringToHGlobalUni(path);
				IntPtr fileInfo = Marshal.AllocHGlobal(fileInfoSize);
				IntPtr trustData = Marshal.AllocHGlobal(trustDataSize);
				try
				{
					// Both blocks are zeroed first, so every field not written below stays 0.
					Marshal.Copy(new byte[fileInfoSize], 0, fileInfo, fileInfoSize);
					Marshal.Copy(new byte[trustDataSize], 0, trustData, trustDataSize);
					Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
					// The file path pointer goes right after the size field, padded to pointer
					// alignment, i.e. offset 4 on 32-bit and 8 on 64-bit.
					Marshal.WriteIntPtr(fileInfo, IntPtr.Size, filePath);
					Marshal.WriteInt32(trustData, 0, trustDataSize);
					Marshal.WriteInt32(trustData, is64 ? 24 : 12, 2); // WTD_UI_NONE
					Marshal.WriteInt32(trustData, is64 ? 32 : 20, 1); // WTD_CHOICE_FILE
					Marshal.WriteIntPtr(trustData, is64 ? 40 : 24, fileInfo);
					// WINTRUST_ACTION_GENERIC_VERIFY_V2
					return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE"), trustData) == 0;
				}
				finally
				{
					// Freed in the finally block, so the unmanaged blocks are released even when
					// the call throws.
					Marshal.FreeHGlobal(trustData);
					Marshal.FreeHGlobal(fileInfo);
					Marshal.FreeHGlobal(filePath);
				}
			}

			/// <summary>
			/// Accepts the installer only when the Authenticode check passes, the signer subject
			/// starts with "CN=ZENMEZO," and the chain builds with online revocation checks; any
			/// other outcome returns false.
			/// </summary>
			private bool VerifyUpdate(string path)
			{
				bool result = false;
				try
				{
					if (!IsFileSignatureIntact(path))
					{
						LogWriter.writeDebugMessageToLog("Invalid Authenticode signature in " + path, "AutoUpdater");
						return false;
					}
					// Reads the signer certificate embedded in the file; a file without one throws
					// CryptographicException, which is caught below and gives false.
					X509Certificate2 x509Certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
					if (x509Certificate.Subject.StartsWith("CN=ZENMEZO,"))
					{
						X509Chain x509Chain = new X509Chain();
						// Revocation is checked online for every certificate except the root, with
						// up to one minute allowed for each URL retrieval.
						x509Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
						x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
						x509Chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromMinutes(1.0);
						x509Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
						result = x509Chain.Build(x509Certificate);
					}
					else
					{
						LogWriter.writeDebugMessageToLog($"Unexpected signature in {path}: {x509Certificate.Subject}", "AutoUpdater");
					}
				}
				catch (CryptographicException ex)
				{
					LogWriter.writeDebugMessageToLog($"Failed to verify signature in {path}: {ex}", "AutoUpdater");
				}
				return result;
			}
		}

		/// <summary>
		/// Data for UpdateFound listeners; FileSize is 0 when the source did not give a usable
		/// size.
		/// </summary>
		public class UpdateFoundEventArgs : EventArgs
		{
			public long FileSize { get; set; }

			public DateTime PostedDate { get; set; }

			public Version Version { get; set; }
		}

		public class UpdateStartedEventArgs : EventArgs
		{
		}

		public class UpdateStartingEventArgs : EventArgs
		{
		}

		/// <summary>
		/// Common contract for both strategy families; AutoUpdater uses only these members.
		/// </summary>
		private interface IUpdateStrategy
		{
			Version FoundVersion { get; }

			bool IsBusy { get; }

			bool CheckForUpdate();

			Task<bool> CheckForUpdateAsync();

			bool DownloadUpdate();

			Task<bool> DownloadUpdateAsync();

			void InstallUpdate();

			void SetEventProvider(EventProvider eventProvider);

			void UpdateWebProxySettings(string uri, string username, string password);
		}

		/// <summary>
		/// Sent as the "Brand" parameter of the location lookup and searched for, ignoring case, in
		/// the update's custom data.
		/// </summary>
		private const string BRAND = "RalviDex";

		/// <summary>
		/// Process-wide instance; whichever of Create and GetForProxyUI runs first decides its
		/// strategy.
		/// </summary>
		private static AutoUpdater m_singleton;

		private readonly CancellationTokenSource m_cancellationTokenSource;

		private readonly IUpdateStrategy m_strategy;

		private readonly EventProvider m_eventProvider;

		/// <summary>
		/// Built once by GetUpdateLocationParameters and reused for every lookup.
		/// </summary>
		private static Dictionary<string, string> s_getUpdateLocationParameters;

		/// <summary>
		/// The last resolved location with its UTC time; it is kept after expiry and replaced only
		/// by a new non-null lookup result.
		/// </summary>
		private static Tuple<string, DateTime> s_cachedUpdateLocation;

		private static Version s_currentVersion;

		public Version CurrentVersion => GetCurrentVersion();

		public bool IsBusy => m_strategy.IsBusy;

		public Version LatestVersion => m_strategy.FoundVersion;

		/// <summary>
		/// Reads only the cached value, expired or not, and never triggers a lookup or renews the
		/// cache; it is null until a strategy has resolved a location.
		/// </summary>
		public string UpdateLocation => GetUpdateLocation(() => null) ?? ((s_cachedUpdateLocation != null) ? s_cachedUpdateLocation.Item1 : null);

		public event EventHandler<CompletedEventArgs> CheckForUpdateCompleted;

		public event EventHandler<CompletedEventArgs> DownloadUpdateCompleted;

		public event EventHandler<DownloadProgressEventArgs> DownloadUpdateProgressChanged;

		public event EventHandler<UpdateFoundEventArgs> UpdateFound;

		public event EventHandler<UpdateStartedEventArgs> UpdateStarted;

		public event EventHandler<UpdateStartingEventArgs> UpdateStarting;

		/// <summary>
		/// Hands the strategy its EventProvider before the instance is returned, so callbacks from
		/// the first operation reach this AutoUpdater's events.
		/// </summary>
		private AutoUpdater(CancellationTokenSource cancelTokenSource, IUpdateStrategy strategy)
		{
			m_eventProvider = new EventProvider(this);
			m_cancellationTokenSource = cancelTokenSource;
			m_strategy = strategy;
			strategy.SetEventProvider(m_eventProvider);
		}

		public void ApplyUpdate()
		{
			m_strategy.InstallUpdate();
		}

		/// <summary>
		/// Cancels the source whose token the strategy holds: controller-based strategies cancel
		/// the controller at once, and installer strategies notice it at their next poll.
		/// </summary>
		public void CancelAsync()
		{
			m_cancellationTokenSource.Cancel();
		}

		public Task CheckForUpdateAsync()
		{
			return m_strategy.CheckForUpdateAsync();
		}

		/// <summary>
		/// For the service process: its cancellation source is linked to the caller's token, so
		/// cancelling either one stops the updater. If an instance already exists, that instance is
		/// returned and the token is ignored.
		/// </summary>
		public static AutoUpdater Create(CancellationToken cancelToken)
		{
			if (m_singleton == null)
			{
				CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancelToken);
				AutoUpdater updater = (UseStrategyV2() ? new AutoUpdater(cancellationTokenSource, new InstallerUpdateForServiceStrategy(cancellationTokenSource.Token)) : new AutoUpdater(cancellationTokenSource, new AppLifeUpdateForServiceStrategy(cancellationTokenSource.Token)));
				// If two threads race, only the first instance is stored and both callers get that
				// one.
				Interlocked.CompareExchange(ref m_singleton, updater, null);
			}
			return m_singleton;
		}

		public Task DownloadUpdateAsync()
		{
			return m_strategy.DownloadUpdateAsync();
		}

		private static Version GetCurrentVersion()
		{
			if (s_currentVersion == null)
			{
				// Taken from the entry assembly once and cached; later calls return the cached
				// value.
				s_currentVersion = Assembly.GetEntryAssembly().GetName().Version;
			}
			return s_currentVersion;
		}

		/// <summary>
		/// For the UI process: the same lazy singleton as Create, but with its own cancellation
		/// source that only CancelAsync can cancel.
		/// </summary>
		public static AutoUpdater GetForProxyUI()
		{
			if (m_singleton == null)
			{
				CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
				AutoUpdater updater = (UseStrategyV2() ? new AutoUpdater(cancellationTokenSource, new InstallerUpdateForUIStrategy(cancellationTokenSource.Token)) : new AutoUpdater(cancellationTokenSource, new AppLifeUpdateForProxyUIStrategy(cancellationTokenSource.Token)));
				Interlocked.CompareExchange(ref m_singleton, updater, null);
			}
			return m_singleton;
		}

		/// <summary>
		/// Order of precedence: a non-empty configured default location, then the cached location
		/// while it is younger than the TTL, then a fresh lookup. Example: with the default TTL of
		/// 28,800 seconds (8 hours), a location cached 3 hours ago is reused and one cached 9 hours
		/// ago is looked up again.
		/// </summary>
		private static string GetUpdateLocation(Func<string> getUpdateLocation)
		{
			string updateLocation = Settings.DefaultAutoUpdateLocation;
			if (!string.IsNullOrEmpty(updateLocation))
			{
				return updateLocation;
			}
			if (s_cachedUpdateLocation != null && DateTime.UtcNow - s_cachedUpdateLocation.Item2 < TimeSpan.FromSeconds(Settings.GetInt("AutoUpdate.UpdateLocationCacheTTLSeconds", 28800)))
			{
				return s_cachedUpdateLocation.Item1;
			}
			updateLocation = getUpdateLocation();
			// A null lookup result leaves the old cache in place, but this call still returns
			// null.
			if (updateLocation != null)
			{
				s_cachedUpdateLocation = Tuple.Create(updateLocation, DateTime.UtcNow);
			}
			return updateLocation;
		}

		private static string GetUpdateLocationFromCloud()
		{
			LogWriter.writeDebugMessageToLog("GetUpdateLocationFromCloud", "AutoUpdater");
			// The remote lookup runs only when neither the configured default nor a fresh cache
			// entry applies.
			return GetUpdateLocation(delegate
			{
				return new ValnotixWebRequest(true).GetSoftwareUpdateLocation(GetUpdateLocationParameters());
			});
		}

		private static string GetUpdateLocationFromProxy()
		{
			LogWriter.writeDebugMessageToLog("GetUpdateLocationFromProxy", "AutoUpdater");
			return GetUpdateLocation(delegate
			{
				return new ValnotixWebRequest(true).GetSoftwareUpdateLocation(GetUpdateLocationParameters());
			});
		}

		/// <summary>
		/// Example: a 64-bit process sends x64=true and Brand; a 32-bit process sends only Brand.
		/// </summary>
		private static Dictionary<string, string> GetUpdateLocationParameters()
		{
			if (s_getUpdateLocationParameters != null)
			{
				return s_getUpdateLocationParameters;
			}
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			if (IntPtr.Size == 8)
			{
				parameters.Add("x64", "true");
			}
			parameters.Add("Brand", BRAND);
			// If two threads race, only the first dictionary is stored, and both return the stored
			// one.
			Interlocked.CompareExchange(ref s_getUpdateLocationParameters, parameters, null);
			return s_getUpdateLocationParameters;
		}

		/// <summary>
		/// Pushes current proxy settings into the singleton's strategy; does nothing if no
		/// singleton exists, and logs any failure instead of throwing.
		/// </summary>
		public static void RefreshWebProxy()
		{
			try
			{
				RefreshWebProxy(m_singleton?.m_strategy);
			}
			catch (Exception ex)
			{
				LogWriter.writemessageToLog($"Failed to get auto update controller: {ex}", "AutoUpdater");
			}
		}

		private static void RefreshWebProxy(IUpdateStrategy strategy)
		{
			if (strategy != null)
			{
				// Passes two callbacks: one that applies explicit proxy settings, and a fallback
				// that passes nulls, which selects each strategy's no-explicit-proxy branch.
				Settings.RefreshWebProxySettings(strategy.UpdateWebProxySettings, delegate
				{
					strategy.UpdateWebProxySettings(null, null, null);
				}, null);
			}
		}

		/// <summary>
		/// Blocking check, download and install in one call, stopping after any step that returns
		/// false or once cancellation is requested; every exception is logged rather than thrown.
		/// </summary>
		public void Update()
		{
			IUpdateStrategy strategy = m_strategy;
			try
			{
				if (strategy.CheckForUpdate() && !m_cancellationTokenSource.IsCancellationRequested && strategy.DownloadUpdate() && !m_cancellationTokenSource.IsCancellationRequested)
				{
					strategy.InstallUpdate();
					// After launching the installer, the calling thread is held for 30 seconds
					// before returning.
					Thread.Sleep(TimeSpan.FromSeconds(30.0));
				}
			}
			catch (Exception ex)
			{
				LogWriter.writemessageToLog($"Failed to update by {strategy}. Error: {ex}", "AutoUpdater");
			}
		}

		/// <summary>
		/// The installer strategies are chosen when the AutoUpdate.Version setting is above 1, or
		/// when creating the MD5 provider throws InvalidOperationException; otherwise the
		/// controller-based strategies are used.
		/// </summary>
		private static bool UseStrategyV2()
		{
			if (Settings.GetInt("AutoUpdate.Version", 0) > 1)
			{
				return true;
			}
			try
			{
				new MD5CryptoServiceProvider().Initialize();
				return false;
			}
			catch (InvalidOperationException)
			{
				LogWriter.writemessageToLog("MD5 is not supported. Forcing AutoUpdate v2.", "AutoUpdater");
				return true;
			}
		}
	}
}
