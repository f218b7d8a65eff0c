/*
 * Drives the plug-in's editor the way a host would. Each test opens the plug-in, shows a host form
 * and hands its handle to the plug-in so the panel is built inside it. It then clicks buttons and
 * moves sliders, and reads parameters back through the plug-in. Dialogs are modal, so Modal starts
 * a timer before the click that opens one and acts on the dialog from inside its message loop,
 * then closes it so the click returns. Private fields of the panel, the dialogs and the plug-in
 * instance are read by reflection, and Pump spins the message loop while background work or timers
 * catch up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ArkHost;
using Xunit;
using static ArkMaster.Tests.PluginJobTests;

namespace ArkMaster.Tests
{
    /// <summary>
    /// One test a job of the editor: the panel opened through effEditOpen inside a host window, and
    /// each dialog opened from its button on the panel. Runs under Xvfb.
    /// </summary>
    public unsafe class EditorJobTests
    {
        /// <summary>
        /// Looks the field up on the runtime type only, so a private field declared on a base class
        /// is not found. A missing name makes GetField return null, and the call then throws.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Checks the direct children of root first, then searches each child's subtree in order,
        /// so a match nearer the top wins. Returns null when nothing in the tree matches.
        /// </summary>
        private static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
            root.Controls.OfType<T>().Where(match).Concat(root.Controls.Cast<Control>().Select(child => Find(child, match))).FirstOrDefault(found => found != null);

        /// <summary>
        /// Throws when no button has exactly this text, since Find then returns null.
        /// </summary>
        private static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text).PerformClick();

        /// <summary>
        /// Opens the personal presets menu from its button and picks an item. Mono keeps every tool
        /// strip in a private list, and the menu is the one now shown.
        /// </summary>
        private static ToolStripItem MenuItem(MasterEditor editor, string text)
        {
            // The context menu is only visible after its button is clicked, and the lookup below
            // takes items from visible menus only.
            Click(editor, "⋯");
            // Dead weak references have a null Target and are dropped by OfType. First throws if
            // no shown menu has the item.
            return ((List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                .Select(strip => strip.Target).OfType<ContextMenuStrip>().Where(strip => strip.Visible).SelectMany(strip => strip.Items.Cast<ToolStripItem>()).First(item => item.Text == text);
        }

        /// <summary>
        /// Runs open, which shows a modal window, and act on that window from inside its loop; closes
        /// it if act left it open, and rethrows what act threw.
        /// </summary>
        private static void Modal(Action open, Action<Form> act)
        {
            Exception failure = null;
            bool ran = false;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // Ticks run on the UI thread inside the modal loop that open starts, every 50 ms
                // until a visible modal form appears.
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().LastOrDefault(candidate => candidate.Modal && candidate.Visible);
                    if (form == null) return;
                    // Stopped before act so that act runs only once, even if act itself pumps
                    // messages.
                    timer.Stop();
                    ran = true;
                    // Caught here because an exception thrown from a tick would surface inside the
                    // modal loop instead of reaching the test.
                    try { act(form); } catch (Exception error) { failure = error; }
                    // Closing ends the modal loop so open returns. A form that act already closed
                    // or disposed is left alone.
                    if (!form.IsDisposed && form.Visible) form.Close();
                };
                timer.Start();
                open();
            }
            // Rethrown with its original stack once the window is gone.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            // Fails when open returned without a modal window ever appearing.
            Assert.True(ran);
        }

        private static void Pump(Func<bool> done)
        {
            // At most 200 rounds of 10 ms, about two seconds plus event handling. It returns
            // quietly on timeout, so callers assert the condition again afterwards.
            for (int i = 0; i < 200 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Types a path into Mono's file dialog and accepts it.
        /// </summary>
        private static void Choose(Form dialog, string path)
        {
            // The exact type test skips combo box subclasses, leaving the editable path box.
            Find<ComboBox>(dialog, box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            dialog.AcceptButton.PerformClick();
        }

        private static void Play(Plugin plugin, float seconds)
        {
            // Frames at 44.1 kHz, the rate Open sets by default: 4 seconds gives 176400 frames.
            int frames = (int)(seconds * 44100);
            // A 0.1 sine on all ten input pins, processed as one block into fresh stereo outputs.
            plugin.Process(Inputs(frames, 0.1f, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9), Outputs(frames), frames);
        }

        private static MasterEditor OpenEditor(Plugin plugin, Form window)
        {
            // Shown first so the form has a window handle to pass.
            window.Show();
            // Opcode 14, with the form's handle as the pointer argument, must answer 1 for the
            // panel to be built.
            Assert.Equal((IntPtr)1, plugin.Dispatch(14, 0, IntPtr.Zero, window.Handle));
            // The panel is read from the private editor field of the plug-in instance.
            return Field<MasterEditor>(Instance(plugin), "editor");
        }

        [Fact]
        public void ThePanelLoadsPresetsRunsMagiaAndKeepsPersonalPresets()
        {
            Plugin plugin = Open();
            using Form window = new Form();
            MasterEditor editor = OpenEditor(plugin, window);
            Label status = Field<Label>(editor, "status");
            // No label lies over a button.
            Assert.DoesNotContain(editor.Controls.OfType<Button>(), button => editor.Controls.OfType<Label>().Any(label => label.Bounds.IntersectsWith(button.Bounds)));
            // Preset index 1 is loaded next. Its Drive of 0.5 is 0 dB on the -12..+12 range used
            // below.
            Find<ComboBox>(editor, box => box.AccessibleName == "Preset de estilo").SelectedIndex = 1;
            Click(editor, "Carregar preset");
            Assert.Equal((0.5f, 1f, 13f / 18), (plugin.Get(0), plugin.Get(11), plugin.Get(27)));
            Assert.Equal(MasterPreset.Library[1].Advice, status.Text);

            Click(editor, "Magia");
            // Four seconds of a quiet 0.1 sine give Magia material to measure before it is
            // applied.
            Play(plugin, 4);
            Click(editor, "Aplicar Magia");
            // A quiet mix asks for more than +6 dB, so Drive stops at the cap: (6+12)/24.
            Assert.Equal(0.75f, plugin.Get(0));
            Assert.StartsWith("Drive +6.0 dB", status.Text);
            // Undo returns Drive to the 0.5 it had before Magia.
            Click(editor, "Desfazer Magia");
            Assert.Equal((0.5f, "Drive restaurado."), (plugin.Get(0), status.Text));

            // A unique temporary file, so runs do not overwrite each other's presets.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".arkmaster");
            // Parameter 3 is 0.25 when saving and 0.75 before loading, so reading 0.25 afterwards
            // proves the file was read.
            plugin.Set(3, 0.25f);
            Modal(() => MenuItem(editor, "Salvar ajustes como preset…").PerformClick(), dialog => Choose(dialog, path));
            Assert.Equal("Preset salvo · " + Path.GetFileName(path), status.Text);
            plugin.Set(3, 0.75f);
            Modal(() => MenuItem(editor, "Abrir preset salvo…").PerformClick(), dialog => Choose(dialog, path));
            // Deleted once the dialog has loaded it. The asserts below read only the plug-in state
            // and the status text.
            File.Delete(path);
            Assert.Equal((0.25f, "Preset carregado · " + Path.GetFileName(path)), (plugin.Get(3), status.Text));

            // Opcode 15 closes the panel, which must leave it disposed.
            plugin.Dispatch(15);
            Assert.True(editor.IsDisposed);
        }

        [Fact]
        public void TheStemsDialogEditsAStemAndResetsIt()
        {
            Plugin plugin = Open();
            using Form window = new Form();
            MasterEditor editor = OpenEditor(plugin, window);
            Modal(() => Click(editor, "Stems"), dialog =>
            {
                // The first check box turns the stems on, which shows as parameter 10 reaching 1.
                Find<CheckBox>(dialog, box => true).Checked = true;
                TrackBar gain = Find<TrackBar>(dialog, slider => slider.AccessibleName == "Baixo · Ganho");
                // 240 is the top of the slider, so Baixo's gain, parameter 19, goes to 1, which is
                // +12 dB.
                gain.Value = 240;
                Assert.Equal((1f, 1f), (plugin.Get(10), plugin.Get(19)));
                Assert.NotNull(Find<Label>(dialog, label => label.Text == "12.0 dB"));
                // The slider's first context menu item resets the gain to its 0.5 default, 0 dB.
                gain.ContextMenuStrip.Items[0].PerformClick();
                Assert.Equal(0.5f, plugin.Get(19));
            });
        }

        [Theory]
        [InlineData("EQ paramétrico", "Banda 2 · Ganho", 32, "6.0 dB")]
        [InlineData("Ajustes finos", "Acabamento · Grave mono", 38, "Desligado")]
        public void PrecisionDialogsEditTheirParameters(string button, string name, int index, string shown)
        {
            Plugin plugin = Open();
            using Form window = new Form();
            MasterEditor editor = OpenEditor(plugin, window);
            Modal(() => Click(editor, button), dialog =>
            {
                TrackBar slider = Find<TrackBar>(dialog, candidate => candidate.AccessibleName == name);
                // Bass mono, index 38, is set to 0, which reads as off. The other slider goes to
                // the top, 240.
                slider.Value = index == 38 ? 0 : 240;
                // Slider positions map linearly onto the parameter, so 240 gives 1.
                Assert.Equal(slider.Value / 240f, plugin.Get(index));
                Assert.NotNull(Find<Label>(dialog, label => label.Text == shown));
                slider.ContextMenuStrip.Items[0].PerformClick();
                // The reset value is compared with the engine default to two decimal places.
                Assert.Equal(MasterEngine.Defaults[index], plugin.Get(index), 2);
            });
        }

        [Fact]
        public void MultibandaMonitorsTheBandsOnlyWhileOpen()
        {
            Plugin plugin = Open();
            using Form window = new Form();
            MasterEditor editor = OpenEditor(plugin, window);
            Modal(() => Click(editor, "Multibanda"), dialog =>
            {
                // Band monitoring is on only while the dialog is open, and is checked off again
                // after it closes.
                Assert.True(Instance(plugin).MonitorBands);
                Find<TrackBar>(dialog, slider => slider.AccessibleName == "Médios · Compressão").Value = 240;
                // Middle band compression is parameter 49.
                Assert.Equal(1f, plugin.Get(49));
                // One second of audio gives the band meters something to show.
                Play(plugin, 1);
                // The middle band's meter, refreshed by the dialog's timer.
                Pump(() => Find<Label>(dialog, label => label.Text.StartsWith("Nível -")) != null);
                Assert.NotNull(Find<Label>(dialog, label => label.Text.StartsWith("Nível -")));
            });
            Assert.False(Instance(plugin).MonitorBands);
        }

        [Fact]
        public void TheReferenceWindowMeasuresAWavAndReportsABadOne()
        {
            Plugin plugin = Open();
            using Form window = new Form();
            MasterEditor editor = OpenEditor(plugin, window);
            string wave = Path.GetTempFileName(), bad = Path.GetTempFileName();
            float[] sine = Inputs(479760, 0.5f, 0)[0]; // 59.97 s at 8000 Hz
            // The same samples go to both channels, making a stereo file. The 0.5 peak is about
            // -6.0 dBFS, and the length is shown rounded as 1:00.0.
            Wave.Write(wave, 8000, sine, sine, 0, sine.Length);
            // Plain text rather than audio, to reach the refusal message.
            File.WriteAllText(bad, "não é áudio");
            Modal(() => Click(editor, "Referência e WAV final"), dialog =>
            {
                ReferenceEditor reference = (ReferenceEditor)dialog;
                // Analyze runs as a task, and pumping lets its completion reach the dialog's
                // labels.
                Task analysis = reference.Analyze(wave);
                Pump(() => analysis.IsCompleted);
                string figures = Field<Label>(reference, "figures").Text;
                Assert.Contains("8000 Hz · estéreo · 32 bits float", figures);
                Assert.Contains("Duração   1:00.0", figures);
                Assert.Contains("Pico de amostra   -6.0 dBFS", figures);
                analysis = reference.Analyze(bad);
                Pump(() => analysis.IsCompleted);
                Assert.Equal("Escolha um WAV mono ou estéreo em PCM 16/24/32 bits ou float 32 bits.", Field<Label>(reference, "status").Text);
                // Two seconds of processing let the dialog measure the master output.
                Play(plugin, 2);
                Label master = Field<Label>(reference, "master");
                Pump(() => Field<bool>(reference, "masterReady") && master.Text.Contains("LUFS I -"));
                Assert.True(Field<bool>(reference, "masterReady"));
            });
            // Closing the reference window must leave the plug-in out of reference comparison.
            Assert.False(Field<bool>(Instance(plugin), "comparingReference"));
            File.Delete(wave);
            File.Delete(bad);
        }
    }
}
