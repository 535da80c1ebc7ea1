using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.IO.Compression;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Reflection;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using COM; 
using HTTP_Server;
using MessageBox = System.Windows.Forms.MessageBox;

namespace QRSSB_Launcher
{
    public partial class MainWindow : Window
    {
        
        private const string updateZipURL = "https://qrssb-updates.example/qrssb/download/qrssb.zip";
        private volatile string path; // Path where the .exe is
        private volatile string Port;
        private volatile string DownloadUrl;
        private volatile string URL = ""; // QRSSB URL, kept for later clicks on Start


        /// <summary>
        /// Creates an empty file with a given filename
        /// </summary>
        /// <param name="filename"> The file to be created </param>
        public static void CreateEmptyFile(string filename)
        {
            // File.Create truncates an existing file; disposing releases the open handle at once.
            File.Create(filename).Dispose();
        }

        private static bool IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
       
        private bool startet=false;//Startbutton klicked?
        private bool online = false;//Device online?

        public MainWindow()
        {
            // The current process is always counted, so more than one match means another copy is
            // already open. The unelevated copy that restarted this one passes its PID as an
            // argument and is excluded.
            bool alreadyRunning = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Count(p => !Environment.GetCommandLineArgs().Contains(p.Id.ToString())) > 1;//the copy that restarted this one as admin is not counted
            if(alreadyRunning)//start Browser with the same URL
            {
                String[] browserTask=File.ReadAllLines("task.tsk");//read saved task (URL and Browsername)
                // The elevated instance empties task.tsk on startup, so fewer than two lines means
                // Start was never clicked in it.
                if (browserTask.Length < 2)//Start not clicked yet: no task to reopen
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                URL = browserTask[1].Trim();
                string bezeichnung=browserTask[0].Trim(); 
                if (bezeichnung.IndexOf("Edge") != -1)
                {
                    // explorer.exe hands the URL to its default handler.
                    Process.Start("explorer.exe", URL);//saved http:// or file:// URL
                }
                else
                {
                    Process.Start(bezeichnung, URL);//Start Browser with task URL
                }
                System.Windows.Application.Current.Shutdown(); // exit Programm
            }
            else if (!IsAdministrator())
            {
                // Restart program and run as admin
                var exeName = Process.GetCurrentProcess().MainModule.FileName;
                ProcessStartInfo startInfo = new ProcessStartInfo(exeName);
                // The runas verb asks Windows for elevation, so the new copy runs with
                // administrator rights.
                startInfo.Verb = "runas";
                // The elevated copy receives this PID and leaves this process out of its
                // running-instance count.
                startInfo.Arguments = Process.GetCurrentProcess().Id.ToString();
                Process.Start(startInfo);
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                path = Assembly.GetEntryAssembly().Location; //Pfad vom Momentanen Programm
                // This truncates any task left from an earlier run, so a second launch cannot
                // reopen a stale URL.
                CreateEmptyFile("task.tsk");//create empty file for saving task
                InitializeComponent();
                // The config is read on Loaded, so Taskmsg and StartBtn already exist.
                this.Loaded += new RoutedEventHandler(Window_Shown);
                getAllBrowsers();
            }
        }

        private void Window_Shown(Object sender, EventArgs e)
        {
            // The config path below is built only when the exe path contains "Launcher".
            if (path.IndexOf("Launcher") != -1)
            {
                // Removing the file name leaves the folder with a trailing backslash, so later
                // code appends "QRSSB.html" directly.
                path = path.Replace("QRSSB_Launcher_2.0.exe", "");
                if (!File.Exists(path + "\\conf\\conf.js")) { Taskmsg.Text = "Error: Config file not found"; StartBtn.IsEnabled = false; }//when no config file found don't execute the following code
                else
                {
                    String[] config = File.ReadAllLines(path + "\\conf\\conf.js");
                    char splitChar = '=';
                    string[] initialPathArr = config[1].Split(splitChar);
                    // Only the text between the first and second '=' is kept, and its quotes stay
                    // in place.
                    string initialPath = initialPathArr[1].Trim();
                    initialPath = initialPath.Replace(";", "");//URL of the online config
                    string[] InitialsplittedURL = initialPath.Split('/'); //for download URL
                    string PortString = config[2].Trim();

                    Port = Regex.Match(PortString, @"\d+").Value;//Port String

                    string[] versionText = config[0].Split(splitChar);
                    string version = versionText[1].Trim();
                    //for local version    from version1 = "2021.05.29.9";
                    version = version.Replace(";", "");
                    //download
                    DownloadUrl = config[3];
                    DownloadUrl = DownloadUrl.Split(splitChar)[1].Trim();
                    DownloadUrl = DownloadUrl.Replace(";", "");//Zu ladende Datei

                    // This must run before the update check, which does nothing unless online is
                    // set.
                    sendOnlineMsg(InitialsplittedURL[2]);//check whether the device is online, domain URL
                    try
                    {
                        checkforQRSSBUpdate(version, initialPath); //check for update // local version, online config URL
                    }
                    catch (WebException)//online config not reachable
                    {
                        Taskmsg.Text="Ready to start.";
                    }
                }
            }
           }

        private void sendOnlineMsg(string DomainURL)
        {            
            try
            {
                bool isOnline = IsMachineOnline("google.com");
                if (isOnline)
                {
                    online = true;
                }
            }
            catch (PingException)
            {
                Taskmsg.Text="Ready to start.";
            }
        }

        
        /// <summary>
        /// Test for device Online
        /// </summary>
        /// <param name="hostName"> for example google.com</param>
        /// <returns> true when the ping succeeded</returns>
        private static bool IsMachineOnline(string hostName)
        {
            Ping ping = new Ping();
            PingReply reply = ping.Send(hostName);
            bool online = false;
            if (reply.Status == IPStatus.Success)
            {
                online = true;
            }
            else
            {
                online=false;
            }
            return online;
        }

        private void DownloadFile(String urlAddress, String location)
        {
            using (WebClient client = new System.Net.WebClient())// Client init and url manipulation
            {
                client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Completed);
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);

                // A URL without a scheme is treated as https.
                Uri downloadUri = urlAddress.Contains("://")? new Uri(urlAddress): new Uri("https://" + urlAddress);

                try
                {
                    Taskmsg.Text="Downloading File";
                    client.DownloadFileAsync(downloadUri, location);
                }
                catch (Exception ex)
                {
                    StartBtn.IsEnabled=true;
                    Taskmsg.Text="Error downloading File:"+ex.Message;
                }
            }
        }

        /// <summary>
        /// Shows the download progress
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"> Variables for state</param>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
           Taskmsg.Text=string.Format("{0} kB / {1} kB", (e.BytesReceived / 1024d).ToString("0.00"), (e.TotalBytesToReceive / 1024d).ToString("0.00"));
        }

        /// <summary>
        /// Error control and unpack file
        /// </summary>
        private void Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            
            // Start is enabled again on cancel or error; on success it is enabled only after
            // unpacking.
            if (e.Cancelled)//when download has been canceled
            {
                StartBtn.IsEnabled = true;
                Taskmsg.Text="Download has been canceled.";
            }
            else if (e.Error != null)//when download failed
            {
                StartBtn.IsEnabled = true;
                Taskmsg.Text="Error downloading File:"+e.Error.Message;
            }
            else
            {
                Taskmsg.Text="Download done, unpack zip";
                ExtractToDirectory();//Calling method to descripe onlied Zipfile
            }
        }

        /// <summary>
        /// Extract the downloaded zip file to path dir
        /// </summary>
        private void ExtractToDirectory()
        {
            using (FileStream fs = new FileStream(path + "\\qrssb.zip", FileMode.Open))
            {
                using (var archive = new ZipArchive(fs, ZipArchiveMode.Update))
                {
                    // The trailing separator keeps a sibling folder such as C:\AppX from passing
                    // the prefix check for C:\App.
                    string baseDir = System.IO.Path.GetFullPath(path);
                    if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    {
                        baseDir += System.IO.Path.DirectorySeparatorChar;
                    }
                    foreach (var entry in archive.Entries)
                    {
                        var destinationPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(path, entry.FullName));
                        // Entries that resolve outside the base folder, for example through "../",
                        // are skipped.
                        if (!destinationPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;//entry lies outside the application folder
                        }
                        Taskmsg.Text = "Unpack: "+destinationPath;
                        // Folder entries have an empty Name because their FullName ends in '/'.
                        if (entry.Name == "")//Create Subfolder
                        {
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationPath));
                        }
                        else entry.ExtractToFile(destinationPath, true);
                    }
                }
            }
            // This runs after the using blocks close the stream, so the zip is no longer open when
            // it is deleted.
            File.Delete(path + "\\qrssb.zip");
            Taskmsg.Text="Unpack complete you can start qrssb";
            StartBtn.IsEnabled = true;
        }

       

        

        /// <summary>
        /// Check for Update against the online config
        /// </summary>
        /// <param name="version"> The Version of local Application</param>
        /// <param name="confUrl"> URL of the online config</param>
        private void checkforQRSSBUpdate(string version, string confUrl)
        {
            if (online)
            {
                string newVersion = "";
                string[] Vstring = version.Split('.');
                Version[] qrssbVersions = new Version[2];
                // Each dot part is cut to its first run of digits, so "2021.05.29.9" with quotes
                // becomes 2021.5.29.9. Version accepts only two to four parts.
                qrssbVersions[0] = new Version(string.Join(".", Vstring.Select(v => Regex.Match(v, @"\d+").Value)));//whole version number 2021.07.01.1
                WebClient client = new WebClient();
                // Config values keep their surrounding quotes, so they are stripped before the URL
                // is opened.
                Stream stream = client.OpenRead(confUrl.Replace("\"", ""));//for old version 
                using (StreamReader reader = new StreamReader(stream))
                {
                    String line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only the first line containing "version" is used.
                        if (line.IndexOf("version") != -1)//when version line for version
                        {
                            char splitChar = '=';
                            string[] OnlineVersionText = line.Split(splitChar);
                            newVersion = OnlineVersionText[1].Trim();
                            newVersion = newVersion.Replace(";", "");//for version1 = "2021.05.29.9";
                            Vstring = newVersion.Split('.');
                            qrssbVersions[1]= new Version(string.Join(".", Vstring.Select(v => Regex.Match(v, @"\d+").Value)));//whole version number 2021.07.01.1
                            break;//stop read file after this
                        }
                    }
                    // If no version line was found, [1] stays null and compares as lower, so no
                    // update is offered.
                    if (qrssbVersions[1] > qrssbVersions[0])
                    {
                        DialogResult dialogResult = MessageBox.Show("New QRSSB version relaesed. Your version: " + version+" new version: "+newVersion+".\n Update?", "Update", MessageBoxButtons.YesNo);
                        if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                        {
                            StartBtn.IsEnabled = false;
                            DownloadFile(updateZipURL, path+"\\qrssb.zip");
                        }
                        else
                        {
                            Taskmsg.Text="You can start QRSSB now.";
                        }
                    }
                    else
                    {
                        Taskmsg.Text="You can start QRSSB now.";
                    }
                }
            }
            else
            {
                Taskmsg.Text="Ready to start.";
            }
        }

        private static bool IsWindows10()
        {
            RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string productName = (string)reg.GetValue("ProductName");
            return productName.StartsWith("Windows 10");
        }

        /// <summary>
        /// Load all Internetbrowser Form the Windows Registry and choose Chrome if is installed.
        /// </summary>
        private void getAllBrowsers()
        {
            //Get List off All browsers installed on the PC
            RegistryKey allBrowsersList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Clients\StartMenuInternet");
            if (allBrowsersList == null)
            {
                allBrowsersList = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet");
            }

            string[] Datashortnamebrowsers = allBrowsersList.GetSubKeyNames();

            for (int i = 0; i < Datashortnamebrowsers.Length; i++)//append all registry file for all existing Internet browsers
            {
                string browser = Datashortnamebrowsers[i].ToUpper();
                ComboboxItem ci = new ComboboxItem();

                if (browser.IndexOf("FIREFOX") != -1)
                {
                    ci.Text = "Firefox";
                    ci.Value = Datashortnamebrowsers[i];
                    Browsers.Items.Add(ci);
                }
                else if (browser.IndexOf("OME") != -1)
                {
                    ci.Text = "Chrome";
                    ci.Value = Datashortnamebrowsers[i];
                    Browsers.Items.Add(ci);
                    Browsers.SelectedItem = ci;
                }
                else if (browser.IndexOf("OPERA") != -1)
                {
                    ci.Text = "Opera";
                    ci.Value = Datashortnamebrowsers[i];
                    Browsers.Items.Add(ci);
                }
            }
            if (IsWindows10())//Append Internetbrowser Edge Win 10 only
            {
                ComboboxItem ci = new ComboboxItem();
                ci.Text = "Edge";
                ci.Value = "microsoft-edge:";
                Browsers.Items.Add(ci);
            }
            // The first entry is selected when nothing containing "ome" is selected.
            if (Browsers.SelectedValue == null || Browsers.SelectedValue.ToString().IndexOf("ome") == -1)
            {
                Browsers.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Save Task and start Browser with Qrssb
        /// </summary>
        private void start(object sender, RoutedEventArgs e)
        {
            String[] browserTask= new string[2];

            var process = System.Diagnostics.Process.GetCurrentProcess();
            int PID = process.Id;
            // The socket and server start only on the first click; later clicks reuse the saved
            // URL.
            if (!startet)//runs only one time
            {
                startet = true;
                WEBSocket.start(PID, Port);
                try
                {
                    // The HTTP server uses the port one below the configured one, for example 8081
                    // becomes 8080. The WebSocket uses the configured port itself.
                    new SimpleHTTPServer(path, (int.Parse(Port) - 1));
                    URL = "http://localhost:" + (int.Parse(Port) - 1) + "/QRSSB.html";
                }
                catch (HttpListenerException)
                {
                    // If the listener cannot start, the page is opened from disk instead.
                    URL = "file:///" + path + "QRSSB.html";
                }

            }
            System.Windows.MessageBox.Show("The Launcher is working in background and closes when the QRSSB Browser-Tab is closed.");
            string bezeichnung = Browsers.SelectedValue.ToString();

            path = path.Replace(" ", "%20");//URL Character Sets/URL Zeichensätze für URL
            path = path.Replace("\\", "/");
            browserTask[0]= bezeichnung;
            
            if (bezeichnung.IndexOf("Edge") != -1)
            {
                if (URL.IndexOf("http") != -1)
                {
                    Process.Start("explorer.exe", URL);
                    browserTask[1] = URL;
                }
                else
                {
                    Process.Start("explorer.exe", "file:///" + path + "QRSSB.html");
                    browserTask[1] = "file:///" + path + "QRSSB.html";
                }
            }
            else
            {
                // The registry key name of the browser is passed as the program to start.
                Process.Start(bezeichnung, URL);//Start Browser with URL
                browserTask[1] = URL;//not in use for comunication mit client
            }
            
            // A second launch of the program reads this file to reopen the same browser and URL.
            File.WriteAllLines("task.tsk", browserTask);
            
            // The window is hidden rather than closed because the servers must keep running.
            System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
            System.Windows.Application.Current.MainWindow.ShowInTaskbar = false;
        }
    }
}
