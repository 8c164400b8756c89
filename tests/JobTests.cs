/*
 * Drives the launcher's window end to end. Each test lays out projects, editor scripts, history
 * and settings in the temp folder, builds a Program through Start, then clicks buttons and menus
 * or calls private handlers, and checks the rows, menus, log and files that result. Editors are
 * shell scripts that write their arguments to a file, so ArgumentsOf shows what a launch passed.
 * Tests that wait on file changes or on the window closing show the window first, then pump
 * messages with WaitFor until the expected state appears.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace UnityLauncher.Tests
{
    /// <summary>One test a job of the launcher, driven through its window as a user drives it.</summary>
    public class JobTests : Launcher
    {
        [Fact]
        public void Start_ShowsMenusStatusAndOneRowPerExistingProject()
        {
            // With neither file present, starting is expected to write the default setting and
            // create the history file.
            Start();
            Assert.Equal("CloseAppOnProjectLaunch False", File.ReadAllText(SettingsPath));
            Assert.True(File.Exists(HistoryPath));

            var missing = Path.Combine(Temp, "Missing");
            // History holds an existing project, a commented line and a path that doesn't exist.
            // Only the first should become a row, the missing path should be logged as ignored,
            // and the commented line should not be logged at all.
            File.WriteAllLines(HistoryPath, new[] { Project("Game"), "#" + missing + "2", missing });
            var program = Start();

            Assert.Equal("Unity Launcher v0.12", program.Text);
            Assert.Equal(new[] { "File", "Installations", "Help" }, program.Controls.OfType<MenuStrip>().Single().Items.Cast<ToolStripItem>().Select(item => item.Text));
            Assert.Matches(@"Found \d+ unity versions? installed on this system\.", Log);
            // The tests count project rows by their '...' button.
            Assert.Single(Rows(program), row => row.Text == "...");
            Assert.Contains("Ignoring path '" + missing + " since", Log);
            Assert.DoesNotContain(missing + "2", Log);
        }

        [Fact]
        public void InstalledEditors_ListedByMajorVersionNewestFirstAndStarted()
        {
            // Two editors come from registry uninstall keys. A third comes only from a Start-menu
            // link, whose folder name and Uninstall.exe both carry 5.6.7f1.
            Register("2019.3.2f1", Editor("2019.3/Unity"));
            Register("2019.4.1f1", Editor("2019.4/Unity"));
            var fromStartMenu = Editor("5.6/Unity");
            WriteUninstall(Path.GetDirectoryName(fromStartMenu), "Unity 5.6.7f1 (64-bit)");
            // Temp is the current directory, where Mono's Start-menu folders lead, so the link
            // under Programs is where the program looks.
            WriteLink(Path.Combine(Temp, "Programs/unity 5.6.7f1/Unity.lnk"), fromStartMenu, false);

            var program = Start();

            var majors = Menu(program, "Installations").DropDownItems.Cast<ToolStripItem>().Select(item => item.Text).ToList();
            // Majors are expected newest first, and the menu should end with a separator (empty
            // text) and 'Get Unity'.
            Assert.True(majors.IndexOf("2019") < majors.IndexOf("5"));
            Assert.Equal(new[] { "", "Get Unity" }, majors.Skip(majors.Count - 2));
            // Within a major, versions are expected newest first too.
            Assert.Equal(new[] { "2019.4.1f1", "2019.3.2f1" }, Menu(program, "Installations", "2019").DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
            Menu(program, "Installations", "5", "5.6.7f1").PerformClick();
            // Starting an editor from the menu passes no arguments. echo still writes a newline,
            // so the file is non-empty and trims to ''.
            Assert.Equal("", ArgumentsOf(fromStartMenu));
        }

        [Fact]
        public void ProjectRow_ShowsOpenGetOrOpenFolderWithNameBranchAndIcon()
        {
            Register("2019.4.1f1", Editor("Unity"));
            // The branch comes from Repo/.git/HEAD, one folder above the project. The row shows
            // only its last segment: 'levels' of refs/heads/feature/levels.
            var named = Project("Repo/Named", "2019.4.1f1");
            Directory.CreateDirectory(Path.Combine(Temp, "Repo/.git"));
            File.WriteAllText(Path.Combine(Temp, "Repo/.git/HEAD"), "ref: refs/heads/feature/levels");
            // The commented '#name' line is skipped, so the row shows Racer. The icon path is
            // relative to the project folder.
            File.WriteAllText(Path.Combine(named, "unitylauncher.txt"), "#name=Commented\nname=Racer\nicon=Art/icon.png");
            Directory.CreateDirectory(Path.Combine(named, "Art"));
            new Bitmap(3, 2).Save(Path.Combine(named, "Art/icon.png"));
            var old = Project("Old", "2000.1.0f1");
            // This makes three rows: an installed version, a version with no editor, and a project
            // without ProjectVersion.txt.
            File.WriteAllLines(HistoryPath, new[] { named, old, Project("Plain") });

            var program = Start();

            // The main button of each row sits at Left 5. Its caption depends on whether the
            // project's version is installed, missing, or unknown.
            Assert.Equal(new[] { "Open (2019.4.1f1)", "Get (2000.1.0f1)", "Open Folder" },
                Rows(program).OfType<Button>().Where(button => button.Left == 5).Select(button => button.Text));
            Assert.Equal(Color.LightSlateGray, Row(program, "Get").BackColor);
            Assert.Equal("Racer\nlevels", Row(program, "Racer").Text);
            // Without a name setting, the row shows the last two folders joined with a backslash,
            // and an empty branch line.
            Assert.Equal(Path.GetFileName(Temp) + "\\Old\n", Row(program, Path.GetFileName(Temp)).Text);
            var icons = Rows(program).OfType<PictureBox>().ToArray();
            // The first row uses its own 3×2 icon. The row without one gets the 32×32 default,
            // which comes from UnityLauncher.exe as the entry assembly set up in Launcher.
            Assert.Equal(new Size(3, 2), icons[0].Image.Size);
            Assert.Equal(new Size(32, 32), icons[1].Image.Size);
        }

        [Fact]
        public void OpenProject_StartsEditorWithProjectPathAndClosesWhenSet()
        {
            var editor = Register("2019.4.1f1", Editor("Unity"));
            var project = Project("Game", "2019.4.1f1");
            File.WriteAllLines(HistoryPath, new[] { project });
            // Lowercase 'true' still counts, as RuleTests checks, so the window should hide after
            // the launch.
            File.WriteAllText(SettingsPath, "CloseAppOnProjectLaunch true");
            var program = Start();
            // Shown first, so that Visible turning false proves the window was hidden.
            program.Show();

            Row(program, "Open").PerformClick();

            Assert.Equal("-projectPath " + project, ArgumentsOf(editor));
            Assert.True(WaitFor(() => !program.Visible));
        }

        [Fact]
        public void OpenWith_StartsProjectWithChosenVersion()
        {
            Register("2019.4.1f1", Editor("2019.4/Unity"));
            var other = Register("2019.3.2f1", Editor("2019.3/Unity"));
            var project = Project("Game", "2019.4.1f1");
            File.WriteAllLines(HistoryPath, new[] { project });
            var program = Start();
            program.Show();
            // The open-with menu is a private ContextMenu field, reached by reflection.
            var versions = Get<ContextMenu>(program, "contextMenuUnityVersions");
            // Mono's menu runs its own loop until closed, so it is closed once it shows.
            versions.Popup += (sender, e) => program.BeginInvoke((MethodInvoker)delegate
            {
                // BeginInvoke runs this only once the menu's loop pumps messages, after the popup
                // is shown. Deactivating the private tracker ends that loop, so the click on '...'
                // returns.
                var tracker = typeof(Menu).GetProperty("Tracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(versions);
                tracker.GetType().GetMethod("Deactivate", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(tracker, null);
            });

            Row(program, "...").PerformClick();
            // The 2019 submenu is looked up by its Name key, then the older version is picked by
            // its text.
            versions.MenuItems["2019"].MenuItems.Cast<MenuItem>().Single(item => item.Text == "2019.3.2f1").PerformClick();

            // The project's own version is 2019.4.1f1, yet the chosen editor gets the launch.
            Assert.Equal("-projectPath " + project, ArgumentsOf(other));
        }

        [Fact]
        public void CommandLine_StartsProjectBeforeListOrLogsUsage()
        {
            var editor = Register("2019.4.1f1", Editor("Unity"));
            var project = Project("My Game", "2019.4.1f1");

            // A path with a space is given as two arguments, as an unquoted shell would split it.
            // The test expects them rejoined to Temp/My Game.
            var program = Start(Path.Combine(Temp, "My"), "Game");

            Assert.Equal("-projectPath " + project, ArgumentsOf(editor));
            // The launch also records the project in history and lists it as one row.
            Assert.Contains(project, File.ReadAllLines(HistoryPath));
            Assert.Single(Rows(program), row => row.Text == "Open (2019.4.1f1)");
            Assert.DoesNotContain("Usage:", Log);
            // A path that doesn't exist should log the usage line instead.
            Start(Path.Combine(Temp, "Nothing"));
            Assert.Contains("Usage: UnityLauncher.exe <UnityProjectPath>", Log);
        }

        [Fact]
        public void DragAndDrop_AddsUnityFoldersAndRefusesExecutables()
        {
            var program = Start();
            // The dropped Drop folder is not a project itself. The test expects the Game project
            // two levels inside it to be added.
            var nested = Project("Drop/Sub/Game");
            Directory.CreateDirectory(Path.Combine(nested, "Assets"));
            var plain = Project("Plain");
            // The exe file is never created; the test expects it to be refused and logged all the
            // same.
            var exe = Path.Combine(Temp, "Tool.exe");
            var data = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(Temp, "Drop"), plain, exe });

            // The private drop handler is called directly, with Link both allowed and chosen.
            Call(program, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Link, DragDropEffects.Link));

            // Empty history lines are ignored, and entries keep the drop order.
            Assert.Equal(new[] { nested, plain }, File.ReadAllLines(HistoryPath).Where(line => line != ""));
            Assert.Equal(2, Rows(program).Count(row => row.Text == "..."));
            Assert.Contains("Dropped exe or lnk " + exe, Log);
        }

        [Fact]
        public void LiveList_FollowsHistorySettingsAndBranchChangesAndReload()
        {
            var project = Project("Game");
            Directory.CreateDirectory(Path.Combine(project, ".git"));
            File.WriteAllText(Path.Combine(project, ".git/HEAD"), "ref: refs/heads/main");
            File.WriteAllText(Path.Combine(project, "unitylauncher.txt"), "name=Named");
            new Bitmap(3, 2).Save(Path.Combine(project, "icon.png"));
            File.WriteAllLines(HistoryPath, new[] { project });
            var program = Start();
            // Shown, and with cross-thread checks on, a watcher that touches the window off its thread throws.
            program.Show();
            // This global switch is turned off again in Dispose, so it can't leak into later
            // tests.
            Control.CheckForIllegalCrossThreadCalls = true;

            File.WriteAllLines(HistoryPath, new[] { project, Project("Other") });
            // Rewriting history should add the new project without a reload.
            Assert.True(WaitFor(() => Rows(program).Count(row => row.Text == "...") == 2));

            var named = Row(program, "Named");
            var shown = 0; // TextChanged follows only a name that reached the window
            named.TextChanged += (sender, e) => shown++;
            // The name and an icon are set in one write. The name must reach the window, and the
            // branch line stays main.
            File.WriteAllText(Path.Combine(project, "unitylauncher.txt"), "name=Renamed\nicon=icon.png");
            Assert.True(WaitFor(() => shown > 0));
            Assert.Equal("Renamed\nmain", named.Text);

            File.WriteAllText(Path.Combine(project, ".git/HEAD"), "ref: refs/heads/release");
            // A HEAD change alone should update the branch line.
            Assert.True(WaitFor(() => named.Text == "Renamed\nrelease"));
            // Read only now, well past the 100 ms retry that a failed icon update falls back from.
            Assert.Equal(new Size(3, 2), Rows(program).OfType<PictureBox>().First().Image.Size);

            // With the panel emptied by hand, Reload Projects must rebuild both rows at once, with
            // no wait.
            Get<Panel>(program, "projectCollection").Controls.Clear();
            Menu(program, "File", "Reload Projects").PerformClick();
            Assert.Equal(2, Rows(program).Count(row => row.Text == "..."));
        }

        [Fact]
        public void ProjectSettings_IconClickWritesTemplate()
        {
            var project = Project("Game");
            File.WriteAllLines(HistoryPath, new[] { project });
            var program = Start();

            // Under Mono the template can't be handed on to an editor, so opening it throws.
            Record.Exception(() => Call(Rows(program).OfType<PictureBox>().Single(), "OnClick", EventArgs.Empty));

            // The template comments out every field, so by the settings-line rule it sets no name
            // or icon until a '#' is removed.
            Assert.Equal("#Remove the comment char # to use the fields\n#name=ProjectName\n#icon=Relative/Path/To/Icon.png",
                File.ReadAllText(Path.Combine(project, "unitylauncher.txt")));
        }

        [Fact]
        public void Help_AboutShowsChangeLogAndTipsAndViewLogShowsLog()
        {
            var program = Start();

            // DialogText closes each modal dialog once it is shown, returning its title and text.
            var about = DialogText(Menu(program, "Help", "About").PerformClick);
            var log = DialogText(Menu(program, "Help", "View Log").PerformClick);

            Assert.StartsWith("About\nUnity Launcher v0.12, a program by", about);
            Assert.Contains("0.12 Fixed a crash bug when searching for installed Unity applications", about);
            Assert.Contains("Tips:\n\nYou can drag a Unity project folder onto the exe file", about);
            // View Log should show the log exactly as held in Program's static field.
            Assert.Equal("Log\n" + Log, log);
        }
    }
}
