/*
 * Builds the plug-in's editor panel inside the host's window and keeps it in step with the plug-in
 * in both directions. The constructor creates every control and connects it to the plugin:
 * sliders, toggle buttons and the loudness target write normalized values through plugin.Edit, and
 * each control's right-click menu restores its default. A 50 ms timer calls RefreshControls, which
 * reads the parameters and meters back and redraws the labels. The shared updating flag stops
 * those redraws from being sent back as edits. The observingMagic flag decides whether each tick
 * copies the capture progress into the status line.
 */
namespace ArkMaster;

using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// The constructor must run to its end before the timer starts, because RefreshControls uses the
/// meter labels, status, target and toggle-button fields that are only assigned along the way.
/// </summary>
internal sealed class MasterEditor : UserControl {
  internal const short ViewWidth = 760;
  internal const short ViewHeight = 690;
  /// <summary>
  /// The status label shows the latest message from the presets, the Magia buttons and the preset
  /// files. While observingMagic is true, each timer tick overwrites it with the capture progress.
  /// </summary>
  private readonly Label outputPeak, limiting, loudness, stereo, status;
  private readonly Button compare, peakGuard, levelMatch;
  private readonly Bitmap logo;
  /// <summary>
  /// Fires about twenty times a second on the UI thread. Each tick redraws every slider, value
  /// label and meter reading.
  /// </summary>
  private readonly Timer timer = new Timer { Interval = 50 };
  /// <summary>
  /// The long AutoPopDelay keeps the multi-line help texts on screen for 24 seconds, long enough to
  /// read them.
  /// </summary>
  private readonly ToolTip help = new ToolTip { InitialDelay = 350, ReshowDelay = 150, AutoPopDelay = 24_000, ShowAlways = true };
  /// <summary>
  /// Indexed by parameter number and sized to the full parameter list. Only the slots passed to
  /// AddParameter get a control, so the others stay null and RefreshControls skips them.
  /// </summary>
  private readonly Label[] values = new Label[MasterEngine.Names.Length];
  private readonly TrackBar[] sliders = new TrackBar[MasterEngine.Names.Length];
  private readonly NumericUpDown target;
  private readonly Label deEssMeter;
  private readonly IContainer menus = new Container();
  private readonly Color accent = Color.FromArgb(230, 183, 108);
  /// <summary>
  /// updating is true only while RefreshControls copies plugin values into the controls, so the
  /// ValueChanged handlers ignore those programmatic changes. observingMagic turns on when a
  /// capture starts, and Aplicar Magia, Desfazer Magia, loading a preset and opening a saved preset
  /// turn it off.
  /// </summary>
  private bool updating, observingMagic;
  internal MasterEditor(VstPlugin plugin, IntPtr parent) {
    Size = new Size(ViewWidth, ViewHeight);
    BackColor = Color.FromArgb(22, 25, 30);
    ForeColor = Color.FromArgb(237, 237, 232);
    Font = new Font("Segoe UI", 10F);
    // The stream and the decoded image are disposed right away. Only the 72×72 Bitmap copy is
    // kept, and Dispose releases it.
    using (Stream stream = typeof(MasterEditor).Assembly.GetManifestResourceStream("ArkMaster.Logo")!)
    using (Image image = Image.FromStream(stream))
      logo = new Bitmap(image, 72, 72);
    Controls.Add(new PictureBox {
      Image = logo,
      Size = new Size(72, 72),
      Location = new Point(24, 12),
      SizeMode = PictureBoxSizeMode.CenterImage,
      AccessibleName = "Logo Ark Master",
    });
    Label title = AddLabel("Ark Master", 108, 23, 400);
    title.Height = 48;
    title.Font = new Font("Segoe UI Semibold", 26F);
    Button version = AddButton("i", 704, 28, 18, () => MessageBox.Show(
      this,
      "Ark Master 0.6.0\nAutor Exemplo\nBRASATO Softwares\nWindows x64 • VST",
      "Informações",
      MessageBoxButtons.OK,
      MessageBoxIcon.Information));
    version.Height = 26;
    version.AccessibleName = "Informações do Ark Master";
    help.SetToolTip(version, "Versão e créditos");
    ComboBox presets = new ComboBox {
      Location = new Point(371, 64),
      Width = 187,
      DropDownStyle = ComboBoxStyle.DropDownList,
      AccessibleName = "Preset de estilo",
    };
    foreach (MasterPreset preset in MasterPreset.Library) presets.Items.Add(preset.Name);
    presets.SelectedIndex = 0;
    Controls.Add(presets);
    // Applying a library preset stops the capture display, so the preset's advice text stays in
    // the status line and the next tick does not overwrite it.
    Button loadPreset = AddButton("Carregar preset", 566, 119, 63, () => {
      MasterPreset selected = MasterPreset.Library[presets.SelectedIndex];
      selected.Apply(plugin);
      observingMagic = false;
      status.Text = selected.Advice;
    });
    loadPreset.Height = 28;
    // Every ContextMenuStrip is created with the menus container, so disposing that container in
    // Dispose releases all of them together.
    ContextMenuStrip userPresets = new ContextMenuStrip(menus);
    userPresets.Items.Add("Salvar ajustes como preset…", null, (_, _) => TransferPreset(plugin, true));
    userPresets.Items.Add("Abrir preset salvo…", null, (_, _) => TransferPreset(plugin, false));
    // The variable is declared before it is assigned so the click lambda can capture the button
    // itself. The menu then opens just below it, at an offset of the button's own height.
    Button presetOptions = null!;
    presetOptions = AddButton("⋯", 693, 38, 63, () => userPresets.Show(presetOptions, 0, presetOptions.Height));
    presetOptions.Height = 28;
    presetOptions.AccessibleName = "Opções de presets pessoais";
    help.SetToolTip(presetOptions, "Salve ou carregue um preset pessoal.");
    AddHelp(
      "Presets",
      "Carrega ajustes de partida para o estilo e uma meta de LUFS.\nEm seguida, escute seu material e rode a Magia para adaptar o Drive.\nA meta do preset é uma escolha artística para revisar na sua faixa.",
      346,
      67);
    AddSection("Equalização", 99);
    AddButton("EQ paramétrico", 580, 124, 94, () => PrecisionEditor.Show(this, plugin, true)).Height = 26;
    AddHelp(
      "EQ paramétrico",
      "Duas bandas de frequência, ganho e Q independentes.\nUse cortes leves para aliviar uma região que domina a mix.",
      710,
      98);
    // With a step count of 1 the slider has only two positions, 0 and 1, so Corte sub acts as an
    // on/off switch. Dither below uses 2 steps, giving the three values 0, 0.5 and 1.
    AddParameter(plugin, 6, "Corte sub", 24, 125, 1, "Aciona um passa-altas suave em torno de 22 Hz. Ligue se houver\nvibração subsônica que consome margem. Compare o corpo do baixo\ne do bumbo no trecho mais forte. Desligue se o peso diminuir.");
    AddParameter(plugin, 1, "Graves", 208, 125, 600, ControlHelp[1]);
    AddParameter(plugin, 7, "Médios", 392, 125, 600, "Ajusta uma faixa ampla dos médios. Comece em ±0,5 dB.\nRecue se voz e instrumentos estiverem congestionados. Suba\nse a mix perder presença. Confira em volume baixo.");
    AddParameter(plugin, 2, "Agudos", 576, 125, 600, ControlHelp[2]);
    AddSection("Dinâmica e imagem estéreo", 209);
    Button bands = AddButton("Multibanda", 271, 117, 203, () => PrecisionEditor.ShowBands(this, plugin));
    bands.Height = 29;
    AddHelp(
      "Multibanda",
      "Trate a compressão e a largura de graves, médios e agudos\nseparadamente. Comece por uma faixa e acompanhe a redução dela.\nCom compressão em 0% e largura em 100%, cada faixa é neutra.",
      395,
      207);
    Button fineSettings = AddButton("Ajustes finos", 430, 123, 203, () => PrecisionEditor.Show(this, plugin, false));
    fineSettings.Height = 29;
    AddHelp(
      "Ajustes finos",
      "Controle o limiar, o ataque e a recuperação do compressor,\na compressão paralela, o grave mono e a recuperação do limitador.",
      560,
      207);
    AddParameter(plugin, 3, "Compressão", 24, 235, 600, ControlHelp[3]);
    AddParameter(plugin, 8, "Largura", 208, 235, 200, "Ajusta o nível das laterais em relação ao centro. 100% preserva\na imagem da mix. Ouça em 0% para checar mono e volte a 100%.\nSe alargar, escute se a voz central mantém presença e observe\na correlação. Valores negativos persistentes pedem revisão.");
    Button stemsEditor = AddButton("Stems", 590, 114, 203, () => StemEditor.Show(this, plugin));
    stemsEditor.Height = 29;
    AddHelp(
      "Stems",
      "Roteie Voz, Bateria, Baixo e Instrumentos pelo Wrapper.\nCada entrada tem ganho, tom e compressão próprios.\nRemova o envio direto ao Master para evitar somar duas vezes.",
      710,
      207);
    AddParameter(plugin, MasterEngine.DeEss, "De-esser", 392, 235, 100, "Reduz dinamicamente a banda escolhida quando ela domina o sinal.\nComece entre 10% e 25%. Escute os esses e os pratos. Recue se\no conjunto perder brilho ou se as consoantes ficarem apagadas.");
    AddParameter(plugin, MasterEngine.DeEssFrequency, "Frequência S", 576, 235, 60, "Escolhe o centro do de-esser de 4 a 10 kHz. Teste 5–7 kHz\npara esses marcados e suba aos poucos se o brilho de pratos\nfor o problema. Compare o trecho que incomoda em volume igual.");
    AddSection("Nível e acabamento", 319);
    AddParameter(plugin, 0, "Drive", 24, 345, 240, ControlHelp[0]);
    AddParameter(plugin, 4, "Teto", 208, 345, 50, ControlHelp[4]);
    AddParameter(plugin, 9, "Dither", 392, 345, 2, "Adiciona ruído triangular e quantiza nos últimos bits. Use 16\nou 24 bits apenas na entrega PCM final com a mesma resolução.\nMantenha desligado durante a edição e no WAV em ponto flutuante.\nAplique uma única vez, antes de salvar o arquivo final.");
    // The true-peak button works as a toggle on parameter 11. The same parameter also switches the
    // unit shown under Teto between its normal unit and dBTP.
    peakGuard = AddButton("True peak", 576, 130, 362, () => Toggle(plugin, 11));
    AddReset(peakGuard, () => plugin.Edit(11, MasterEngine.Defaults[11]));
    AddHelp(
      "Limitação true peak",
      "Usa reconstrução FIR antes do limitador e reserva 0,3 dB.\nDeixe ligado se o destino exigir margem entre amostras.\nConfira o dBTP medido na saída depois da exportação.",
      710,
      371);
    AddSection("Medição e comparação", 429);
    outputPeak = AddLabel("", 24, 457, 274);
    outputPeak.ForeColor = accent;
    AddHelp(
      "Pico de saída",
      "dBFS mostra o maior pico recente de amostra. dBTP mostra\no pico reconstruído por FIR desde o último reset.\nConfira a saída exportada com medição true peak de referência.",
      300,
      458);
    limiting = AddLabel("", 360, 457, 269);
    limiting.ForeColor = accent;
    AddHelp(
      "Redução do limitador",
      "Indica quantos dB o limitador retirou nos picos recentes.\nSe a redução durar vários segundos e os ataques perderem\ndefinição, recue o Drive e compare no mesmo volume.",
      633,
      458);
    loudness = AddLabel("", 24, 486, 500);
    loudness.ForeColor = accent;
    AddHelp(
      "LUFS",
      "M mede 0,4 s, S mede 3 s e I resume a reprodução desde o reset.\nPara medir a música toda, zere antes do início e toque até o fim.\nUse S para conferir o contraste entre verso e refrão. Escolha\no nível final pela intenção da faixa e pelo destino.",
      520,
      487);
    stereo = AddLabel("", 24, 515, 210);
    stereo.ForeColor = accent;
    deEssMeter = AddLabel("", 247, 515, 108);
    deEssMeter.ForeColor = accent;
    AddHelp(
      "Correlação estéreo",
      "Perto de +1 indica sinais semelhantes nos dois canais. Valores\nnegativos persistentes podem indicar cancelamento em mono.\nConfira em 0% de largura e escute o que some ou perde peso.",
      223,
      516);
    Button reset = AddButton("Zerar medição", 360, 150, 511, plugin.ResetMeter);
    AddReset(reset, plugin.ResetMeter);
    AddHelp(
      "Zerar medição",
      "Zera as leituras para medir um trecho ou a faixa inteira.\nClique antes de dar play no início. Em seguida, deixe a música\ntocar até o fim para ler o integrado.",
      515,
      516);
    levelMatch = AddButton("Igualar A/B", 555, 151, 511, () => Toggle(plugin, 12));
    AddReset(levelMatch, () => plugin.Edit(12, MasterEngine.Defaults[12]));
    AddHelp(
      "Igualar A/B",
      "Atenua a versão mais alta pelo RMS recente. Toque alguns segundos\nde um trecho forte e compare. Desligue antes de exportar.\nO dither pausa durante esse modo.",
      710,
      516);
    AddLabel("Meta da Magia", 24, 558, 112);
    // The control works in LUFS from −24 to −6, and the parameter stores that range as 0–1 through
    // (LUFS + 24) / 18. For example, −14 LUFS is stored as 10/18 ≈ 0.556. The value shown on
    // screen is read back through MasterEngine.Value.
    target = new NumericUpDown { Minimum = -24, Maximum = -6, DecimalPlaces = 1, Increment = 0.5M, Location = new Point(138, 555), Width = 69, AccessibleName = "Meta da Magia em LUFS" };
    target.Value = (decimal)MasterEngine.Value(MasterEngine.LoudnessTarget, plugin.Get(MasterEngine.LoudnessTarget));
    // Edits are sent only when the user changes the value. Programmatic updates during
    // RefreshControls are skipped by the updating check.
    target.ValueChanged += (_, _) => { if (!updating) plugin.Edit(MasterEngine.LoudnessTarget, ((float)target.Value + 24) / 18); };
    Controls.Add(target);
    AddReset(target, () => plugin.Edit(MasterEngine.LoudnessTarget, MasterEngine.Defaults[MasterEngine.LoudnessTarget]));
    AddLabel("LUFS", 211, 558, 47);
    AddHelp(
      "Meta de loudness",
      "Define o objetivo de loudness integrado para a Magia.\nUse como ponto de partida e ajuste pela dinâmica da faixa.\nSe a meta exigir picos muito contidos, a Magia limita o ganho.",
      263,
      560);
    Button analysis = AddButton("Ver análise", 325, 132, 555, () => MessageBox.Show(
      this,
      plugin.MagicReport ?? "Capture um trecho com a Magia e aplique a sugestão para ver a análise de nível.",
      "Análise da Magia",
      MessageBoxButtons.OK,
      MessageBoxIcon.Information));
    analysis.Height = 29;
    Button reference = AddButton("Referência e WAV final", 488, 192, 555, () => {
      using ReferenceEditor editor = new ReferenceEditor(plugin);
      editor.ShowDialog(this);
    });
    reference.Height = 29;
    AddHelp(
      "Referência",
      "Analisa um WAV local e compara LUFS, dBTP, PLR e balanço tonal.\nToque sua master inteira com a janela aberta. O gráfico compara\nenergia relativa e ajuda a escolher o que escutar em cada região.",
      686,
      559);
    // The status label must exist before the Magia buttons below, because their click handlers
    // write to it.
    status = AddLabel("Para uma sugestão de ganho, comece pela Magia.", 24, 643, 705);
    // Starting a capture sets observingMagic, so each timer tick then replaces the status text
    // with plugin.CaptureStatus until the capture is applied or undone.
    AddButton("Magia", 24, 129, 593, () => {
      plugin.StartMagic();
      observingMagic = true;
      status.Text = plugin.CaptureStatus;
    });
    AddButton("Aplicar Magia", 208, 129, 593, () => {
      observingMagic = false;
      status.Text = plugin.ApplyMagic();
    });
    AddButton("Desfazer Magia", 392, 129, 593, () => {
      observingMagic = false;
      status.Text = plugin.UndoMagic();
    });
    // Flips parameter 5 with the same 0.5 threshold as Toggle. RefreshControls names the button
    // after the current state, as it does the other toggle buttons.
    compare = AddButton("Processada", 576, 129, 593, () => plugin.Edit(5, plugin.Get(5) >= 0.5F ? 0 : 1));
    AddReset(compare, () => plugin.Edit(5, MasterEngine.Defaults[5]));
    AddHelp(
      "Magia",
      "Mede LUFS integrado e true peak antes do Drive e do limitador.\nPara o resultado mais fiel, toque a música inteira. Para uma\nprévia, use um trecho representativo que inclua a parte mais forte.\nDepois clique em Aplicar Magia.",
      162,
      603);
    AddHelp(
      "Aplicar Magia",
      "Usa a meta de LUFS e o true peak capturado para sugerir o Drive.\nDepois de aplicar, escute o refrão e observe a redução. Se a caixa\nperder definição ou a mix cansar, recue o Drive.",
      346,
      603);
    AddHelp(
      "Desfazer Magia",
      "Encerra a análise ou restaura o Drive anterior à sugestão.\nUse se a sugestão tirar impacto. Se ajustou o Drive manualmente\ndepois de aplicar, o valor editado é preservado.",
      530,
      603);
    AddHelp(
      "Original e Processada",
      "Alterna entre a mix de entrada e a saída, mantendo o alinhamento.\nIguale o volume na monitoração e use o mesmo trecho. Compare\no ataque da bateria, o balanço tonal e o crescimento do refrão.",
      710,
      603);
    // The first RefreshControls call fills every control before the panel is reparented and shown,
    // so it never appears with empty readings. After that, the timer takes over the updates.
    timer.Tick += (_, _) => RefreshControls(plugin);
    RefreshControls(plugin);
    // Uses Win32 SetParent to place the control's window inside the host-supplied parent window.
    // Reading Handle here creates the window handle if it does not exist yet.
    SetParent(Handle, parent);
    Show();
    timer.Start();
  }
  /// <summary>
  /// Any stored value at or above 0.5 counts as on and becomes 0, and anything below becomes 1. For
  /// example, 0.7 flips to 0 and 0.2 flips to 1.
  /// </summary>
  private static void Toggle(VstPlugin plugin, int index) => plugin.Edit(index, plugin.Get(index) >= 0.5F ? 0 : 1);
  /// <summary>
  /// Saves the current settings to, or loads them from, a .arkmaster file chosen by the user, then
  /// reports the result in the status line.
  /// </summary>
  private void TransferPreset(VstPlugin plugin, bool save) {
    using FileDialog dialog = save ? new SaveFileDialog { OverwritePrompt = true } : new OpenFileDialog();
    dialog.Filter = "Preset do Ark Master|*.arkmaster";
    dialog.DefaultExt = "arkmaster";
    // If the dialog is cancelled, nothing changes and the status text stays as it was.
    if (dialog.ShowDialog(this) != DialogResult.OK) return;
    try {
      if (save) UserPreset.Save(dialog.FileName, plugin);
      else {
        UserPreset.Load(dialog.FileName, plugin);
        // Loading a preset replaces the settings, so the capture display is stopped and the
        // confirmation message stays visible.
        observingMagic = false;
      }
      status.Text = (save ? "Preset salvo · " : "Preset carregado · ") + Path.GetFileName(dialog.FileName);
    } catch (InvalidDataException error) {
      status.Text = error.Message;
    } catch (IOException error) {
      status.Text = error.Message;
    } catch (UnauthorizedAccessException error) {
      status.Text = error.Message;
    }
  }
  private void AddSection(string title, int y) => AddLabel(title, 24, y, 240).ForeColor = accent;
  /// <summary>
  /// Adds a name label, a help marker, a slider with `steps` positions and a value label, all
  /// stored under the parameter index `index`. Slider position divided by steps gives the
  /// normalized value. For example, position 450 of 600 is sent as 0.75.
  /// </summary>
  private void AddParameter(VstPlugin plugin, int index, string name, int x, int y, int steps, string instructions) {
    Label label = AddLabel(name, x, y, 130);
    AddHelp(name, instructions, x + 139, y + 1);
    TrackBar slider = new TrackBar {
      Maximum = steps,
      TickStyle = TickStyle.None,
      AutoSize = false,
      Location = new Point(x, y + 25),
      Size = new Size(154, 26),
      AccessibleName = name,
    };
    sliders[index] = slider;
    Controls.Add(slider);
    values[index] = AddLabel("", x, y + 51, 145);
    slider.ValueChanged += (_, _) => { if (!updating) plugin.Edit(index, (float)slider.Value / slider.Maximum); };
    // The slider, its name label and its value label share one Resetar menu, so right-clicking any
    // of the three restores the same default.
    ContextMenuStrip menu = AddReset(slider, () => plugin.Edit(index, MasterEngine.Defaults[index]));
    label.ContextMenuStrip = menu;
    values[index].ContextMenuStrip = menu;
  }
  private ContextMenuStrip AddReset(Control control, Action reset) {
    ContextMenuStrip menu = new ContextMenuStrip(menus);
    menu.Items.Add("Resetar", null, (_, _) => reset());
    control.ContextMenuStrip = menu;
    return menu;
  }
  /// <summary>
  /// Meters report infinity when there is no signal, and that is shown as a dash instead of a
  /// number. Finite values get one decimal place.
  /// </summary>
  private static string Reading(float value) => float.IsInfinity(value) ? "—" : value.ToString("0.0");
  private Label AddLabel(string text, int x, int y, int width) {
    Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(width, 24) };
    Controls.Add(label);
    return label;
  }
  /// <summary>
  /// The argument order is text, x, width, y, not x, y. For example, AddButton("Magia", 24, 129,
  /// 593, …) places a button 129 pixels wide at (24, 593). Every button is 39 pixels high unless
  /// the caller changes it.
  /// </summary>
  private Button AddButton(string text, int x, int width, int y, Action click) {
    Button button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 39), BackColor = Color.FromArgb(41, 45, 52), FlatStyle = FlatStyle.Flat };
    button.Click += (_, _) => click();
    Controls.Add(button);
    return button;
  }
  /// <summary>
  /// The help text is set both as the tooltip and as the AccessibleDescription, so screen readers
  /// get the same instructions that appear on hover.
  /// </summary>
  private void AddHelp(string subject, string instruction, int x, int y) {
    Label marker = new Label {
      Text = "?",
      AccessibleName = "Ajuda sobre " + subject,
      AccessibleDescription = instruction,
      TextAlign = ContentAlignment.MiddleCenter,
      Location = new Point(x, y),
      Size = new Size(19, 19),
      ForeColor = accent,
      BackColor = Color.FromArgb(41, 45, 52),
      BorderStyle = BorderStyle.FixedSingle,
      Cursor = Cursors.Help,
    };
    Controls.Add(marker);
    help.SetToolTip(marker, instruction);
  }
  [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
  /// <summary>
  /// Runs on every timer tick and once from the constructor. It pushes parameter values into the
  /// sliders and labels while updating is set, then refreshes the button captions and meters.
  /// </summary>
  private void RefreshControls(VstPlugin plugin) {
    updating = true;
    for (int index = 0; index < sliders.Length; index++)
      if (sliders[index] is { } slider) {
        float value = plugin.Get(index);
        // The position is rounded back from the 0–1 value. For example, 0.333 on a 600-step slider
        // becomes 200. Because updating is true, this does not send an edit back to the plugin.
        slider.Value = (int)Math.Round(value * slider.Maximum);
        string display = MasterEngine.Display(index, value);
        // Parameter 4 (Teto) is labelled dBTP whenever true-peak limiting is on. Otherwise it uses
        // the engine's unit for that index.
        string unit = index == 4 && plugin.Get(11) >= 0.5F ? "dBTP" : MasterEngine.Unit(index);
        // The engine's Off and On strings are shown as Desligado and Ligado. When the unit is
        // empty, TrimEnd removes the trailing space.
        values[index].Text = display == "Off" ? "Desligado" : display == "On" ? "Ligado" : $"{display} {unit}".TrimEnd();
      }
    // The target is not overwritten while it has focus, so the timer cannot replace a value the
    // user is still typing.
    if (!target.ContainsFocus) target.Value = (decimal)MasterEngine.Value(MasterEngine.LoudnessTarget, plugin.Get(MasterEngine.LoudnessTarget));
    updating = false;
    compare.Text = plugin.Get(5) >= 0.5F ? "Original" : "Processada";
    peakGuard.Text = plugin.Get(11) >= 0.5F ? "True peak ligado" : "True peak";
    levelMatch.Text = plugin.Get(12) >= 0.5F ? "Igualar A/B ligado" : "Igualar A/B";
    MasterMeter meter = plugin.Meter;
    // A sample peak at or below −160 is shown as a dash. The true-peak reading shows a dash only
    // when it is infinite.
    outputPeak.Text = $"Pico {(plugin.MeterPeak <= -160 ? "—" : Reading(plugin.MeterPeak))} dBFS   |   {Reading(meter.TruePeak)} dBTP";
    loudness.Text = $"LUFS   M {Reading(meter.Momentary)}    |    S {Reading(meter.ShortTerm)}    |    I {Reading(meter.Integrated)}";
    // The format string always shows the sign, for example +0.85 or −0.12. An exact zero is shown
    // as 0.00.
    stereo.Text = $"Correlação estéreo   {meter.Correlation:+0.00;-0.00;0.00}";
    deEssMeter.Text = $"De-esser {plugin.MeterDeEss:0.0} dB";
    if (observingMagic) status.Text = plugin.CaptureStatus;
    limiting.Text = $"Redução do limitador  {plugin.MeterReduction:0.0} dB";
  }
  /// <summary>
  /// The timer is disposed first so no further tick runs against controls being torn down. The
  /// menus container releases every context menu created with it.
  /// </summary>
  protected override void Dispose(bool disposing) {
    if (disposing) { timer.Dispose(); help.Dispose(); menus.Dispose(); logo.Dispose(); }
    base.Dispose(disposing);
  }
  /// <summary>
  /// Indexed by parameter number: 0 Drive, 1 Graves, 2 Agudos, 3 Compressão, 4 Teto. The
  /// constructor reads ControlHelp[index] with those same numbers, so any new entry must keep this
  /// order.
  /// </summary>
  private static readonly string[] ControlHelp = [
    "Drive aumenta ou reduz o sinal que chega ao limitador.\nComece em 0 dB e suba de 0,5 a 1 dB por vez no refrão.\nSe a caixa perder ataque ou a redução ficar alta por vários\nsegundos, recue o Drive. Compare no mesmo volume de escuta.",
    "Graves mudam o peso do baixo e do bumbo em torno de 140 Hz.\nExperimente ±0,5 dB. Corte se o baixo encobrir a voz.\nSuba se a mix estiver magra. Confira em caixas pequenas e\nfones. Mais grave também pode acionar mais o limitador.",
    "Agudos ajustam o brilho de forma ampla, em torno de 5 kHz.\nExperimente ±0,5 dB e escute pratos, esses e reverbs.\nSuba para trazer detalhe ou recue se o brilho cansar.\nSe o incômodo vier de um único prato, ajuste-o na mix.",
    "A compressão reduz a diferença entre trechos fortes e fracos.\nComece em 10–20% e escute a passagem do verso para o refrão.\nCompare no mesmo volume. Se o bumbo e a caixa perderem ataque\nou o baixo parecer oscilar, reduza a intensidade.",
    "Teto controla o máximo de pico de amostra na saída processada.\nComece em −1 dBFS para deixar margem. Se baixar o teto,\nobserve quanto a redução aumenta. Confira o true peak (dBTP)\ndo arquivo exportado com um medidor externo.",
  ];
}
