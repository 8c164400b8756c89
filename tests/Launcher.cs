/*
 * Base class for the launcher tests. Each test object gets a fresh temp folder as its current
 * directory and clears history, settings and the log. Tests then build projects, editor scripts,
 * registry keys, links and an Uninstall.exe through the helpers, and Dispose undoes all of it. A
 * static constructor runs the program's Main once before any test. Private members of Program are
 * reached by reflection through Get, Set and Call, while WaitFor, Rows, Row, Menu and DialogText
 * let tests drive the window and wait on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UnityLauncher.Tests
{
    /// <summary>
    /// Test data made by the tests: project folders in a temp dir (also the current directory, where
    /// Mono's empty Start-menu folders lead), history.txt and settings.txt beside the built exe,
    /// editors registered under CurrentUser and removed afterwards, and editor scripts that record
    /// their arguments.
    /// </summary>
    public class Launcher : IDisposable
    {
        /// <summary>
        /// Each registered version gets its own subkey, this prefix plus the version, e.g.
        /// 'UnityLauncherTest 2019.4.1f1'.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UnityLauncherTest ";
        /// <summary>
        /// Static is included because log is a static field of Program.
        /// </summary>
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static readonly string ExeFolder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        /// <summary>
        /// History and settings sit beside the built exe and are shared by every test. That is why
        /// parallel runs are turned off and each test object deletes both files first.
        /// </summary>
        public static readonly string HistoryPath = Path.Combine(ExeFolder, "history.txt");
        public static readonly string SettingsPath = Path.Combine(ExeFolder, "settings.txt");
        /// <summary>
        /// A random name per test object, so tests never share project folders.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "launcher-" + Path.GetRandomFileName());
        readonly string startDirectory = Environment.CurrentDirectory;
        readonly List<string> versions = new List<string>();
        /// <summary>
        /// Every started Program is kept so Dispose can quiet and dispose it.
        /// </summary>
        readonly List<Program> programs = new List<Program>();

        static Launcher()
        {
            // The program is started once through Main and its window closed when idle. This also
            // makes UnityLauncher.exe the entry assembly, which holds the default project icon.
            EventHandler close = null;
            // close is declared before the lambda so the handler can remove itself. Once the loop
            // idles, it closes the first open form, so ExecuteAssembly returns instead of
            // blocking.
            close = (sender, e) => { Application.Idle -= close; Application.OpenForms[0].Close(); };
            Application.Idle += close;
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location);
        }

        public Launcher()
        {
            Directory.CreateDirectory(Temp);
            // Temp doubles as the current directory, so relative paths and the Start-menu folders
            // point into it.
            Environment.CurrentDirectory = Temp;
            File.Delete(HistoryPath);
            File.Delete(SettingsPath);
            // log is static and outlives each Program, so it is emptied for every test.
            typeof(Program).GetField("log", Members).SetValue(null, "");
        }

        public void Dispose()
        {
            foreach (var program in programs)
            {
                // The history watcher can't be disposed; the program's own guard keeps it quiet.
                Set(program, "isModifyingHistory", 1);
                // Project watchers are disposed so they stop raising events before their folders
                // are deleted.
                Get<List<FileSystemWatcher>>(program, "projectWatchers").ForEach(watcher => watcher.Dispose());
                program.Dispose();
            }
            foreach (var version in versions)
            {
                // Each version must be registered once per test, because DeleteSubKeyTree throws
                // for a key that is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + version);
            }
            // The cross-thread check is process-wide, so it is reset here whatever the test set.
            Control.CheckForIllegalCrossThreadCalls = false;
            // The current directory is restored before Temp is deleted, so the process no longer
            // stands in it.
            Environment.CurrentDirectory = startDirectory;
            Directory.Delete(Temp, true);
        }

        public static string Log
        {
            get { return (string)typeof(Program).GetField("log", Members).GetValue(null); }
        }

        public Program Start(params string[] args)
        {
            var program = new Program(args);
            programs.Add(program);
            return program;
        }

        public static T Get<T>(object target, string field)
        {
            // Get, Set and Call look members up by name on the runtime type, public or not,
            // instance or static. A misspelled name ends in a NullReferenceException.
            return (T)target.GetType().GetField(field, Members).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, Members).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // The overload is chosen by the runtime types of args, so no argument may be null.
            return target.GetType().GetMethod(method, Members, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        /// <summary>A project folder under the temp dir, with ProjectVersion.txt when a version is given.</summary>
        public string Project(string name, string version = null)
        {
            var path = Path.Combine(Temp, name);
            // ProjectSettings is created every time, so a project folder exists even when no
            // version is given.
            Directory.CreateDirectory(Path.Combine(path, "ProjectSettings"));
            if (version != null)
            {
                // The version file holds the line the launcher reads, e.g. 'm_EditorVersion:
                // 2019.4.1f1'.
                File.WriteAllText(Path.Combine(path, "ProjectSettings/ProjectVersion.txt"), "m_EditorVersion: " + version + "\nm_StandardAssetsVersion: 0\n");
            }
            return path;
        }

        /// <summary>An editor script that writes its arguments to <c>&lt;editor&gt;.args</c>.</summary>
        public string Editor(string name)
        {
            var path = Path.Combine(Temp, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The script writes all its arguments, space-joined, to the editor path plus .args.
            // With none, echo writes only a newline.
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            // Waiting for chmod makes the script executable before any launch.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        public static string ArgumentsOf(string editor)
        {
            var path = editor + ".args";
            // The script may run after the launch returns, so this waits up to ten seconds for
            // non-empty output; a lone newline counts.
            WaitFor(() => File.Exists(path) && new FileInfo(path).Length > 0);
            // null means the editor was never started within the wait.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        public string Register(string version, string editor)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + version))
            {
                // DisplayIcon points at the editor itself, and DisplayVersion is the version the
                // Installations menu lists.
                key.SetValue("DisplayName", "Unity");
                key.SetValue("DisplayIcon", editor);
                key.SetValue("DisplayVersion", version);
            }
            versions.Add(version);
            return editor;
        }

        /// <summary>Uninstall.exe beside an editor, carrying the installer's ProductName.</summary>
        public static void WriteUninstall(string folder, string productName)
        {
            // The dynamic assembly is saved into folder, so the file sits beside the editor.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Uninstall"), AssemblyBuilderAccess.Save, folder);
            assembly.DefineVersionInfoResource(productName, "1.0", null, null, null);
            assembly.DefineDynamicModule("Uninstall.exe", "Uninstall.exe");
            assembly.Save("Uninstall.exe");
        }

        /// <summary>A shell link whose LinkInfo holds the target as its local base path.</summary>
        public static void WriteLink(string lnk, string target, bool withIdList)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            using (var writer = new BinaryWriter(File.Create(lnk)))
            {
                // The header size 0x4C comes first, then 16 zero bytes and the flags. The padding
                // then fills up to 0x4C after the 4 + 16 + 4 = 0x18 bytes already written.
                writer.Write(0x4C);
                writer.Write(new byte[16]);
                writer.Write(withIdList ? 3 : 2); // HasLinkTargetIDList, HasLinkInfo
                writer.Write(new byte[0x4C - 0x18]);
                if (withIdList)
                {
                    // A six-byte ID list follows its size; a reader must skip it to reach
                    // LinkInfo.
                    writer.Write((ushort)6);
                    writer.Write(new byte[] { 4, 0, 1, 2, 0, 0 });
                }
                // The target plus two NULs: the first ends the base path, the second is the empty
                // suffix string.
                var paths = Encoding.ASCII.GetBytes(target + "\0\0"); // base path, empty suffix
                // Seven ints, 0x1C bytes, form the LinkInfo header. The total counts them plus the
                // paths, e.g. 0x1C + 25 = 53 for '/opt/Unity/Editor/Unity'.
                writer.Write(0x1C + paths.Length);
                writer.Write(0x1C);
                writer.Write(1);
                writer.Write(0);
                // The base path starts right after the header, at 0x1C.
                writer.Write(0x1C);
                writer.Write(0);
                // The suffix offset points at the last NUL (52 in that example), so the suffix
                // reads as empty.
                writer.Write(0x1C + paths.Length - 1);
                writer.Write(paths);
            }
        }

        /// <summary>Pumps messages until done, for ten seconds at most.</summary>
        public static bool WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents pumps the message loop, so invoked callbacks, timers and UI updates run
            // while waiting.
            while (!done() && watch.Elapsed.TotalSeconds < 10)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            // done is checked once more, so a condition that turned true during the last sleep
            // still returns true.
            return done();
        }

        public static Control[] Rows(Program program)
        {
            return Get<Panel>(program, "projectCollection").Controls.Cast<Control>().ToArray();
        }

        public static Button Row(Program program, string textStart)
        {
            // Returns the first button whose text starts with textStart, and throws when none
            // matches.
            return Rows(program).OfType<Button>().First(button => button.Text.StartsWith(textStart));
        }

        public static ToolStripMenuItem Menu(Program program, params string[] path)
        {
            // Walks the menu path by exact item text. An empty path returns null.
            var items = program.Controls.OfType<MenuStrip>().Single().Items;
            ToolStripMenuItem item = null;
            foreach (var text in path)
            {
                item = items.OfType<ToolStripMenuItem>().First(i => i.Text == text);
                items = item.DropDownItems;
            }
            return item;
        }

        /// <summary>Runs open, which shows a dialog, and returns the dialog's text once it is shown, closing it.</summary>
        public static string DialogText(Action open)
        {
            string text = null;
            // open blocks in the dialog's own loop. A WinForms timer, whose Tick runs inside that
            // loop, polls for the modal form every 100 ms.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(form => form.Modal);
                    if (dialog != null)
                    {
                        timer.Stop();
                        // Collects the title, a newline, then the first control's text. Close ends
                        // the dialog, so open returns.
                        text = dialog.Text + "\n" + dialog.Controls[0].Text;
                        dialog.Close();
                    }
                };
                timer.Start();
                open();
            }
            // Stays null if open returned without a modal dialog appearing.
            return text;
        }
    }
}
