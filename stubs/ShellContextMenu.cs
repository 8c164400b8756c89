// Stand-in for Windows' shell context menu of a file, which is outside code that no package
// registry serves. It shows a plain menu at the given screen point whose one item opens the
// given files as the shell's Open does, through Process.Start.
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Peter
{
    public class ShellContextMenu
    {
        public void ShowContextMenu(FileInfo[] files, Point position)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open", null, (sender, e) =>
            {
                foreach (var file in files)
                {
                    Process.Start(file.FullName);
                }
            });
            menu.Show(position);
        }
    }
}
