/*
 * Runs a git command in a project folder and shows its output in a window. The constructor builds
 * a read-only text box and, for the Pull, Status and Log actions, calls StartProcess with the
 * matching git arguments. StartProcess launches git with redirected output, and both output and
 * error lines go through ProcessAsyncDisplay, which posts them to the UI thread for WriteLine.
 * While git runs, a 250 ms timer appends a dot on each tick. Once git has exited, the timer tears
 * itself down and prints the elapsed seconds.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;


namespace UnityLauncher
{
	public class GitForm : Form
	{
		public enum Action
		{
			Status,
			Pull,
			Push,
			Commit,
			Log,
		}
		Program program;
		string projectPath;
		Action action;

		RichTextBox tb;
		System.Windows.Forms.Timer timer;
		/// <summary>
		/// This is captured on the thread that calls StartProcess, so lines from the reader threads
		/// can be posted back to it.
		/// </summary>
		SynchronizationContext _syncContext;
		Process process;
		DateTime processStart;
	
		public GitForm(Action action, Program program, string projectPath, Icon icon)
		{
			this.action = action;
			this.projectPath = projectPath;
			Icon = icon;
			this.program = program;
			Width = 600;
			Height = 400;
			Text = action.ToString();

			tb = new RichTextBox();
			tb.Text = action + " " + projectPath + "\n";
			tb.Dock = DockStyle.Fill;
			tb.WordWrap = true;
			tb.DetectUrls = true;
			tb.ReadOnly = true;
			this.Controls.Add(tb);

			switch (action)
			{
			case Action.Pull:
				StartProcess(program.gitpath, projectPath, "pull");
				break;
			
			case Action.Status:
				StartProcess(program.gitpath, projectPath, "status");
				break;

			case Action.Log:
				StartProcess(program.gitpath, projectPath, "log --pretty=oneline HEAD");
				break;
			}
		}

		/// <summary>
		/// This runs on the UI thread. Unhooking and disposing the timer after exit stops later
		/// ticks from checking a finished process again.
		/// </summary>
		void Timer_Tick(object sender, System.EventArgs e)
		{
			if (process.HasExited)
			{
				timer.Tick -= new EventHandler(Timer_Tick);
				timer.Stop();
				timer.Dispose();
				WriteLine("Done in " + (DateTime.Now - processStart).TotalSeconds + " seconds.");
			}
			else
				tb.AppendText(".");
		}

		void StartProcess(string exe, string workingDirectory, string arguments)
		{
			_syncContext = SynchronizationContext.Current;

			timer = new System.Windows.Forms.Timer();
			timer.Interval = 250;
			timer.Tick += new EventHandler(Timer_Tick);
			processStart = DateTime.Now;

			process = new Process {
				StartInfo = new ProcessStartInfo {
					FileName = exe,
					Arguments = arguments,
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					WorkingDirectory = workingDirectory,
				}
			};
			
			// When set, GIT_SSH tells git which SSH program to use, and the value is wrapped in
			// double quotes.
			if (program.gitssh != null)
			{
				process.StartInfo.EnvironmentVariables["GIT_SSH"] = "\"" + program.gitssh + "\"";
			}
			process.OutputDataReceived += (object sender, DataReceivedEventArgs args) => { ProcessAsyncDisplay(args.Data); };
			process.ErrorDataReceived += (object sender, DataReceivedEventArgs args) => { ProcessAsyncDisplay(args.Data); };

			WriteLine(process.StartInfo.Arguments + " GIT_SSH " + process.StartInfo.EnvironmentVariables["GIT_SSH"]);
			process.Start();
			// The timer asks the process whether it has exited, so it starts only after the process does.
			timer.Start();
			// Line reading begins only after Start, because the asynchronous readers need a
			// running process.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}

		void ProcessAsyncDisplay(string output)
		{
		    // This method is called in a separate thread, so the UI work needs to be
		    // sent back to the UI thread using the SynchronizationContext captured in StartProcess:
			_syncContext.Post(_ =>
			{
				WriteLine(output);
			}, null);
		}

		void WriteLine(string output)
		{
			// Data is null when a redirected stream closes, and empty lines are also skipped, so
			// neither adds a line break.
			if (this.tb == null || String.IsNullOrEmpty(output))
				return;
			tb.AppendText(output);
			tb.AppendText("\n");
		}
	}
}
