/*
 * Lists Unity projects recorded in history.txt beside the executable and starts each one in the
 * editor version it was saved with, passing -projectPath. ProgramInit reads settings.txt and
 * builds a version-to-exe map from registry uninstall keys and start-menu shortcuts. It then
 * builds the menus and an "Open With" context menu from that map and fills a scrolling panel with
 * one row per history entry. Row buttons lead to Execute or StartUnity, and dropped folders and a
 * command-line path are appended to history. FileSystemWatchers on history.txt, each project's
 * unitylauncher.txt and its git directory refresh rows on the UI thread, and WriteLine sends every
 * message to the console, an in-memory log and the status bar.
 */
using Peter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using UnityLauncher;

namespace UnityLauncher
{
    /// <summary>
    /// Acts as both the entry point and the only main form; every row, menu and watcher is created
    /// from its constructor and shares its instance fields.
    /// </summary>
    public class Program : Form
    {
        /// <summary>
        /// Shown in the title bar as "v0." plus this number, so 12 appears as "v0.12".
        /// </summary>
        const int ApplicationVersion = 12;

        /// <summary>
        /// Used only to fill the About dialog, together with Tips.
        /// </summary>
        static string[] ChangeLog = new string[]
        {
            "0.12 Fixed a crash bug when searching for installed Unity applications",
            "0.11 Changed icon and ignore projects that does not exist",
            "0.10 Added icons and name. Hotload: git branch, icon, project name and history.txt changes",
            "0.9 Fix an error where a wrong version was used.",
            "0.8 Settings.txt added with option to close application on project launch.",
            "0.7 Search deeper in start menu after unity installations. View log.",
            "0.6 Open with other Unity version. Links to Get Unity. Show git HEAD branch. Larger layout.",
            "0.5 Windows context menu opens when clicking the project name",
            "0.4 I don't wanna talk about it",
            "0.3 Handle long version for Open button",
            "0.2 Open project directly in unity.",
            "0.1 Proof of concept",
        };

        static string[] Tips = new string[]
        {
            "You can drag a Unity project folder onto the exe file to launch a project directly.",
        };


        /// <summary>
        /// Created first in ProgramInit. WriteLine accepts a null bar, so a message written before
        /// it exists goes only to the console and the log.
        /// </summary>
        StatusBar output;
        /// <summary>
        /// Static so that the static WriteLine overload and WriteUsage can append to it. Every
        /// message is added with a "\n" and OpenLog shows the whole text.
        /// </summary>
        static string log;


        /// <summary>
        /// Windows Forms drag-and-drop and shell context menus need a single-threaded apartment on
        /// the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The constructor does all the setup, and the message loop runs until the form closes
            // or Application.Exit is called.
            Application.Run(new Program(args));
        }

        /// <summary>
        /// Maps a version string such as "2019.4.1f1" to the editor exe path. It stays null until
        /// PopulateUnityVersions fills it once.
        /// </summary>
        Dictionary<string, string> _installedApplications;

        /// <summary>
        /// Number of rows added since the panel was last cleared. Each row's vertical position is
        /// derived from it, ReloadProjects resets it, and a value of zero after startup means no
        /// project was listed.
        /// </summary>
        int projectIndex = 0;
        /// <summary>
        /// Top offset for rows, set to the menu strip height before any row is added.
        /// </summary>
        int y;
        /// <summary>
        /// Set by ShowOpenWith just before the version menu opens, and read by
        /// StartCurrentProjectWith when a version is picked.
        /// </summary>
        string currentProject = null;

        ContextMenu contextMenuUnityVersions;
        Panel projectCollection;
        /// <summary>
        /// Raised while AddProjectsToHistory appends to history.txt. The history watcher skips its
        /// reload while this is nonzero, because the new row is added directly.
        /// </summary>
        int isModifyingHistory = 0;
        /// <summary>
        /// Read from settings.txt by LoadSettings. When true, StartUnity exits the launcher after
        /// starting the editor.
        /// </summary>
        bool closeAppOnProjectLaunch = false;
        /// <summary>
        /// Watchers tied to the current rows. ReloadProjects disposes and clears them; the history
        /// watcher is not kept here.
        /// </summary>
        List<FileSystemWatcher> projectWatchers = new List<FileSystemWatcher>();
        internal string gitpath = "git";
        internal string gitssh = null;

        /// <summary>
        /// Returns the number before the first dot, so "2019.4.1f1" gives 2019 and "5.6.7f1" gives
        /// 5. The version must contain a dot and start with digits.
        /// </summary>
        int GetUnityMainVersion(string version)
        {
            var i = version.IndexOf('.');
            version = version.Substring(0, i);
            return int.Parse(version);
        }

        /// <summary>
        /// Any exception from setup is written to the log and status bar instead of escaping, so
        /// the form still opens with the controls added before the failure.
        /// </summary>
        public Program(string[] args)
        {
            try
            {
               ProgramInit(args);
            }
            catch (Exception e)
            {
                WriteLine(e.Message);
                WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// The order matters here. The status bar comes first so messages show, and settings and
        /// the version map come before the menus built from them. The project panel must exist
        /// before the command-line path is handled, because Execute can add a row through
        /// StartUnity.
        /// </summary>
        void ProgramInit(string[] args)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Loads the window icon from an embedded resource. A missing resource throws here and
            // is caught by the constructor.
            Icon = new Icon(assembly.GetManifestResourceStream("UnityLauncher.unitylaunchericon.ico"));

            // Starting size. AddProjectToGUI makes the form taller as rows are added.
            Height = 200;
            Width = 530;

            output = new StatusBar();
            output.AutoSize = false;
            output.Dock = System.Windows.Forms.DockStyle.Bottom;
            output.Height = 16;
            output.Width = Width;
            Controls.Add(output);

            LoadSettings();

            // Copies the map into a list so the versions can be sorted before the menus are built.
            var versions = new List<Tuple<string, string>>();

            PopulateUnityVersions();

            foreach (var item in _installedApplications)
            {
                versions.Add(new Tuple<string, string>(item.Key, item.Value));
            }
            // Sorts by major version descending, then by the full string descending. For
            // "5.6.7f1", "2019.4.1f1" and "2020.1.0f1" the result is 2020, 2019, 5, whereas a
            // plain string sort would put "5.6.7f1" first because '5' is greater than '2'.
            versions.Sort((a, b) =>
            {
                int compareResult = GetUnityMainVersion(b.Item1).CompareTo(GetUnityMainVersion(a.Item1));
                if (compareResult == 0)
                {
                    return b.Item1.CompareTo(a.Item1);
                }

                return compareResult;
            });

            {
                var nInstalledUnityVersions = _installedApplications.Count;
                // Adds an "s" for any count other than one, so zero gives "0 unity versions".
                WriteLine("Found " + (nInstalledUnityVersions) + " unity version" + (nInstalledUnityVersions != 1 ? "s" : "") + " installed on this system.");

                var menu = new MenuStrip();
                menu.Dock = DockStyle.Top;


                {
                    var fileMenu = new System.Windows.Forms.ToolStripMenuItem("File");
                    fileMenu.Text = "File";
                    fileMenu.TextAlign = System.Drawing.ContentAlignment.BottomRight;
                    fileMenu.DropDownItems.Add("Open History.txt", null, (x, x2) =>
                    {
                        OpenHistoryFile();
                    });
                    fileMenu.DropDownItems.Add("Open Settings.txt", null, (x, x2) =>
                    {
                        OpenSettingsFile();
                    });
                    fileMenu.DropDownItems.Add("Open Folder", null, (x, x2) =>
                    {
                        // Starting a directory path opens it in the shell's file browser.
                        Process.Start(GetCurrentDirectory());
                    });
                    fileMenu.DropDownItems.Add("Reload Projects", null, (x, x2) =>
                    {
                        // Rebuilds all rows from the file on disk, which picks up edits made
                        // outside the launcher.
                        ReloadProjects(projectCollection);
                    });


                    fileMenu.DropDownItems.Add(new ToolStripSeparator());
                    fileMenu.DropDownItems.Add("Exit", null, (x, x2) =>
                    {
                        Application.Exit();
                    });
                    menu.Items.Add(fileMenu);
                }

                // Filled below with one submenu per major version, each listing the full versions
                // that can be launched without a project.
                var installationsMenu = new ToolStripMenuItem("Installations");
                installationsMenu.Text = "Installations";
                installationsMenu.TextAlign = System.Drawing.ContentAlignment.BottomRight;


                menu.Items.Add(installationsMenu);
                {
                    var helpMenu = new ToolStripMenuItem("Help");
                    helpMenu.Text = "Help";
                    helpMenu.TextAlign = System.Drawing.ContentAlignment.BottomRight;
                    helpMenu.DropDownItems.Add("About", null, (x, x2) =>
                    {
                        OpenAbout();
                    });
                    helpMenu.DropDownItems.Add("Trello", null, (x, x2) =>
                    {
                        Process.Start("https://trello.com/b/BOARD_ID/unitylauncher");
                    });
                    helpMenu.DropDownItems.Add("View Log", null, (x, x2) =>
                    {
                        OpenLog();
                    });
                    helpMenu.DropDownItems.Add("-");
                    helpMenu.DropDownItems.Add("Get Latest UnityLauncher", null, (x, x2) =>
                    {
                        Process.Start("http://launcher-downloads.example/UnityLauncher");
                    });
                    menu.Items.Add(helpMenu);
                }

                // Rows are placed relative to this height.
                y = menu.Height;
                Controls.Add(menu);

                // The "Open With" header and the separator come first, and the major-version
                // submenus are appended after them in the sorted order.
                contextMenuUnityVersions = new System.Windows.Forms.ContextMenu();
                contextMenuUnityVersions.MenuItems.Add("Open With");
                contextMenuUnityVersions.MenuItems.Add("-");

                // Groups each version under its major number, taken as the text before the first
                // dot, so "2019.4.1f1" goes under "2019". The list is sorted, so each group is
                // created the first time its major number appears.
                foreach (var item in versions)
                {
                    var versionSplit = item.Item1;
                    var index = versionSplit.IndexOf('.');
                    versionSplit = versionSplit.Substring(0, index);

                    // Searches only the direct children by Name, which was set to the major number
                    // when the submenu was created.
                    var items = installationsMenu.DropDownItems.Find(versionSplit, false);

                    ToolStripMenuItem submenu = null;
                    if (items == null || items.Length == 0)
                    {
                        submenu = new ToolStripMenuItem();
                        submenu.Text = versionSplit;
                        submenu.Name = versionSplit;
                        installationsMenu.DropDownItems.Add(submenu);
                    }
                    else
                    {
                        submenu = items[0] as ToolStripMenuItem;
                    }

                    var contextItems = contextMenuUnityVersions.MenuItems.Find(versionSplit, false);
                    MenuItem contextSubItem = null;
                    if (contextItems == null || contextItems.Length == 0)
                    {
                        contextSubItem = new MenuItem();
                        contextSubItem.Text = versionSplit;
                        contextSubItem.Name = versionSplit;
                        contextMenuUnityVersions.MenuItems.Add(contextSubItem);
                    }
                    else
                    {
                        contextSubItem = contextItems[0];
                    }

                    // In C# 5 and later each foreach iteration gets its own item variable, so
                    // every lambda launches its own version.
                    submenu.DropDownItems.Add(item.Item1, null, (x, x2) =>
                    {
                        var version = item.Item1;
                        // Looks the path up again at click time. When the exe is missing, every
                        // known installation is logged to show what was found instead.
                        var path = GetPathToUnityVersion(version);
                        if (File.Exists(path))
                        {
                            Process.Start(path);
                        }
                        else
                        {
                            WriteLine("Could not open Unity version " + version + " exe not found: " + path, output);
                            WriteLine("Installations found:", output);
                            foreach (var installation in _installedApplications)
                            {
                                WriteLine(installation.Key + " : " + installation.Value, output);
                            }
                        }
                    });
                    // Starts whichever project row last opened this menu, through currentProject.
                    contextSubItem.MenuItems.Add(item.Item1, (x, x2) =>
                    {
                        StartCurrentProjectWith(item.Item1);
                    });
                }
                installationsMenu.DropDownItems.Add(new ToolStripSeparator());
                // Opens the editor download archive page in the default browser.
                installationsMenu.DropDownItems.Add("Get Unity", null, (x, x2) =>
                {
                    Process.Start("http://unity3d.com/get-unity/download/archive");
                });

                // OnDragEnter accepts file drops, and OnDragDrop adds the dropped folders to
                // history.
                AllowDrop = true;
                DragDrop += new DragEventHandler(OnDragDrop);
                DragEnter += new DragEventHandler(OnDragEnter);

                Text = "Unity Launcher v0." + ApplicationVersion;

                // AutoScroll lets rows placed below the visible area be reached by scrolling.
                projectCollection = new Panel();
                projectCollection.Dock = DockStyle.Fill;
                projectCollection.AutoScroll = true;
                Controls.Add(projectCollection);

                // The arguments are joined with spaces, so an unquoted path split by the shell is
                // put back together: {"C:\My", "Game"} becomes "C:\My Game". If the editor cannot
                // be started, the usage line is written.
                if (args.Length > 0)
                {
                    var projectPath = JoinArguments(args);
                    if (!Execute(projectPath))
                    {
                        WriteUsage();
                    }
                }


                // Builds the rows from history, including a project just added from the command
                // line.
                ReloadProjects(projectCollection);

                // Added once only; reloads do not replace it.
                AddHistoryWatcher();

                // Zero rows means the history was empty or every entry pointed to a missing
                // folder.
                if (projectIndex == 0)
                {
                    WriteLine("Drag a project folder onto this application to add the project.");
                }
            }
        }

        /// <summary>
        /// Disposes the old rows' watchers first so they stop updating controls that are about to
        /// be removed. History is read on the calling thread before the rows are rebuilt.
        /// </summary>
        void ReloadProjects(Panel projectCollection)
        {
            foreach (var watcher in projectWatchers)
            {
                watcher.Dispose();
            }
            projectWatchers.Clear();
            var history = GetProjectHistory();

            // This method is also reached from the history watcher thread, so clearing and adding
            // controls must be marshalled to the UI thread.
            if (projectCollection.InvokeRequired)
            {
                projectCollection.Invoke((MethodInvoker)delegate
                {
                    // Resetting the counter makes the new rows start at the top of the panel.
                    projectIndex = 0;
                    projectCollection.Controls.Clear();
                    for (int i = 0; i < history.Count; i++)
                    {
                        var projectPath = history[i];
                        AddProjectToGUI(projectPath, projectCollection);
                    }
                } );
            }
            else
            {
                projectIndex = 0;
                projectCollection.Controls.Clear();
                for (int i = 0; i < history.Count; i++)
                {
                    var projectPath = history[i];
                    AddProjectToGUI(projectPath, projectCollection);
                }
            }
        }

        /// <summary>
        /// Does nothing until a row's "..." button has set currentProject.
        /// </summary>
        void StartCurrentProjectWith(string unityVersion)
        {
            if (string.IsNullOrWhiteSpace(currentProject))
            {
                return;
            }
            StartUnity(unityVersion, currentProject);
        }

        /// <summary>
        /// Shows the dialog modally and disposes it once it closes.
        /// </summary>
        void OpenAbout()
        {
            var form = new AboutForm(Text, ChangeLog, Tips);
            form.Icon = this.Icon;
            form.ShowDialog(this);
            form.Dispose();
        }

        /// <summary>
        /// Shows the log as it was when the dialog opened; later messages do not appear in it.
        /// </summary>
        private void OpenLog()
        {
            var form = new LogForm("Log", log);
            form.Icon = this.Icon;
            form.ShowDialog(this);
            form.Dispose();
        }

        /// <summary>
        /// Opens the file in its associated application. GetProjectHistory has already created it
        /// at startup.
        /// </summary>
        void OpenHistoryFile()
        {
            Process.Start(GetHistoryPath());
        }

        private void OpenSettingsFile()
        {
            Process.Start(GetSettingsPath());
        }

        /// <summary>
        /// The per-project file that holds the name= and icon= lines read by GetProjectName and
        /// UpdateProjectIconForReal.
        /// </summary>
        string GetProjectSettingsPath(string projectPath)
        {
            return Path.Combine(projectPath, "unitylauncher.txt");
        }

        /// <summary>
        /// Adds one row of four controls at y plus projectIndex times 35, attaches its watchers,
        /// grows the form and bumps projectIndex. Blank paths and folders that no longer exist add
        /// nothing.
        /// </summary>
        void AddProjectToGUI(string projectPath, Panel panel)
        {
            projectPath = projectPath.Trim();
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }

            if (!Directory.Exists(projectPath))
            {
                WriteLine("Ignoring path '" + projectPath + " since it does not exist on this system");
                return;
            }

            // An empty exe path means the version is unknown or not installed, and that choice
            // sets the button's mode below.
            var unityVersion = GetUnityVersionFromProjectPath(projectPath).Trim();
            var unityExePath = GetPathToUnityVersion(unityVersion);

            const int projectHeight = 35;

            // The button works in one of three ways. With no version it opens the folder; with a
            // version that is not installed it offers the download page; with an installed version
            // it launches through Execute.
            var openProject = new Button();
            if (string.IsNullOrEmpty(unityExePath))
            {
                if (string.IsNullOrEmpty(unityVersion))
                {
                    openProject.Text = "Open Folder";
                    openProject.Click += (x, x2) =>
                    {
                        Process.Start(projectPath);
                    };
                }
                else
                {
                    openProject.Text = "Get (" + unityVersion + ")";
                    openProject.Click += (x, x2) =>
                    {
                        Process.Start("http://unity3d.com/get-unity/download/archive");
                    };
                }
            }
            else
            {
                openProject.Text = "Open (" + unityVersion + ")";
                openProject.Click += (x, x2) =>
                {
                    Execute(projectPath);
                };
            }
            // Rows are 35 pixels apart and the columns sit at x 5, 114, 142 and 180. For example,
            // with y = 24 and index 2 the button is placed at 24 + 9 + 70 = 103.
            openProject.Location = new Point(5, y + 9 + (projectIndex * projectHeight));
            openProject.AutoSizeMode = AutoSizeMode.GrowOnly;
            openProject.AutoSize = false;
            // Widens the default button by 35 and raises it by 8 so the version text fits.
            var size = openProject.Size;
            size.Width += 35;
            size.Height += 8;
            openProject.Size = size;
            // The grey background marks a project whose editor version is known but not installed.
            if (string.IsNullOrEmpty(unityExePath) && !string.IsNullOrEmpty(unityVersion))
            {
                openProject.BackColor = Color.LightSlateGray;
            }
            panel.Controls.Add(openProject);

            var openWith = new Button();
            openWith.Width = 25;
            openWith.Height += 8;
            openWith.Text = "...";
            // Placed just right of the open button and 25 wide, ending before the icon column at
            // 142.
            openWith.Location = new Point(114, y + 9 + (projectIndex * projectHeight));

            openWith.Click += (x, x2) =>
            {
                ShowOpenWith(projectPath, openWith);
            };
            panel.Controls.Add(openWith);


            // The icon is loaded through UpdateProjectIcon so that a locked file gets one retry.
            // settingsPath is captured for the click handler.
            PictureBox projectIcon = new PictureBox();
            UpdateProjectIcon(projectPath, projectIcon);
            var settingsPath = GetProjectSettingsPath(projectPath);

            projectIcon.MaximumSize = new Size(32, 32);
            projectIcon.Location = new Point(142, y + 8 + (projectIndex * projectHeight));
            projectIcon.SizeMode = PictureBoxSizeMode.StretchImage;
            // On the first click this creates a template whose fields are commented out, then
            // opens the file. Saving it fires the project watcher, which refreshes the name and
            // icon.
            projectIcon.Click += (sender, e) =>
            {
                if (!File.Exists(settingsPath))
                {
                    File.WriteAllText(settingsPath, "#Remove the comment char # to use the fields" + Environment.NewLine +
                        "#name=ProjectName" + Environment.NewLine +
                        "#icon=Relative/Path/To/Icon.png");
                }
                //Open project settings
                Process.Start(settingsPath);
            };
            panel.Controls.Add(projectIcon);

            // Shows the name and the git branch on two lines. AutoEllipsis shortens text that does
            // not fit the fixed width.
            var projectButton = new Button();
            projectButton.AutoSize = true;
            projectButton.FlatStyle = FlatStyle.Flat;
            projectButton.FlatAppearance.BorderSize = 0;
            projectButton.Location = new Point(180, y + 5 + (projectIndex * projectHeight));
            projectButton.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            projectButton.Width = 330;
            projectButton.AutoEllipsis = true;
            // The shell menu opens one row lower and 25 pixels right of the button.
            // OpenWindowsContextMenu converts this point to screen coordinates.
            Point contextMenuPos = projectButton.Location;
            contextMenuPos.Y += projectHeight;
            contextMenuPos.X += 25;
            projectButton.Click += (x, x2) =>
            {
                OpenWindowsContextMenu(projectPath, contextMenuPos);
            };

            projectButton.Text = GetProjectName(projectPath) + "\n" + GetGitBranch(projectPath);
            panel.Controls.Add(projectButton);

            // Both watchers call back into this row's controls and are disposed on the next
            // reload.
            AddGitWatcher(projectButton, projectPath);
            AddProjectWatcher(projectButton, projectIcon, projectPath);

            // Only ever grows the form. For example, with y = 24 and index 3 the needed height is
            // 24 + 100 + 105 = 229, which is above the initial 200.
            if (Height < y + 100 + (projectIndex * projectHeight))
            {
                Height = y + 100 + (projectIndex * projectHeight);
            }
            projectIndex++;

        }

        /// <summary>
        /// The settings or icon file may still be locked by the writer when a watcher fires. On
        /// failure, one retry runs 100 ms later. A watcher calls this on its own thread and the
        /// retry runs on a timer thread, so both are marshalled to the UI thread. The default icon
        /// is the final fallback.
        /// </summary>
        private void UpdateProjectIcon(string projectPath, PictureBox pic)
        {
            if (pic.InvokeRequired)
            {
                pic.Invoke((MethodInvoker)delegate { UpdateProjectIcon(projectPath, pic); });
                return;
            }
            try
            {
                UpdateProjectIconForReal(projectPath, pic);
            }
            catch (Exception)
            {
                // A one-shot timer, because AutoReset is false. With SynchronizingObject set to
                // the PictureBox, Elapsed is raised through that control.
                var timer = new System.Timers.Timer(100);
                timer.AutoReset = false;
                timer.SynchronizingObject = pic;
                timer.Elapsed += delegate
                {
                    try
                    {
                        UpdateProjectIconForReal(projectPath, pic);
                    }
                    catch (Exception)
                    {
                        if (pic.InvokeRequired)
                        {
                            pic.Invoke((MethodInvoker)delegate
                            {
                                // The image is copied so the bitmap built on the resource stream
                                // can be disposed without leaving the PictureBox tied to that
                                // stream.
                                using (var defaultIcon = new Bitmap(Assembly.GetEntryAssembly().GetManifestResourceStream("UnityLauncher.ProjectSettings.png")))
                                {
                                    var copy = new Bitmap(defaultIcon);
                                    pic.Image = copy;
                                }
                            });
                        }
                        else
                        {
                            using (var defaultIcon = new Bitmap(Assembly.GetEntryAssembly().GetManifestResourceStream("UnityLauncher.ProjectSettings.png")))
                            {
                                var copy = new Bitmap(defaultIcon);
                                pic.Image = copy;
                            }
                        }
                    }
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Scans every line for icon=, and a later valid match replaces an earlier one. The path is
        /// resolved against the project root, and the default icon is used when no listed file
        /// exists. Read errors from a locked file propagate to UpdateProjectIcon, which retries.
        /// </summary>
        private void UpdateProjectIconForReal(string projectPath, PictureBox pic)
        {
            var path = GetProjectSettingsPath(projectPath);
            bool foundIcon = false;
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                foreach (var line in lines)
                {
                    var iconPath = GetValueOfSettingsLine(line, "icon");

                    if (!string.IsNullOrWhiteSpace(iconPath))
                    {
                        // For project "C:\P" and "Icons/a.png" this gives "C:\P\Icons/a.png". A
                        // rooted icon path is used as it stands.
                        var resolvedIconPath = Path.Combine(projectPath, iconPath);
                        if (File.Exists(resolvedIconPath))
                        {
                            // A Bitmap opened from a file keeps the file locked while it lives.
                            // The copy lets the original be disposed so the icon file can still be
                            // edited.
                            using (var loadedIcon = new Bitmap(resolvedIconPath))
                            {
                                var copy = new Bitmap(loadedIcon);
                                pic.Image = copy;
                            }

                            foundIcon = true;
                        }
                    }
                }
            }
            if (!foundIcon)
            {
                using (var defaultIcon = new Bitmap(Assembly.GetEntryAssembly().GetManifestResourceStream("UnityLauncher.ProjectSettings.png")))
                {
                    var copy = new Bitmap(defaultIcon);
                    pic.Image = copy;
                }
            }
        }

        /// <summary>
        /// The first non-empty name= value wins. Without one, the last two folder names are shown,
        /// so "C:\Work\Game" becomes "Work\Game".
        /// </summary>
        private string GetProjectName(string projectPath)
        {
            var path = GetProjectSettingsPath(projectPath);
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path);
                foreach (var line in lines)
                {
                    var name = GetValueOfSettingsLine(line, "name");

                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        return name;
                    }
                }
            }
            return ShowLastFolders(projectPath);
        }

        /// <summary>
        /// Matches a line whose trimmed text starts with the key (case-sensitive) followed by
        /// whitespace or '=', and returns the trimmed text after the first '='. "icon = a.png"
        /// gives "a.png"; "#icon=a.png" and "icons=a.png" give null.
        /// </summary>
        private string GetValueOfSettingsLine(string line, string name)
        {
            var trimmedLine = line.Trim();
            if (trimmedLine.StartsWith(name) && trimmedLine.Length > name.Length)
            {
                if (char.IsSeparator(trimmedLine[name.Length]) || trimmedLine[name.Length] == '=')
                {
                    var afterEqualSign = GetTextAfterFirst(trimmedLine, '=').Trim();
                    if (!string.IsNullOrWhiteSpace(afterEqualSign))
                    {
                        return afterEqualSign;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Watches the git directory found by GetGitPath, subdirectories excluded. Any change
        /// there, such as HEAD being rewritten on checkout, refreshes the row's name and branch.
        /// </summary>
        private void AddGitWatcher(Button projectButton, string projectPath)
        {
            string gitPath = GetGitPath(projectPath);
            if (string.IsNullOrEmpty(gitPath))
            {
                return;
            }
            if (!Directory.Exists(gitPath))
            {
                return;
            }
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = gitPath;
            watcher.NotifyFilter = NotifyFilters.LastAccess
                             | NotifyFilters.LastWrite
                             | NotifyFilters.FileName
                             | NotifyFilters.DirectoryName;

           

            watcher.Changed += (object sender, FileSystemEventArgs eventArgs) =>
            {
            UpdateProjectNameAndGit(projectButton, projectPath);
            };
          watcher.EnableRaisingEvents = true;

            projectWatchers.Add(watcher);
        }

        /// <summary>
        /// The watchers call this on their own threads, so it is marshalled to the UI thread, and
        /// so is the retry. A second failure puts the error message in place of the branch name.
        /// </summary>
        private void UpdateProjectNameAndGit(Button projectButton, string projectPath)
        {
            if (projectButton.InvokeRequired)
            {
                projectButton.Invoke((MethodInvoker)delegate { UpdateProjectNameAndGit(projectButton, projectPath); });
                return;
            }
            try
            {
               
                    projectButton.Text = GetProjectName(projectPath) + "\n" + GetGitBranch(projectPath);
                
            }
            catch (Exception)
            {
                // SynchronizingObject makes the retry's Elapsed handler run on the button's
                // thread.
                var timer = new System.Timers.Timer(100);
                timer.AutoReset = false;
                timer.SynchronizingObject = projectButton;
                timer.Elapsed += (object a, System.Timers.ElapsedEventArgs b) =>
                {
                    try
                    {
                        
                            
                            projectButton.Text = GetProjectName(projectPath) + "\n" + GetGitBranch(projectPath);
                        
                    }
                    catch (Exception e)
                    {
                        // The name is shown with the error message in place of the branch.
                        projectButton.Text = GetProjectName(projectPath) + "\n" + e.Message;
                    }
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Watches only history.txt in the executable's directory. This watcher is not in
        /// projectWatchers, so it lives for the whole session.
        /// </summary>
        private void AddHistoryWatcher()
        {
            string filePath = GetCurrentDirectory();
            if (!Directory.Exists(filePath))
            {
                return;
            }
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = filePath;
            watcher.NotifyFilter = NotifyFilters.LastAccess
                             | NotifyFilters.LastWrite
                             | NotifyFilters.FileName
                             | NotifyFilters.DirectoryName;

            watcher.Filter = "history.txt";

            watcher.Changed += (object sender, FileSystemEventArgs eventArgs) =>
            {
                // Skips the reload while AddProjectsToHistory is writing, because that method adds
                // its row itself.
                if (isModifyingHistory == 0)
                {
                    ReloadProjects(projectCollection);
                }
            };
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Watches only unitylauncher.txt in the project root and refreshes both the row's text and
        /// its icon when the file changes.
        /// </summary>
        private void AddProjectWatcher(Button projectButton, PictureBox pic, string projectPath)
        {
            if (string.IsNullOrEmpty(projectPath))
            {
                return;
            }
            if (!Directory.Exists(projectPath))
            {
                return;
            }
            FileSystemWatcher watcher = new FileSystemWatcher();
            watcher.Path = projectPath;
            watcher.NotifyFilter = NotifyFilters.LastAccess
                             | NotifyFilters.LastWrite
                             | NotifyFilters.FileName
                             | NotifyFilters.DirectoryName;

            watcher.Filter = "unitylauncher.txt";

            watcher.Changed += (object sender, FileSystemEventArgs eventArgs) =>
            {
                UpdateProjectNameAndGit(projectButton, projectPath);
                UpdateProjectIcon(projectPath, pic);
            };
            watcher.EnableRaisingEvents = true;

            projectWatchers.Add(watcher);
        }

        /// <summary>
        /// Looks for a repository in the parent folder first, then in the project folder, so a
        /// project inside a repository subfolder is found. "C:\Repo\Game" gives
        /// "C:\Repo\Game/../.git/". Null means there is no git watcher.
        /// </summary>
        string GetGitPath(string projectPath)
        {
            var gitPath = Path.Combine(projectPath + "/../.git/HEAD");
            if (File.Exists(gitPath))
            {
                return projectPath + "/../.git/";
            }
            gitPath = Path.Combine(projectPath + "/.git/HEAD");
            if (File.Exists(gitPath))
            {
                return projectPath + "/.git/";
            }
            return null;
        }

        /// <summary>
        /// Uses the same lookup order as GetGitPath and returns everything after the last '/' in
        /// HEAD, any trailing newline included. "ref: refs/heads/main" gives "main", and a HEAD
        /// with no '/' is returned whole.
        /// </summary>
        string GetGitBranch(string projectPath)
        {
            var gitPath = Path.Combine(projectPath + "/../.git/HEAD");
            if (File.Exists(gitPath))
            {
                var text = File.ReadAllText(gitPath);
                return GetTextAfterLast(text, '/');
            }
            gitPath = Path.Combine(projectPath + "/.git/HEAD");
            if (File.Exists(gitPath))
            {
                var text = File.ReadAllText(gitPath);
                return GetTextAfterLast(text, '/');
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the whole string when the character is absent.
        /// </summary>
        string GetTextAfterLast(string source, char needle)
        {
            var index = source.LastIndexOf(needle);
            if (index == -1)
            {
                return source;
            }
            return source.Substring(index + 1);
        }

        /// <summary>
        /// Returns the whole string when the character is absent, so a settings line with no '='
        /// yields itself.
        /// </summary>
        string GetTextAfterFirst(string source, char needle)
        {
            var index = source.IndexOf(needle);
            if (index == -1)
            {
                return source;
            }
            return source.Substring(index + 1);
        }

        /// <summary>
        /// currentProject must be set before the menu opens, because the handlers of its items read
        /// it.
        /// </summary>
        void ShowOpenWith(string projectPath, Button other)
        {
            currentProject = projectPath;
            contextMenuUnityVersions.Show(other, new Point(8, other.Height));
        }

        /// <summary>
        /// Splits on both kinds of slash and walks back from the end, skipping empty parts from
        /// trailing slashes, then joins up to limit names with a backslash. "D:/Games/Proj/" gives
        /// "Games\Proj", and a single name is returned alone.
        /// </summary>
        char[] dirSeparators = new char[] { '\\', '/' };
        string ShowLastFolders(string path, int limit = 2)
        {
            var parts = path.Split(dirSeparators);
            string text = "";
            int num = 0;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                var dir = parts[i];
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    if (num > 0)
                    {
                        text = dir + "\\" + text;
                    }
                    else
                    {
                        text = dir;
                    }
                    num++;
                    if (num >= limit)
                    {
                        break;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Only file drops get the Link effect. Any other data keeps the default effect, so the
        /// drop is refused.
        /// </summary>
        void OnDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Link;
        }

        /// <summary>
        /// Each dropped path is handled on its own. Paths containing ".exe" or ".lnk" are logged
        /// and skipped, and any other path is added through the folder that holds an Assets
        /// directory. When no such folder is found, the path itself is added. Duplicates already in
        /// history are not added again.
        /// </summary>
        void OnDragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                foreach (var file in files)
                {
                    if (file.Contains(".exe") || file.Contains(".lnk"))
                    {
                        WriteLine("Dropped exe or lnk " + file);
                        continue;
                    }
                    var unityPath = SearchForUnityFolder(file);
                    if (!string.IsNullOrEmpty(unityPath))
                    {
                        TryAddProjectToHistory(unityPath);
                    }
                    else
                    {
                        TryAddProjectToHistory(file);
                        WriteLine("Not a unity folder, adding it anyways: " + file);
                    }
                }
            }
        }

        /// <summary>
        /// Searches recursively and returns the parent of the first "Assets" directory the
        /// enumeration yields. The search is lazy and stops there. A path that is not a directory
        /// gives "".
        /// </summary>
        string SearchForUnityFolder(string filePath)
        {
            if (!Directory.Exists(filePath))
            {
                return "";
            }
            var dir = new DirectoryInfo(filePath);
            var files = dir.EnumerateDirectories("Assets", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                return file.Parent.FullName;
            }
            return "";
        }

        /// <summary>
        /// Writes to this form's status bar. The static overload below serves code that has no
        /// instance.
        /// </summary>
        void WriteLine(string text)
        {
            WriteLine(text, output);
        }

        /// <summary>
        /// Update repaints the status bar at once, so the message shows even while the UI thread is
        /// busy.
        /// </summary>
        static void WriteLine(string text, StatusBar output)
        {
            Console.WriteLine(text);
            log += text + "\n";
            if (output != null)
            {
                output.Text = text;
                output.Update();
            }
        }

        /// <summary>
        /// Wraps the project path in a one-element FileInfo array and passes it, with the point
        /// converted to screen coordinates, to ShellContextMenu.ShowContextMenu.
        /// </summary>
        void OpenWindowsContextMenu(string path, Point location)
        {
            ShellContextMenu scm = new ShellContextMenu();
            FileInfo[] files = new FileInfo[1];
            files[0] = new FileInfo(path);
            scm.ShowContextMenu(files, PointToScreen(location));
        }

        string GetUnityVersionFromProjectPath(string projectPath)
        {
            // An empty result from ProjectVersion.txt falls through to the Library file.
            var unityVersion = GetUnityVersionFromProjectVersion(projectPath); //Used by 5.0+
            if (string.IsNullOrEmpty(unityVersion))
            {
                unityVersion = GetUnityVersionFromAssetDatabase3(projectPath); //used by 4.6
            }
            return unityVersion;
        }

        /// <summary>
        /// Takes the text after "m_EditorVersion:", trims it and cuts it at the first line break or
        /// space. "m_EditorVersion: 2019.4.1f1\n..." gives "2019.4.1f1". A missing file gives ""; a
        /// missing key is logged and also gives "".
        /// </summary>
        string GetUnityVersionFromProjectVersion(string projectPath)
        {
            var projectVersionPath = Path.Combine(projectPath, "ProjectSettings/ProjectVersion.txt");
            var foundFile = File.Exists(projectVersionPath);
            if (foundFile)
            {
                var contents = File.ReadAllText(projectVersionPath);
                var text = "m_EditorVersion:";
                int i = contents.IndexOf(text);
                if (i == -1)
                {
                    WriteLine("File did not contain 'm_EditorVersion': " + projectVersionPath);
                    return "";
                }
                contents = contents.Substring(i + text.Length).Trim();
                i = contents.IndexOfAny(new char[] { '\n', '\r', ' ' });
                if (i != -1)
                {
                    contents = contents.Substring(0, i);
                }
                return contents;
            }
            return "";
        }

        /// <summary>
        /// Reads at most the first 128 characters and pulls out the first version-like token.
        /// Recording starts at a digit whose previous character is not a letter, then takes
        /// letters, digits and punctuation until some other character. For "ab 4.6.1f1\0" the
        /// result is "4.6.1f1". Unused slots stay '\0', which also ends the token.
        /// </summary>
        string GetUnityVersionFromAssetDatabase3(string projectPath)
        {
            var projectVersionPath = Path.Combine(projectPath, "Library/assetDatabase3");
            var foundFile = File.Exists(projectVersionPath);
            if (foundFile)
            {
                using (var fs = File.OpenRead(projectVersionPath))
                {
                    using (var fileReader = new StreamReader(fs))
                    {
                        char[] data = new char[128];
                        fileReader.ReadBlock(data, 0, data.Length);
                        fileReader.Close();

                        var unityVersion = "";
                        bool foundNumber = false;
                        char lastChar = ' ';
                        foreach (char c in data)
                        {
                            if (char.IsLetter(c))
                            {
                                if (foundNumber)
                                {
                                    unityVersion += c;
                                    continue;
                                }
                            }
                            if (char.IsDigit(c))
                            {
                                if (!foundNumber && !char.IsLetter(lastChar))
                                {
                                    foundNumber = true;
                                }
                                if (foundNumber)
                                {
                                    unityVersion += c;
                                    continue;
                                }
                            }
                            else if (char.IsPunctuation(c))
                            {
                                if (foundNumber)
                                {
                                    unityVersion += c;
                                    continue;
                                }
                            }
                            else if (foundNumber)
                            {
                                break;
                            }
                            lastChar = c;
                        }
                        return unityVersion;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Joins the arguments with single spaces and trims the result; no arguments give "".
        /// </summary>
        string JoinArguments(string[] args)
        {
            if (args.Length > 0)
            {
                var path = "";
                foreach (var arg in args)
                {
                    path += arg + " ";
                }
                return path.Trim();
            }
            return "";
        }

        /// <summary>
        /// Returns true only when StartUnity started an editor. A version that cannot be found and
        /// any exception are logged and give false.
        /// </summary>
        bool Execute(string projectPath)
        {
            projectPath = projectPath.Trim();
            try
            {
                var unityVersion = GetUnityVersionFromProjectPath(projectPath);
                if (!string.IsNullOrEmpty(unityVersion))
                {
                    return StartUnity(unityVersion, projectPath);
                }
                else
                {
                    WriteLine("Could not find unity version of project: " + projectPath);
                }
            }
            catch (Exception e)
            {
                WriteLine("Error: " + e);
            }
            return false;
        }

        /// <summary>
        /// Compares against the trimmed, non-comment history lines by exact, case-sensitive string
        /// match, so "C:\P" and "C:\P\" count as different projects. Returns false for a duplicate.
        /// </summary>
        bool TryAddProjectToHistory(string projectPath)
        {
            var history = GetProjectHistory();
            if (history.IndexOf(projectPath) == -1)
            {
                AddProjectsToHistory(projectPath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records the project in history before checking the exe, so a project whose editor is
        /// missing still gets a row.
        /// </summary>
        bool StartUnity(string unityVersion, string projectPath)
        {
            TryAddProjectToHistory(projectPath);

            var exePath = GetPathToUnityVersion(unityVersion);
            if (!File.Exists(exePath))
            {
                WriteLine("UnityVersion: " + unityVersion);
                WriteLine("Invalid unity path: " + exePath);
                return false;
            }
            WriteLine("Start: " + exePath + " -projectPath \"" + projectPath + "\"");
            // The path is quoted, so "C:\My Game" becomes -projectPath "C:\My Game" and spaces
            // survive.
            Process.Start(exePath, "-projectPath \"" + projectPath + "\"");


            if (closeAppOnProjectLaunch)
            {
                Application.Exit();
            }

            return true;
        }

        /// <summary>
        /// The folder of the executing assembly rather than the working directory. history.txt and
        /// settings.txt always live there.
        /// </summary>
        string GetCurrentDirectory()
        {
            var location = Assembly.GetExecutingAssembly().Location;
            var fi = new FileInfo(location);
            return fi.Directory.FullName;
        }

        string GetHistoryPath()
        {
            var path = GetCurrentDirectory();
            return Path.Combine(path, "history.txt");
        }

        string GetSettingsPath()
        {
            var path = GetCurrentDirectory();
            return Path.Combine(path, "settings.txt");
        }

        /// <summary>
        /// Creates an empty file on first use, and the using block closes it at once. Lines are
        /// trimmed and those starting with '#' are dropped. Blank lines stay in as empty strings,
        /// which AddProjectToGUI skips.
        /// </summary>
        IList<string> GetProjectHistory()
        {
            var path = GetHistoryPath();
            if (!File.Exists(path))
            {
                using (var fs = File.CreateText(path))
                {
                }
                return new string[] { };
            }
            var lines = File.ReadAllLines(path);
            var trimmedLines = new List<string>();
            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (!trimmedLine.StartsWith("#"))
                {
                    trimmedLines.Add(trimmedLine);
                }
            }
            return trimmedLines;
        }

        /// <summary>
        /// Writes a default file when none exists. Each line is split on spaces and tabs, and empty
        /// tokens are dropped. The first word is a case-insensitive key and the second its value.
        /// Only "true" in any case enables the option, lines with fewer than two words or unknown
        /// keys are ignored, and a later line overrides an earlier one.
        /// </summary>
        void LoadSettings()
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                using (var fs = File.CreateText(path))
                { }
                // Replaces the empty file just created with the default line, so the option starts
                // off.
                File.WriteAllText(path, "CloseAppOnProjectLaunch False");
            }
            var lines = File.ReadAllLines(path);
            var words = new List<string>();
            foreach (var line in lines)
            {
                words.Clear();
                var lineWords = line.Split(new char[] { ' ', '\t' });
                foreach (var lineWord in lineWords)
                {
                    lineWord.Trim();
                    if (lineWord.Length > 0)
                    {
                        words.Add(lineWord);
                    }
                }
                if (words.Count > 1)
                {
                    switch (words[0].ToLower())
                    {
                        case "closeapponprojectlaunch":
                            closeAppOnProjectLaunch = words[1].ToLower() == "true";
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a newline and then the paths joined with no separator. Every caller here passes
        /// one path, which gives one new line. The counter surrounds the write so the history
        /// watcher skips its reload, and the row is added directly instead.
        /// </summary>
        void AddProjectsToHistory(params string[] projectPaths)
        {
            ++isModifyingHistory;
            var path = GetHistoryPath();
            File.AppendAllText(path, Environment.NewLine + String.Join("", projectPaths));
            foreach (var item in projectPaths)
            {
                AddProjectToGUI(item, projectCollection);
            }
            --isModifyingHistory;
        }

        /// <summary>
        /// Filled only once. Start-menu results are applied after the registry ones, so for the
        /// same version the start-menu path wins. Editors installed after startup are not seen.
        /// </summary>
        private void PopulateUnityVersions()
        {
            if (_installedApplications == null)
            {
                _installedApplications = GetInstalledProgramsFromRegistry();

                var foundProgramsFromStartMenu = GetInstalledProgramsFromStartMenu();
                foreach (var item in foundProgramsFromStartMenu)
                {
                    _installedApplications[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Needs an exact key match and returns "" otherwise. Callers treat empty or nonexistent
        /// paths as not installed.
        /// </summary>
        string GetPathToUnityVersion(string unityVersion)
        {
            PopulateUnityVersions();
            if (_installedApplications.ContainsKey(unityVersion))
            {
                return _installedApplications[unityVersion];
            }
            return string.Empty;
        }

        /// <summary>
        /// Searches the all-users and current-user start-menu Programs folders for subfolders whose
        /// names start with "unity", at any depth. The shortcuts inside are resolved to their
        /// targets. A target counts when an Uninstall.exe sits beside it, and the version comes
        /// from that file's ProductName. Errors are logged and the entries found so far are
        /// returned.
        /// </summary>
        Dictionary<string, string> GetInstalledProgramsFromStartMenu()
        {
            var foundPrograms = new Dictionary<string, string>();
            try
            {
                var possiblePaths = new string[]{
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
            };

                foreach (var path in possiblePaths)
                {
                    var startMenuPath = Path.Combine(path, "Programs");
                    if (Directory.Exists(startMenuPath))
                    {
                        var dirInfo = new DirectoryInfo(startMenuPath);
                        if (dirInfo != null)
                        {
                            foreach (var program in dirInfo.EnumerateDirectories("unity*", SearchOption.AllDirectories))
                            {
                                var unityVersion = "";
                                var unityExe = "";
                                foreach (var file in program.EnumerateFiles())
                                {
                                    if (file != null)
                                    {
                                        // Keeps file names containing "nity" and drops those with
                                        // the listed substrings, so only editor shortcuts reach
                                        // GetShortcutTarget.
                                        if (file.Name.Contains("nity") && !file.Name.Contains(".url") && !file.Name.Contains("install") && !file.Name.Contains("ocument") && !file.Name.Contains("roblem"))
                                        {
                                            unityExe = GetShortcutTarget(file.FullName);
                                            if (File.Exists(unityExe))
                                            {
                                                var unityDir = Path.GetDirectoryName(unityExe);
                                                var uninstallExe = Path.Combine(unityDir, "Uninstall.exe");
                                                    if (File.Exists(uninstallExe))
                                                    {
                                                        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(uninstallExe);
                                                        if (info != null)
                                                        {
                                                            if (info.ProductName != null)
                                                            {
                                                                // Removes "Unity", spaces and "Install", then cuts
                                                                // at '('. "Unity 2019.4.1f1 (64-bit)" becomes
                                                                // "2019.4.1f1(64-bit)" and then "2019.4.1f1".
                                                                unityVersion = info.ProductName.Replace("Unity", "").Replace(" ", "").Replace("Install", "").Trim();
                                                                var parenthesisIndex = unityVersion.IndexOf('(');
                                                                if (parenthesisIndex != -1)
                                                                {
                                                                    unityVersion = unityVersion.Substring(0, parenthesisIndex);
                                                                }
                                                            }
                                                        }
                                                    }
                                                
                                            }
                                            
                                        }
                                    }
                                }
                                // Stored only after all files in the folder are scanned, and only
                                // when both an exe and a version were found.
                                if (!string.IsNullOrEmpty(unityExe) && !string.IsNullOrEmpty(unityVersion))
                                {
                                    foundPrograms[unityVersion] = unityExe;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLine(e.Message);
                WriteLine(e.StackTrace);
            }
            return foundPrograms;
        }

        /// <summary>
        /// Reads the target path out of a binary .lnk file, using the offsets noted inline. A file
        /// without the .lnk extension, or any read error, gives "".
        /// </summary>
        string GetShortcutTarget(string file)
        {
            try
            {
                if (Path.GetExtension(file).ToLower() != ".lnk")
                {
                    throw new Exception("Supplied file must be a .LNK file");
                }

                FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read);
                // Disposing the BinaryReader also closes the FileStream it wraps.
                using (System.IO.BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                    uint flags = fileReader.ReadUInt32();        // Read flags
                    fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                    if ((flags & 1) == 1)
                    {                      // Bit 1 set means we have to
                                           // skip the shell item ID list               
                        uint offset = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                        fileStream.Seek(offset, SeekOrigin.Current); // Seek past it (to the file locator info)
                    }

                    long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                                                                 // structure begins
                    uint totalStructLength = fileReader.ReadUInt32(); // read the length of the whole struct
                    fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                    uint fileOffset = fileReader.ReadUInt32(); // read offset to base pathname
                                                               // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                    fileStream.Seek((fileInfoStartsAt + fileOffset), SeekOrigin.Begin); // Seek to beginning of
                                                                                        // base pathname (target)
                    long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2; // read
                                                                                                        // the base pathname. The 2 terminating nulls are not needed.
                    char[] linkTarget = fileReader.ReadChars((int)pathLength); // should be unicode safe
                    var link = new string(linkTarget);

                    // When the text holds a "\0\0" pair, the part from that pair through the next
                    // null after the following "\\" is cut out, and the text before and after it
                    // is joined.
                    int begin = link.IndexOf("\0\0");
                    if (begin > -1)
                    {
                        int end = link.IndexOf("\\\\", begin + 2) + 2;
                        end = link.IndexOf('\0', end) + 1;

                        string firstPart = link.Substring(0, begin);
                        string secondPart = link.Substring(end);

                        return firstPart + secondPart;
                    }
                    else
                    {
                        return link;
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Checks each uninstall key under each root and keeps entries whose DisplayName is exactly
        /// "Unity". DisplayVersion becomes the key and DisplayIcon the exe path, and the path must
        /// exist. A missing key is skipped, a bad entry is ignored, and a later duplicate version
        /// overwrites an earlier one.
        /// </summary>
        Dictionary<string, string> GetInstalledProgramsFromRegistry()
        {
            Dictionary<string, string> unityVersions = new Dictionary<string, string>();
            try
            {
                string[] registryNames = new[]{
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"};
                Microsoft.Win32.RegistryKey[] rootKeys = new[]{
                Microsoft.Win32.Registry.LocalMachine,
                Microsoft.Win32.Registry.CurrentUser,
                Microsoft.Win32.Registry.CurrentConfig
                };
                foreach (var rootKey in rootKeys)
                {
                    foreach (var registryName in registryNames)
                    {
                        using (var uninstallRegistry = rootKey.OpenSubKey(registryName))
                        {
                            if (uninstallRegistry == null)
                            { continue; }
                            foreach (var programKeyName in uninstallRegistry.GetSubKeyNames())
                            {
                                using (var programRegistry = uninstallRegistry.OpenSubKey(programKeyName))
                                {
                                    try
                                    {
                                        // Prefixing "" turns a missing value, returned as null,
                                        // into an empty string, so the comparisons below never see
                                        // null.
                                        var displayName = "" + programRegistry.GetValue("DisplayName");
                                        if (displayName != "Unity")
                                        {
                                            continue;
                                        }
                                        var programPath = "" + programRegistry.GetValue("DisplayIcon");
                                        var programVersion = "" + programRegistry.GetValue("DisplayVersion");
                                        programVersion = programVersion.Trim();
                                        if (File.Exists(programPath) && !string.IsNullOrEmpty(programPath) && !string.IsNullOrEmpty(programVersion))
                                        {
                                            unityVersions[programVersion] = programPath;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        //Ignore
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLine(e.Message);
                WriteLine(e.StackTrace);
            }
            return unityVersions;
        }

        /// <summary>
        /// Static, with a null status bar, so the line goes only to the console and the log.
        /// </summary>
        static void WriteUsage()
        {
            WriteLine("Usage: UnityLauncher.exe <UnityProjectPath>", null);
        }
    }
}
