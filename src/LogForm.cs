/*
 * Shows a log string in a word-wrapped rich text box filling a titled 600-pixel window.
 */
using System.Windows.Forms;

namespace UnityLauncher {
	public class LogForm: Form {
		public LogForm(string Title, string Log) {
			Width = 600;
			Height = 600;
			Text = Title;

			var box = new RichTextBox();
			box.Text = Log;
			box.WordWrap = true;
			box.Dock = DockStyle.Fill;

			Controls.Add(box);
		}
	}
}
