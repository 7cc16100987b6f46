/*
 * Drives a MainForm that is never shown. Field reads a private instance field by name through
 * reflection, and Click calls Control's protected OnClick so that the control's Click handlers run
 * as on a real click. One test checks that the _revert link deletes the revert marker in the
 * chosen game folder. The other checks that the _play button starts the game executable, and that
 * once the executable is gone the form reports the failure in _status. Each name passed to Field
 * must match a MainForm field, or GetField gives null and the call throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace InfinityInstaller.Tests
{
    public class MainFormTests
    {
        static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void Click(Control control)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Switch_back_removes_the_revert_marker()
        {
            string game = Temp.Folder();
            // The same relative path the manifest tests expect as revert_marker.
            string marker = Path.Combine(game, "UserData", "infinity_api.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "");

            using (var form = new MainForm())
            {
                // The test points the form at the game folder through the _folder text box.
                Field<TextBox>(form, "_folder").Text = game;
                Click(Field<LinkLabel>(form, "_revert"));

                Assert.False(File.Exists(marker));
                Assert.StartsWith("Switched back", Field<Label>(form, "_status").Text);
            }
        }

        [Fact]
        public void Play_starts_the_game_or_says_why_not()
        {
            string game = Temp.Folder();
            string exe = Path.Combine(game, "AdventureQuest Worlds Infinity.exe");
            string played = Path.Combine(game, "played");
            // The executable is a shell script that creates the played file, so the test can see
            // that it ran. Running chmod makes it executable, which ties this test to a Unix-like
            // system with sh and chmod.
            File.WriteAllText(exe, "#!/bin/sh\ntouch \"" + played + "\"\n");
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();

            using (var form = new MainForm())
            {
                Field<TextBox>(form, "_folder").Text = game;
                Click(Field<Button>(form, "_play"));
                // The game runs in its own process, so the test polls up to 100 times at 100 ms
                // each, about ten seconds, before asserting.
                for (int i = 0; i < 100 && !File.Exists(played); i++) Thread.Sleep(100);
                Assert.True(File.Exists(played));

                // With the executable deleted, the next start fails, and the form must report this
                // in _status.
                File.Delete(exe);
                Click(Field<Button>(form, "_play"));
                Assert.StartsWith("Could not start the game: ", Field<Label>(form, "_status").Text);
            }
        }
    }
}
