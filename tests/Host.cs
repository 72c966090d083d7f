using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KeyShotSwAddIn;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyShotSwAddIn.Tests
{
    // SOLIDWORKS' side of a test: the add-in loaded with the model as active document, the registry's
    // settings, KeyShot's scene in a file, and the user who answers the add-in's dialogs.
    internal sealed class Host : IDisposable
    {
        public const string KeyName = "SOFTWARE\\Telbelix\\KeyShot\\Plugins\\SOLIDWORKS";
        public readonly string ScenePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        public readonly SldWorks App = new SldWorks();
        public readonly List<string> Messages = new List<string>();
        private readonly SwAddin addin = new SwAddin();
        private readonly Queue<string> answers = new Queue<string>();
        private readonly List<string> unanswered = new List<string>();

        // settings: name and value pairs for the registry key, read when the add-in loads
        public Host(ModelDoc2 doc, params object[] settings)
        {
            Environment.SetEnvironmentVariable("KEYSHOT_SCENE", ScenePath);
            // Clears values an earlier test left behind. Passing false means a missing key doesn't
            // throw.
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyName))
            {
                for (int i = 0; i < settings.Length; i += 2)
                {
                    // Settings come in name and value pairs, so an odd count fails here.
                    key.SetValue((string)settings[i], settings[i + 1]);
                }
            }
            App.ActiveDoc = doc;
            Assert.True(addin.ConnectToSW(App, 1));
        }

        public List<string> Lines(string path = null)
        {
            path = path ?? ScenePath;
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        // Picks the command; each dialog it opens gets the next answer: a button's text, or a file name to save as.
        // Returns the lines that the command added to KeyShot's scene.
        public List<string> Run(string command, params string[] dialogAnswers)
        {
            int before = Lines().Count;
            Array.ForEach(dialogAnswers, answers.Enqueue);
            // A WinForms timer ticks through the message loop that a modal dialog runs, so the
            // dialogs get answered while RunCommand is still blocked in them.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += Answer;
                timer.Start();
                Assert.True(App.RunCommand(command));
            }
            // Every dialog must have found its button, and every answer must have been used.
            Assert.Empty(unanswered);
            Assert.Empty(answers);
            return Lines().Skip(before).ToList();
        }

        private void Answer(object sender, EventArgs e)
        {
            // Snapshot first, since clicking or closing a form changes OpenForms during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
            {
                // Read through reflection when the form has this private field; otherwise the
                // title stands in as the message.
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Messages.Add(text != null ? (string)text.GetValue(form) : form.Text);
                // Once the answers run out, an empty answer most likely matches no button, so the
                // dialog is recorded as unanswered and closed.
                string answer = answers.Count > 0 ? answers.Dequeue() : "";
                // An answer starting with "/" is a path: it goes into the exact, editable
                // ComboBox, and then Save is clicked.
                if (answer.StartsWith("/"))
                {
                    form.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox)
                        && c.DropDownStyle == ComboBoxStyle.DropDown).Text = answer;
                    answer = "Save";
                }
                Button button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer);
                if (button == null)
                {
                    unanswered.Add(Messages.Last());
                    form.Close();
                    continue;
                }
                button.PerformClick();
            }
        }

        public void Dispose()
        {
            addin.DisconnectFromSW();
            Registry.CurrentUser.DeleteSubKeyTree(KeyName, false);
            File.Delete(ScenePath);
        }
    }
}
