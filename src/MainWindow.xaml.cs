/*
 * Runs an update pass when the window loads, then starts the updated program and ends its own
 * process. It treats the parent of its own base directory as the main program folder and loads
 * that folder's language resources first. Then, on a worker thread, it removes files listed in the
 * update's delete list, or, if there is none, everything not named in the persistent-files list.
 * Next it moves the update folder's contents over the main folder and launches the executable
 * named in version.ini. Four bound properties drive the status text and progress bar throughout,
 * and the process is killed at the end of every path, whether it succeeds or fails.
 */
using IniParser;
using Microsoft.Win32;
using MsCssPro.Replace.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MsCssPro.Replace
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Status text shown to the user, set at each stage and on failure.
        /// </summary>
        private string _updateInfo;
        public string UpdateInfo
        {
            get { return _updateInfo; }
            set
            {
                _updateInfo = value;
                RaisePropertyChanged("UpdateInfo");
            }
        }

        /// <summary>
        /// Count of files moved so far; MoveDirectory adds one per file.
        /// </summary>
        private int _progressBarValue;
        public int ProgressBarValue
        {
            get { return _progressBarValue; }
            set
            {
                _progressBarValue = value;
                RaisePropertyChanged("ProgressBarValue");
            }
        }

        private int _progressBarMaxValue;
        public int ProgressBarMaxValue
        {
            get { return _progressBarMaxValue; }
            set
            {
                _progressBarMaxValue = value;
                RaisePropertyChanged("ProgressBarMaxValue");
            }
        }

        /// <summary>
        /// True while no file count is available, so the bar shows activity instead of a fraction.
        /// </summary>
        private bool _indeterminate;
        public bool Indeterminate
        {
            get { return _indeterminate; }
            set
            {
                _indeterminate = value;
                RaisePropertyChanged("Indeterminate");
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            // Bindings in the window's XAML resolve against this instance's properties.
            this.DataContext = this;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Indeterminate = true;
            ProgressBarValue = 0;
            ProgressBarMaxValue = 0;
            // If the application base is C:\App\Updater\, mainExeDir becomes C:\App, the folder
            // being updated.
            string mainExeDir = new DirectoryInfo(AppDomain.CurrentDomain.SetupInformation.ApplicationBase).Parent.FullName;
            // Must run before any GetContent call, since it fills the dictionary slot those calls
            // read.
            SetLang(mainExeDir);
            // The sleeps and file work run off the UI thread; the property setters raise
            // PropertyChanged from this worker thread.
            await Task.Run(() =>
            {
                try
                {
                    UpdateInfo = LanguageHelper.GetContent("init");
                    Thread.Sleep(3000);
                    string update_path = Path.Combine(mainExeDir, "update");
                    if (Directory.Exists(update_path))
                    {
                        var parser = new FileIniDataParser();
                        var updateDirConfig = parser.ReadFile(Path.Combine(mainExeDir, "update", "version.ini"));
                        string exe_name = updateDirConfig["Version"]["exe_name"];
                        // Deletions run before any new files are copied in, so a listed path that
                        // the update also supplies is removed first and then written again.
                        RemoveFile(Path.Combine(mainExeDir, "update", "delete.txt"));
                        UpdateInfo = LanguageHelper.GetContent("update");
                        // The range is one more than the number of files under add-or-modify.
                        ProgressBarMaxValue = GetFileCount(Path.Combine(update_path, "add-or-modify")) + 1;
                        ProgressBarValue = 0;
                        Indeterminate = false;
                        // add-or-modify is merged into the main folder first and deleted by the
                        // move; the second call then moves what is left in the update folder and
                        // deletes the update folder itself.
                        MoveDirectory(Path.Combine(update_path, "add-or-modify"), mainExeDir);
                        MoveDirectory(update_path, mainExeDir);
                        Indeterminate = true;
                        UpdateInfo = LanguageHelper.GetContent("finish") + " " + exe_name + "....";
                        Thread.Sleep(2000);
                        string new_exe_path = Path.Combine(mainExeDir, exe_name);
                        Process exeProcess = new Process()
                        {
                            StartInfo = { FileName = new_exe_path }
                        };
                        exeProcess.Start();
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        // No update folder: only a failure message is shown before the shutdown
                        // below.
                        UpdateInfo = LanguageHelper.GetContent("fail_title") + LanguageHelper.GetContent("path_not_exist") + LanguageHelper.GetContent("fail_exit");
                    }
                }
                catch (Exception error)
                {
                    UpdateInfo = LanguageHelper.GetContent("fail_title") + error.Message + LanguageHelper.GetContent("fail_exit");
                }
                Thread.Sleep(3000);
                // Reached after success, a missing update folder or any exception, so the updater
                // always ends itself after a 3 second pause.
                Process.GetCurrentProcess().Kill();
            });
        }

        /// <summary>
        /// With a delete list, only listed paths inside the main folder are removed and the list is
        /// deleted afterwards; without one, each top-level entry whose name is not in
        /// local-persistent-files.json is deleted.
        /// </summary>
        private void RemoveFile(string delete_path)
        {
            UpdateInfo = LanguageHelper.GetContent("uninstall");
            Thread.Sleep(1000);
            string mainExeDir = new DirectoryInfo(AppDomain.CurrentDomain.SetupInformation.ApplicationBase).Parent.FullName;
            if (File.Exists(delete_path))
            {
                using (StreamReader sr = new StreamReader(delete_path))
                {
                    while (!sr.EndOfStream)
                    {
                        string line_content = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line_content))
                        {
                            // Lines are relative to the main folder; with base C:\App, "..\x.dll"
                            // resolves to C:\x.dll and is skipped by the check below.
                            string full_path = Path.GetFullPath(Path.Combine(mainExeDir, line_content));
                            if (!IsInsideDirectory(mainExeDir, full_path))
                            {
                                continue;
                            }
                            if (File.Exists(full_path))
                            {
                                File.Delete(full_path);
                            }
                            if (Directory.Exists(full_path))
                            {
                                new DirectoryInfo(full_path).Delete(true);
                            }
                        }
                    }
                }
                File.Delete(delete_path);
            }
            else
            {
                List<string> entries = Directory.GetFileSystemEntries(mainExeDir).ToList();
                List<string> persistentEntries = JsonToList(Path.Combine(mainExeDir, "local-persistent-files.json"));
                foreach (var entry in entries)
                {
                    var name = Path.GetFileName(entry);
                    // Contains compares whole names ordinally and case-sensitively, so "Config"
                    // does not keep "config".
                    if (!persistentEntries.Contains(name))
                    {
                        if (File.Exists(entry))
                        {
                            File.Delete(entry);
                        }
                        if (Directory.Exists(entry))
                        {
                            new DirectoryInfo(entry).Delete(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appending a separator stops prefix matches on sibling folders: base C:\App becomes
        /// C:\App\, so C:\AppData\x fails and C:\App\x passes, ignoring case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string fullPath)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each file over any existing target and then deletes the source, recreates
        /// subfolders as needed and recurses; once every child has been moved, the now-empty source
        /// folder is deleted.
        /// </summary>
        private void MoveDirectory(string dirSrc, string dirDest)
        {
            DirectoryInfo dir = new DirectoryInfo(dirSrc);
            FileInfo[] files = dir.GetFiles();
            DirectoryInfo[] dirs = dir.GetDirectories();

            foreach (FileInfo info in files)
            {
                string fileDest = Path.Combine(dirDest, info.Name);
                info.CopyTo(fileDest, true);
                info.Delete();
                ProgressBarValue += 1;
                Thread.Sleep(50);
            }

            // The destination's subfolders are read once, before any are created in the loop
            // below.
            DirectoryInfo[] destDirs = new DirectoryInfo(dirDest).GetDirectories();
            foreach (DirectoryInfo subDir in dirs)
            {
                string subDirDest = Path.Combine(dirDest, subDir.Name);
                // Names are compared case-sensitively here; CreateDirectory also succeeds when the
                // folder already exists.
                if (!destDirs.Any(x => x.Name == subDir.Name))
                {
                    Directory.CreateDirectory(subDirDest);
                }
                MoveDirectory(subDir.FullName, subDirDest);
            }

            dir.Delete();
        }

        /// <summary>
        /// Counts files in the folder and, recursively, in all its subfolders; folders themselves
        /// are not counted.
        /// </summary>
        private int GetFileCount(string path)
        {
            int num = 0;
            DirectoryInfo dir = new DirectoryInfo(path);
            num += dir.GetFiles().Length;

            DirectoryInfo[] dirs = dir.GetDirectories();
            for (int i = 0; i < dirs.Length; i++)
            {
                num += this.GetFileCount(dirs[i].FullName);
            }
            return num;
        }

        /// <summary>
        /// Expects a JSON array of file names; a missing file throws, and Window_Loaded catches it.
        /// </summary>
        private List<string> JsonToList(string filepath)
        {
            using (StreamReader sr = new StreamReader(filepath))
            {
                return JsonConvert.DeserializeObject<List<string>>(sr.ReadToEnd());
            }
        }

        /// <summary>
        /// Reads LANG from the [Translations] section of systemsetting.ini, uses English for any
        /// value other than Chinese or English, and puts lang\&lt;language&gt;.xaml into merged
        /// dictionary slot 0 if it loads.
        /// </summary>
        private void SetLang(string mainExeDir)
        {
            var parser = new FileIniDataParser();
            var systemSetting = parser.ReadFile(Path.Combine(mainExeDir, "systemsetting.ini"));
            string language = systemSetting["Translations"]["LANG"];
            if (language != "Chinese" && language != "English")
            {
                language = "English";
            }

            // 根据语言选项确定资源文件名
            ResourceDictionary langRd = Application.LoadComponent(new Uri(@"lang\" + language +
                ".xaml", UriKind.Relative)) as ResourceDictionary;

            //Add the selected language to the App resource region
            if (langRd != null)
                Application.Current.Resources.MergedDictionaries[0] = langRd;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
