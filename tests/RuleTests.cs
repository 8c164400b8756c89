/*
 * Checks the launcher's rules one at a time. Each test starts a Program and then calls one private
 * method through Call, or reads a private field. It compares the result, the log or the history
 * file against worked inputs.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UnityLauncher.Tests
{
    /// <summary>The rules the jobs rest on, reached by reflection where they are private.</summary>
    public class RuleTests : Launcher
    {
        [Fact]
        public void ProjectVersion_FromProjectVersionTxtElseAssetDatabase3()
        {
            var program = Start();
            var unity4 = Project("Unity4");
            Directory.CreateDirectory(Path.Combine(unity4, "Library"));
            // With no version in ProjectVersion.txt, the test expects the version 4.6.2f1 embedded
            // in Library/assetDatabase3 to be read.
            File.WriteAllBytes(Path.Combine(unity4, "Library/assetDatabase3"), new byte[] { 0, 0, 0, 11, (byte)'v', (byte)'9', 0, (byte)'4', (byte)'.', (byte)'6', (byte)'.', (byte)'2', (byte)'f', (byte)'1', 0, 0, 7 });
            var noVersion = Project("NoVersion");
            // A version file without m_EditorVersion and no assetDatabase3 should give '' and log
            // the missing key.
            File.WriteAllText(Path.Combine(noVersion, "ProjectSettings/ProjectVersion.txt"), "m_StandardAssetsVersion: 0\n");

            Assert.Equal("5.6.1f1", Call(program, "GetUnityVersionFromProjectPath", Project("Unity5", "5.6.1f1")));
            Assert.Equal("4.6.2f1", Call(program, "GetUnityVersionFromProjectPath", unity4));
            Assert.Equal("", Call(program, "GetUnityVersionFromProjectPath", noVersion));
            Assert.Contains("File did not contain 'm_EditorVersion'", Log);
        }

        [Fact]
        public void SettingsLine_MatchesOnlyTheWholeUncommentedKey()
        {
            var program = Start();

            // Spaces around key and value are trimmed. A longer key, a leading '#' or an empty
            // value all give null.
            Assert.Equal("Racer", Call(program, "GetValueOfSettingsLine", "  name = Racer ", "name"));
            Assert.Null(Call(program, "GetValueOfSettingsLine", "names=Racer", "name"));
            Assert.Null(Call(program, "GetValueOfSettingsLine", "#name=Racer", "name"));
            Assert.Null(Call(program, "GetValueOfSettingsLine", "name=", "name"));
        }

        [Fact]
        public void ProjectName_IsTheLastTwoFolders()
        {
            var program = Start();

            // Slashes of both kinds, doubled or trailing, split alike, and the last two folders
            // are joined with a backslash.
            Assert.Equal("Games\\MyProj", Call(program, "ShowLastFolders", "C:\\Work/Games//MyProj/", 2));
            // With only one folder present, that one is returned.
            Assert.Equal("MyProj", Call(program, "ShowLastFolders", "/MyProj", 2));
        }

        [Fact]
        public void ShortcutTarget_SkipsTheItemIdListAndRefusesOtherFiles()
        {
            var program = Start();
            var lnk = Path.Combine(Temp, "Unity.lnk");
            // withIdList is true, so the reader must skip the item ID list before LinkInfo.
            WriteLink(lnk, "/opt/Unity/Editor/Unity", true);
            File.Copy(lnk, lnk + ".url");

            Assert.Equal("/opt/Unity/Editor/Unity", Call(program, "GetShortcutTarget", lnk));
            // The same bytes under a .url name give ''.
            Assert.Equal("", Call(program, "GetShortcutTarget", lnk + ".url"));
        }

        [Fact]
        public void Settings_CloseAppOnProjectLaunchOnlyWhenTrueInAnyCase()
        {
            // Key and value match in any case, a tab may separate them, and '#' lines are skipped.
            File.WriteAllText(SettingsPath, "# comment\ncloseapponprojectlaunch\tTRUE");
            Assert.True(Get<bool>(Start(), "closeAppOnProjectLaunch"));

            // A value other than true, such as yes, leaves the setting false.
            File.WriteAllText(SettingsPath, "CloseAppOnProjectLaunch yes");
            Assert.False(Get<bool>(Start(), "closeAppOnProjectLaunch"));
        }

        [Fact]
        public void History_AddsAPathOnlyOnce()
        {
            var project = Project("Game");
            // The stored path has spaces around it, yet it still counts as the same project.
            File.WriteAllLines(HistoryPath, new[] { "  " + project + "  " });
            var program = Start();

            // Returns false for a path already present and true after adding a new one.
            Assert.False((bool)Call(program, "TryAddProjectToHistory", project));
            Assert.True((bool)Call(program, "TryAddProjectToHistory", Project("Other")));

            // The old entry stays first and the new one is appended exactly once.
            Assert.Equal(new[] { project, Project("Other") }, File.ReadAllLines(HistoryPath).Select(line => line.Trim()).Where(line => line != ""));
        }
    }
}
