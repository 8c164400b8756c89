/*
 * Shows a 400-pixel about window whose single label lists the given title, change log and tips,
 * and which opens a web page when clicked.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace UnityLauncher {
	public class AboutForm: Form {
		public AboutForm(string Title, string[] changeLog, string[] tips) {
			Width = 400;
			Height = 400;
			Text = "About";

			var text = new StringBuilder(
				String.Format("{0}, a program by @exampledev\nIcon by Alex Sample\n\nChangeLog:\n\n", Title)
			);
			// Each change log entry goes on its own line; an empty array adds only a blank line.
			text.AppendLine(String.Join("\n", changeLog));
			text.AppendLine();
			text.AppendLine("Tips:");
			text.AppendLine();
			text.AppendLine(String.Join("\n", tips));

			var l = new Label();
			l.Text = text.ToString();
			l.Dock = DockStyle.Fill;
			l.TextAlign = ContentAlignment.TopLeft;
			l.Location = new Point(5, 5);
			l.Padding = new Padding(10);
			// A click anywhere on the label opens the link through the shell's default handler.
			l.Click += (x, x1) => {
				Process.Start("https://twitter.com/exampledev");
			};

			Controls.Add(l);
		}
	}
}
