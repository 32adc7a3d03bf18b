// Stand-in for the Kjs.AppLife.Update.Controller package (an application update engine), which no
// registry here serves. Only the members AutoUpdater calls. It reads the manifest Director.Xml at
// UpdateLocation (Version elements with the attributes number, postdate, fileSize and customData),
// compares each version with the host assembly's version, downloads the package {version}.exe from
// beside the manifest, and applying the update starts that package. The asynchronous calls raise
// their events on the caller's synchronization context, as WebClient does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace Kjs.AppLife.Update.Controller
{
    [Flags]
    public enum ApplyUpdateOptions
    {
        None = 0,
        AutoClose = 1,
        NoUpdateWindow = 2,
    }

    public enum UpdateElevationType
    {
        Preferred,
    }

    public enum UpdateStartingResponse
    {
        Continue,
        PauseUpdateUntilNextCheckpoint,
    }

    public class UpdateInformation
    {
        public Version Version { get; internal set; }
        public DateTime PostedDate { get; internal set; }
        public long FileSize { get; internal set; }
        public string CustomData { get; internal set; }
    }

    public class UpdateFoundEventArgs : EventArgs
    {
        public UpdateInformation SelectedUpdate { get; internal set; }
    }

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly bool m_result;

        public CheckForUpdateCompletedEventArgs(bool result, Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
            m_result = result;
        }

        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return m_result;
            }
        }
    }

    public class DownloadUpdateProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public DownloadUpdateProgressChangedEventArgs(int progressPercentage)
            : base(progressPercentage, null)
        {
        }
    }

    public class UpdateStartingEventArgs : EventArgs
    {
        public bool IsInitiatingController { get; internal set; }
        public UpdateStartingResponse Response { get; set; }
    }

    public class UpdateController : IDisposable
    {
        private const string MANIFEST_FILENAME = "Director.Xml";

        private WebClient m_webClient;
        private string m_packagePath;

        public Guid ApplicationId { get; set; }
        public string PublicKeyToken { get; set; }
        public string UpdateLocation { get; set; }
        public UpdateElevationType ElevationType { get; set; }
        public bool AutoDetectProxy { get; set; }
        public Uri ProxyAddress { get; set; }
        public bool ProxyUseDefaultCredentials { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }

        /// <summary>
        /// The stand-in always compares with the host (entry) assembly's version.
        /// </summary>
        public bool UseHostAssemblyVersion { get; set; }

        public Version Version => Assembly.GetEntryAssembly().GetName().Version;

        public IList<UpdateInformation> AvailableUpdates { get; private set; } = new List<UpdateInformation>();

        public UpdateInformation CurrentUpdate => AvailableUpdates.FirstOrDefault();

        public bool IsBusy => m_webClient != null && m_webClient.IsBusy;

        public event EventHandler<CheckForUpdateCompletedEventArgs> CheckForUpdateCompleted;
        public event EventHandler<UpdateFoundEventArgs> UpdateFound;
        public event EventHandler<DownloadUpdateProgressChangedEventArgs> DownloadUpdateProgressChanged;
        public event AsyncCompletedEventHandler DownloadUpdateCompleted;
        public event EventHandler<UpdateStartingEventArgs> UpdateStarting;

        public bool CheckForUpdate()
        {
            return ReadManifest(CreateWebClient().DownloadString(GetUri(MANIFEST_FILENAME)));
        }

        public void CheckForUpdateAsync()
        {
            WebClient webClient = CreateWebClient();
            webClient.DownloadStringCompleted += (sender, e) =>
            {
                bool found = false;
                Exception error = e.Error;
                if (error == null && !e.Cancelled)
                {
                    try
                    {
                        found = ReadManifest(e.Result);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                }
                CheckForUpdateCompleted?.Invoke(this, new CheckForUpdateCompletedEventArgs(found, error, e.Cancelled));
            };
            webClient.DownloadStringAsync(GetUri(MANIFEST_FILENAME));
        }

        public void DownloadUpdate()
        {
            CreateWebClient().DownloadFile(GetPackageUri(), GetPackagePath());
            m_packagePath = GetPackagePath();
        }

        public void DownloadUpdateAsync()
        {
            Uri packageUri = GetPackageUri();
            string packagePath = GetPackagePath();
            WebClient webClient = CreateWebClient();
            webClient.DownloadProgressChanged += (sender, e) => DownloadUpdateProgressChanged?.Invoke(this, new DownloadUpdateProgressChangedEventArgs(e.ProgressPercentage));
            webClient.DownloadFileCompleted += (sender, e) =>
            {
                if (e.Error == null && !e.Cancelled)
                {
                    m_packagePath = packagePath;
                }
                DownloadUpdateCompleted?.Invoke(this, e);
            };
            webClient.DownloadFileAsync(packageUri, packagePath);
        }

        public void CancelAsync()
        {
            m_webClient?.CancelAsync();
        }

        /// <summary>
        /// Starts the downloaded package; false when no package has been downloaded.
        /// </summary>
        public bool ApplyUpdate(ApplyUpdateOptions options)
        {
            if (m_packagePath == null || !File.Exists(m_packagePath))
            {
                return false;
            }
            UpdateStarting?.Invoke(this, new UpdateStartingEventArgs { IsInitiatingController = true });
            Process.Start(new ProcessStartInfo(m_packagePath) { UseShellExecute = false });
            return true;
        }

        public void Dispose()
        {
            m_webClient?.Dispose();
        }

        private bool ReadManifest(string manifest)
        {
            Version current = Version;
            AvailableUpdates = XElement.Parse(manifest).Descendants()
                .Where(e => e.Name.LocalName == "Version" && e.Attribute("number") != null)
                .Select(e => new UpdateInformation
                {
                    Version = new Version(e.Attribute("number").Value),
                    PostedDate = e.Attribute("postdate") == null ? DateTime.MinValue : DateTime.Parse(e.Attribute("postdate").Value, CultureInfo.InvariantCulture),
                    FileSize = e.Attribute("fileSize") == null ? 0L : long.Parse(e.Attribute("fileSize").Value, CultureInfo.InvariantCulture),
                    CustomData = (string)e.Attribute("customData"),
                })
                .Where(u => u.Version > current)
                .OrderByDescending(u => u.Version)
                .ToList();
            if (CurrentUpdate != null)
            {
                UpdateFound?.Invoke(this, new UpdateFoundEventArgs { SelectedUpdate = CurrentUpdate });
            }
            return CurrentUpdate != null;
        }

        private WebClient CreateWebClient()
        {
            m_webClient?.Dispose();
            m_webClient = new WebClient();
            if (ProxyAddress != null)
            {
                m_webClient.Proxy = new WebProxy(ProxyAddress)
                {
                    UseDefaultCredentials = ProxyUseDefaultCredentials,
                    Credentials = ProxyUseDefaultCredentials ? CredentialCache.DefaultCredentials : new NetworkCredential(ProxyUserName, ProxyPassword),
                };
            }
            else if (!AutoDetectProxy)
            {
                m_webClient.Proxy = null;
            }
            return m_webClient;
        }

        private Uri GetUri(string relativeUri)
        {
            return new Uri(new Uri(UpdateLocation), relativeUri);
        }

        private Uri GetPackageUri()
        {
            if (CurrentUpdate == null)
            {
                throw new InvalidOperationException("No update has been found to download.");
            }
            return GetUri(CurrentUpdate.Version + ".exe");
        }

        private string GetPackagePath()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AppLifeUpdate", ApplicationId.ToString());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, CurrentUpdate.Version + ".exe");
        }
    }
}
