/*
 * The "Referência e WAV final" window. It measures a local WAV with WaveReference off the UI thread
 * and shows its loudness, peaks, range and format, which serve both as a reference and as the check
 * of an exported master. While the window is open the plug-in feeds its output into the comparison
 * profile, and a timer shows the master's loudness and draws both tonal balances side by side.
 */
namespace ArkMaster;

using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class ReferenceEditor : Form {
  private readonly VstPlugin plugin;
  private readonly Label figures, master, status;
  private readonly Button open;
  private readonly Panel chart;
  private readonly Color accent = Color.FromArgb(230, 183, 108), muted = Color.FromArgb(150, 160, 175);
  private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
  /// <summary>
  /// Cancelled when the window closes, which stops an analysis still running.
  /// </summary>
  private readonly CancellationTokenSource closing = new CancellationTokenSource();
  private readonly float[] masterBalance = new float[TonalProfile.Names.Length];
  private WaveReference reference;
  private bool masterReady;
  internal ReferenceEditor(VstPlugin plugin) {
    this.plugin = plugin;
    Text = "Ark Master · Referência e WAV final";
    StartPosition = FormStartPosition.CenterParent;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MinimizeBox = MaximizeBox = false;
    ShowInTaskbar = false;
    ClientSize = new Size(640, 540);
    BackColor = Color.FromArgb(22, 25, 30);
    ForeColor = Color.FromArgb(237, 237, 232);
    Font = new Font("Segoe UI", 10F);
    open = new Button { Text = "Abrir WAV…", Location = new Point(20, 16), Size = new Size(140, 32), BackColor = Color.FromArgb(41, 45, 52), FlatStyle = FlatStyle.Flat };
    open.Click += async (_, _) => {
      using OpenFileDialog dialog = new OpenFileDialog { Filter = "Áudio WAV|*.wav" };
      if (dialog.ShowDialog(this) == DialogResult.OK) await Analyze(dialog.FileName);
    };
    Controls.Add(open);
    status = StemEditor.AddLabel(this, "Escolha um WAV de referência ou a master exportada.", 172, 14, 448);
    status.Height = 44;
    figures = StemEditor.AddLabel(this, "", 20, 62, 600);
    figures.Height = 196;
    master = StemEditor.AddLabel(this, "", 20, 266, 600);
    master.ForeColor = accent;
    StemEditor.AddLabel(this, "■ Referência", 20, 296, 120).ForeColor = muted;
    StemEditor.AddLabel(this, "■ Master", 140, 296, 120).ForeColor = accent;
    chart = new Panel { Location = new Point(20, 322), Size = new Size(600, 200), BackColor = Color.FromArgb(30, 34, 40) };
    chart.Paint += (_, e) => DrawChart(e.Graphics);
    Controls.Add(chart);
    // Comparison starts with the window, so the master's profile covers only what plays while it
    // is open.
    plugin.CompareReference(true);
    timer.Tick += (_, _) => RefreshMaster();
    RefreshMaster();
    timer.Start();
  }
  /// <summary>
  /// Measures the file on a worker thread. Its errors go to the status line and the window stays
  /// usable; a closed window cancels the work and nothing more is shown.
  /// </summary>
  internal async Task Analyze(string path) {
    CancellationToken token = closing.Token;
    open.Enabled = false;
    status.Text = "Analisando " + Path.GetFileName(path) + "…";
    try {
      WaveReference measured = await Task.Run(() => WaveReference.Analyze(path, token), token);
      if (token.IsCancellationRequested) return;
      reference = measured;
      figures.Text = Describe(measured);
      status.Text = Path.GetFileName(path);
      chart.Invalidate();
    } catch (OperationCanceledException) {
      return;
    } catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException) {
      status.Text = error.Message;
    }
    open.Enabled = true;
  }
  private static string Describe(WaveReference wave) => string.Join("\n",
    $"LUFS integrado   {Reading(wave.Integrated)} LUFS",
    $"True peak   {Reading(wave.TruePeak)} dBTP",
    $"Pico de amostra   {Reading(wave.SamplePeak)} dBFS",
    $"PLR   {Reading(wave.TruePeak - wave.Integrated)} dB",
    $"Faixa de loudness (LRA)   {Reading(wave.DynamicRange)} LU",
    $"Duração   {(int)Math.Round(wave.Seconds, 1) / 60}:{Math.Round(wave.Seconds, 1) % 60:00.0}",
    $"Formato   {wave.Rate} Hz · {(wave.Channels == 1 ? "mono" : "estéreo")} · {wave.Bits} bits {(wave.FormatCode == 3 ? "float" : "PCM")}",
    $"Quadros em fundo de escala   {wave.FullScaleFrames}",
    $"Média por canal (DC)   E {wave.MeanLeft:0.000000}   D {wave.MeanRight:0.000000}");
  /// <summary>
  /// Infinite and NaN readings, from silence or too short a file, show as a dash.
  /// </summary>
  private static string Reading(float value) => float.IsInfinity(value) || float.IsNaN(value) ? "—" : value.ToString("0.0");
  private void RefreshMaster() {
    MasterMeter meter = plugin.Meter;
    master.Text = $"Master   LUFS I {Reading(meter.Integrated)}   |   {Reading(meter.TruePeak)} dBTP   |   PLR {Reading(meter.TruePeak - meter.Integrated)} dB";
    // A pending reset means the profile still holds the other mode's energy, so it is not drawn.
    masterReady = !plugin.MeterResetPending && plugin.ReadComparisonTone(masterBalance);
    chart.Invalidate();
  }
  /// <summary>
  /// Each band's share of the total energy in dB, drawn from −40 dB at the bottom to 0 dB at the
  /// top: the reference on the left of its band, the master on the right.
  /// </summary>
  private void DrawChart(Graphics graphics) {
    int width = chart.Width / TonalProfile.Names.Length, bottom = chart.Height - 26;
    using Brush text = new SolidBrush(ForeColor), referenceBrush = new SolidBrush(muted), masterBrush = new SolidBrush(accent);
    for (int band = 0; band < TonalProfile.Names.Length; band++) {
      int x = band * width + 16;
      graphics.DrawString(TonalProfile.Names[band], Font, text, x, bottom + 4);
      if (reference is { HasBalance: true }) Bar(graphics, referenceBrush, x, reference.Balance[band], bottom);
      if (masterReady) Bar(graphics, masterBrush, x + 56, masterBalance[band], bottom);
    }
  }
  private void Bar(Graphics graphics, Brush brush, int x, float db, int bottom) {
    int height = (int)((Math.Max(-40, Math.Min(0, db)) + 40) / 40 * (bottom - 24));
    graphics.FillRectangle(brush, x, bottom - height, 48, height);
    graphics.DrawString(db.ToString("0.0"), Font, brush, x, bottom - height - 20);
  }
  protected override void OnFormClosed(FormClosedEventArgs e) {
    closing.Cancel();
    plugin.CompareReference(false);
    base.OnFormClosed(e);
  }
  protected override void Dispose(bool disposing) {
    if (disposing) { timer.Dispose(); closing.Dispose(); }
    base.Dispose(disposing);
  }
}
