/*
 * A launcher window that keeps a three-line settings file under the user's application-data
 * folder, compares a version text fetched from the web with a version file in the install folder,
 * and uses one button either to download and unpack the game or to start it. The constructor must
 * load Settings through CheckForFolder before CheckForUpdate reads the install folder from it. The
 * state field ties everything together: a click on the game button goes to DownloadGame, the
 * download runs asynchronously, and GameDownloaded unpacks it and calls CheckForUpdate to set the
 * state again. While the state is loading, closing the window and changing the folder are refused.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;

namespace RungunLauncher
{
    /// <summary>
    /// GameButton_Click acts only in playable or downloadable; loading also makes OnClose cancel
    /// the window closing.
    /// </summary>
    enum LauncherState
    {
        playable, downloadable, loading
    }
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private LauncherState state; //0-playable, 1-downloadable, 2-loading

        private string Version = "0.1";
        private string BuildDate = "31.07.2022";

        private string appDataPath = "";
        /// <summary>
        /// Written with WriteAllLines and read back by line index, so the line order is the index
        /// order, e.g. "1024x576", the install folder, "Close at launch".
        /// </summary>
        private string[] Settings; //0-Resolution, 1-Install Location, 2-Close at Start

        /// <summary>
        /// The constructor turns this off only when the stored third line is exactly "Keep open";
        /// any other text keeps closing on launch.
        /// </summary>
        private bool closeAtLaunch = true;

        public MainWindow()
        {
            InitializeComponent();
            VersionLabel.Content = "Launcher-Version " + Version;
            NewsBrowser.Navigate("https://updates.example/rungunupdates.html");

            // This stays loading until CheckForUpdate picks playable or downloadable.
            state = LauncherState.loading;

            // CheckForUpdate reads Settings[1], so the settings must be loaded or created first.
            CheckForFolder();
            CheckForUpdate();

            if (Settings[2] == "Keep open")
            {
                closeAtLaunch = false;
                CloseLuancherButton.Content = "X Launcher bei Spielstart schließen";
            }
        }

        void CheckForUpdate()
        {
            // The whole response body is taken as the version text.
            const string OnlineVersion = "https://drive.google.com/uc?export=download&id=VERSION_FILE_ID";

            string version;
            try
            {
                using (WebClient client = new WebClient())
                using (Stream stream = client.OpenRead(OnlineVersion))
                using (StreamReader reader = new StreamReader(stream))
                {
                    version = reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                //offline: an installed game stays playable
                version = File.Exists(Path.Combine(Settings[1], "RungunGameVersion.txt")) ? GetGameVersion() : "Server nicht erreichbar";
            }

            InstalledVersionLabel.Content = "Installierte Spieleversion: " + GetGameVersion();

            // The comparison is an exact string match, so any difference counts, e.g. remote "0.3"
            // against local "0.2", or one trailing newline.
            if (version != GetGameVersion())
            {
                GameButton.Content = "Neue Spieleversion: " + version;
                state = LauncherState.downloadable;
            }
            else
            {
                GameButton.Content = "Spielen";
                state = LauncherState.playable;
            }
        }

        void DownloadGame()
        {
            GameButton.Content = "Bereite Installation vor...";
            state = LauncherState.loading;

            //remove all files from download location
            DirectoryInfo cleandir = new DirectoryInfo(Settings[1]);
            // Everything in the install folder is deleted, which is why SetGameDirectory puts the
            // game in its own "RungunGameFiles" subfolder.
            foreach (FileInfo file in cleandir.GetFiles()) file.Delete();
            foreach (DirectoryInfo subDirectory in cleandir.GetDirectories()) subDirectory.Delete(true);

            GameButton.Visibility = Visibility.Hidden;

            //Download vorbereiten
            string link;
            try
            {
                using (WebClient client = new WebClient())
                using (Stream stream = client.OpenRead("https://drive.google.com/uc?export=download&id=DOWNLOAD_LINK_FILE_ID"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The response is not the game but the address of the archive, used for the
                    // download below.
                    link = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                MessageBox.Show("Download fehlgeschlagen: " + ex.Message);
                GameButton.Visibility = Visibility.Visible;
                // Running the check again clears the loading state, so the button works again.
                CheckForUpdate();
                return;
            }

            DownloadProgressBar.Visibility = Visibility.Visible;
            using (var downloadclient = new WebClient())
            {
                downloadclient.DownloadProgressChanged += GameProgressChanged;
                downloadclient.DownloadFileCompleted += GameDownloaded;
                // The call returns at once, and progress and completion arrive later as events.
                // Until GameDownloaded runs, the state stays loading.
                downloadclient.DownloadFileAsync(new Uri(link), Path.Combine(Settings[1], "DownloadedGameFiles.zip"));
            }
        }

        /// <summary>
        /// On an error only a message is shown and nothing is unpacked. The archive is deleted in
        /// both cases, and CheckForUpdate then sets the state from whatever version file is now in
        /// the folder.
        /// </summary>
        private void GameDownloaded(object sender, AsyncCompletedEventArgs e)
        {
            DownloadProgressBar.Visibility = Visibility.Hidden;
            GameButton.Content = "Entpacke...";
            GameButton.Visibility = Visibility.Visible;

            if (e.Error != null) MessageBox.Show("Download fehlgeschlagen: " + e.Error.Message);
            else ZipFile.ExtractToDirectory(Path.Combine(Settings[1], "DownloadedGameFiles.zip"), Settings[1]);
            File.Delete(Path.Combine(Settings[1], "DownloadedGameFiles.zip"));

            //recheck
            CheckForUpdate();
        }

        private void GameProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The progress percentage (0 to 100) goes straight into the bar.
            DownloadProgressBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// On first run it writes the default settings. On later runs it reads them and applies the
        /// stored size, e.g. "1024x576" split at 'x' gives width 1024 and height 576.
        /// </summary>
        void CheckForFolder()
        {
            appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zallavik");
            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            if (!File.Exists(Path.Combine(appDataPath, "RungunLauncherSettings.txt")))
            {
                Settings = new string[3];

                Settings[0] = "1024x576";
                Settings[2] = "Close at launch";

                SetGameDirectory();

                File.WriteAllLines(Path.Combine(appDataPath, "RungunLauncherSettings.txt"), Settings);
            }
            else
            {
                Settings = File.ReadAllLines(Path.Combine(appDataPath, "RungunLauncherSettings.txt"));

                Application.Current.MainWindow.Width = Int32.Parse(Settings[0].Split('x')[0]);
                Application.Current.MainWindow.Height = Int32.Parse(Settings[0].Split('x')[1]);

                // A new folder chosen here is only held in memory until OnClose or the directory
                // button saves the settings.
                if (!Directory.Exists(Settings[1])) //invalid directory
                {
                    SetGameDirectory();
                }
            }
        }

        /// <summary>
        /// With OK, a "RungunGameFiles" subfolder is created inside the chosen folder and used. On
        /// cancel the current folder is kept, unless it is blank; then a subfolder of the user's
        /// Documents folder is used.
        /// </summary>
        void SetGameDirectory()
        {
            var folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog1.Description = "Installationsordner festlegen...\nHinweis: Erstelle am besten einen eigenen Ordner nur für das Spiel.";
            var result = folderBrowserDialog1.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                //create directory and set it as the game folder
                Directory.CreateDirectory(Path.Combine(folderBrowserDialog1.SelectedPath, "RungunGameFiles"));
                Settings[1] = Path.Combine(folderBrowserDialog1.SelectedPath, "RungunGameFiles");
            }
            else if (string.IsNullOrWhiteSpace(Settings[1]))
            {
                string directory = Path.Combine(Environment.GetFolderPath(
                                Environment.SpecialFolder.Personal), "RungunGameFiles");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                Settings[1] = directory;
            }
        }

        /// <summary>
        /// The file text is returned as it is. The fixed message serves as the not-installed marker
        /// that CheckForUpdate compares against.
        /// </summary>
        string GetGameVersion()
        {
            if (File.Exists(Path.Combine(Settings[1], "RungunGameVersion.txt")))
                return File.ReadAllText(Path.Combine(Settings[1], "RungunGameVersion.txt"));
            else
            return "Keine Spieleversion gefunden!";
        }

        void OnClose(object sender, CancelEventArgs e)
        {
            // Closing is refused during a download or unpack.
            if (state == LauncherState.loading)
            {
                e.Cancel = true;
                return;
            }
            // The size is cut to whole numbers, e.g. 1024.6 by 576 is saved as "1024x576".
            Settings[0] = (int)Width + "x" + (int)Height;
            if (closeAtLaunch) Settings[2] = "Close at launch";
            else Settings[2] = "Keep open";
            File.WriteAllLines(Path.Combine(appDataPath, "RungunLauncherSettings.txt"), Settings);
        }

        private void InfoButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Rungun-Launcher-Version " + Version + "\nBuild vom " + BuildDate + "\nWebseite: www.launcher-site.example");
        }

        private void ClickDirectoryButton(object sender, RoutedEventArgs e)
        {
            // The folder must not change while a download is writing into it.
            if (state == LauncherState.loading) return;

            SetGameDirectory();
            // The new folder is saved at once, and CheckForUpdate then judges the version in that
            // folder.
            File.WriteAllLines(Path.Combine(appDataPath, "RungunLauncherSettings.txt"), Settings);
            CheckForUpdate();
        }

        private void GameButton_Click(object sender, RoutedEventArgs e)
        {
            if (state == LauncherState.downloadable)
            {
                DownloadGame();
            }
            else if (state == LauncherState.playable)
            {
                // The game executable is expected directly inside the install folder.
                Process.Start(Path.Combine(Settings[1], "Rungun.exe"));
                if (closeAtLaunch) Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// This only flips the flag and its label (✓ closes, X keeps open). OnClose writes the
        /// value to the settings file.
        /// </summary>
        private void CloseLuancherButton_Click(object sender, RoutedEventArgs e)
        {
            if (closeAtLaunch)
            {
                CloseLuancherButton.Content = "X Launcher bei Spielstart schließen";
                closeAtLaunch = false;
            }
            else
            {
                CloseLuancherButton.Content = "✓ Launcher bei Spielstart schließen";
                closeAtLaunch = true;
            }
                
        }
    }
}
