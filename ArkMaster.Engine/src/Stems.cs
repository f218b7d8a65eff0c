/*
 * Processes each stem sample by sample through smoothed gain, a tone tilt, a mean-square
 * compressor and balance, and sums the result into a shared stereo bus. It also keeps block peaks
 * that Publish turns into decaying meter values. A modal editor binds sliders to the stem
 * parameters through VstPlugin.Get and Edit, and polls the meters on a timer. Open builds the
 * plug-in only if the host answers a version query. Each block needs Configure before its Add
 * calls and Publish after them, because Configure clears the block maxima.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ArkMaster
{
internal sealed class StemChannel
{
    private readonly float smooth, toneStep, attack, release;
    private float gain=1, tone, compression, compressorGain=1;
    private float goalGain=1, goalTone, goalCompression;
    private float lowL, lowR, balance, goalBalance;
    private float blockBefore, blockAfter, blockReduction;
    private double energy;
    /// <summary>
    /// Publish writes these on the audio path and the editor timer reads them, hence volatile; -160
    /// marks silence or a disabled stem.
    /// </summary>
    internal volatile float Reduction;
    internal volatile float InputPeak=-160, OutputPeak=-160;
    internal StemChannel(double rate)
    {
        // Each coefficient is a one-pole step 1-exp(-1/(τ·rate)); at 48000 Hz the 15 ms smoothing
        // gives 1-exp(-1/720) ≈ 0.0014.
        smooth=(float)(1-Math.Exp(-1/(.015*rate)));
        // One-pole low-pass step for 1700 Hz, about 0.2 at 48000 Hz.
        toneStep=(float)(1-Math.Exp(-2*Math.PI*1700/rate));
        attack=(float)(1-Math.Exp(-1/(.018*rate)));
        release=(float)(1-Math.Exp(-1/(.120*rate)));
    }
    internal void Configure(float[] parameters,int index)
    {
        goalGain=MasterEngine.Gain(MasterEngine.Value(index,parameters[index]));
        goalTone=MasterEngine.Value(index+1,parameters[index+1]);
        goalCompression=parameters[index+2];
        // Balance parameters start at 40, one per stem, mapped from 0..1 to -1..1; (index-13)/3
        // recovers the stem, so index must be 13+stem·3.
        goalBalance=parameters[MasterEngine.StemBalance+(index-MasterEngine.StemStart)/3]*2-1;
        // Publish then reports only samples added since this call.
        blockBefore=blockAfter=blockReduction=0;
    }
    internal void Publish(float decay,bool enabled)
    {
        // Peak hold: a louder block replaces the held value, otherwise it falls by decay per call.
        InputPeak=enabled?Math.Max(MasterEngine.Db(blockBefore),InputPeak-decay):-160;
        OutputPeak=enabled?Math.Max(MasterEngine.Db(blockAfter),OutputPeak-decay):-160;
        Reduction=enabled?Math.Max(blockReduction,Reduction-decay):0;
    }
    internal void Add(float sourceL,float sourceR,ref float sumL,ref float sumR)
    {
        // Values glide toward their goals so edits do not jump mid-block.
        gain+=(goalGain-gain)*smooth;
        tone+=(goalTone-tone)*smooth;
        compression+=(goalCompression-compression)*smooth;
        balance+=(goalBalance-balance)*smooth;
        lowL+=(sourceL-lowL)*toneStep;
        lowR+=(sourceR-lowR)*toneStep;
        float toneGain=tone*.1f;
        // With lowL as the low part and sourceL-lowL as the high part, this adds
        // toneGain·(high−low), so positive tone brightens and negative adds body.
        float left=sourceL+toneGain*(sourceL-2*lowL);
        float right=sourceR+toneGain*(sourceR-2*lowR);
        double sample=((double)left*left+(double)right*right)*.5;
        // Rises follow the faster attack coefficient and falls follow the slower release
        // coefficient.
        energy+=(sample-energy)*(sample>energy?attack:release);
        float reductionDb=0;
        if(compression>.0001f&&energy>.01)
        {
            // Adding 20 sets the knee at energy 0.01. The test above keeps levelDb positive.
            // Energy 0.1 gives 10 dB, and compression 0.5 then gives 2.5 dB of reduction, capped
            // at 8.
            float levelDb=(float)(10*Math.Log10(energy))+20;
            reductionDb=Math.Min(8,levelDb*compression*.5f);
            compressorGain=MasterEngine.Gain(-reductionDb);
        }
        else compressorGain=1;
        // Positive balance cuts only left and negative only right; balance 0.5 halves left and
        // keeps right whole.
        left*=gain*compressorGain*(1-Math.Max(0,balance));
        right*=gain*compressorGain*(1+Math.Min(0,balance));
        float currentInput=Math.Max(Math.Abs(sourceL),Math.Abs(sourceR));
        float currentOutput=Math.Max(Math.Abs(left),Math.Abs(right));
        // Input peaks are taken before tone and gain.
        blockBefore=Math.Max(blockBefore,currentInput);
        blockAfter=Math.Max(blockAfter,currentOutput);
        blockReduction=Math.Max(blockReduction,reductionDb);
        // Adds rather than assigns, so repeated calls mix several stems into one bus.
        sumL+=left;sumR+=right;
    }
}

internal static class StemEditor
{
    internal static void Show(IWin32Window owner,VstPlugin plugin)
    {
        // The using blocks dispose the timer, tooltips and context menus when the dialog closes.
        using(Form window=new Form())
        using(System.ComponentModel.Container components=new System.ComponentModel.Container())
        using(ToolTip tips=new ToolTip{ShowAlways=true,AutoPopDelay=18000})
        using(Timer refresh=new Timer{Interval=85})
        {
            window.Text="Ark Master · Stems";
            window.StartPosition=FormStartPosition.CenterParent;
            window.FormBorderStyle=FormBorderStyle.FixedDialog;
            window.MinimizeBox=window.MaximizeBox=false;
            window.ShowInTaskbar=false;
            window.ClientSize=new Size(745,370);
            window.BackColor=Color.FromArgb(22,25,30);window.ForeColor=Color.FromArgb(237,237,232);window.Font=new Font("Segoe UI",10f);
            CheckBox enabled=new CheckBox{Text="Processar entradas de stems",Location=new Point(20,18),AutoSize=true,Checked=plugin.Get(10)>=.5f};
            enabled.CheckedChanged+=delegate{plugin.Edit(10,enabled.Checked?1:0);};
            window.Controls.Add(enabled);
            tips.SetToolTip(enabled,"Roteie cada stem como sidechain do insert do Ark Master.\nNo Wrapper, use Connections para mapear as entradas pelo nome.\nRemova o envio direto dessas pistas ao Master para evitar duplicação.");
            string[] columns=new string[]{"Ganho","Tom","Compressão","Balanço"};
            string[] help=new string[]{"Ajuste a posição do stem no conjunto. Comece em passos de 0,5 a 1 dB.","À esquerda, mais corpo. À direita, mais brilho.\nComece no centro e escute o stem dentro da música inteira.","Comece em 10–20%. Ouça se a voz estabiliza ou se a bateria perde ataque.\nReduza se o stem perder movimento ou começar a bombear.","Move o balanço entre esquerda e direita. Preserve o centro em voz e baixo,\nsalvo se deslocá-los fizer parte da intenção da mix."};
            for(int c=0;c<columns.Length;c++)AddLabel(window,columns[c],130+c*149,62,145);
            for(int position=0;position<VstPlugin.StemNames.Length;position++)
            {
                // A per-iteration copy; closures capturing position would all see its final value.
                int stem=position;
                int row=90+stem*66;
                AddLabel(window,VstPlugin.StemNames[stem],20,row,105);
                Label meter=AddLabel(window,"",130,row+28,600);meter.ForeColor=Color.FromArgb(230,183,108);
                tips.SetToolTip(meter,"Picos antes e depois do canal, em dBFS de amostra.\nA redução é a ação do compressor desse stem, antes da master.");
                refresh.Tick+=delegate
                {
                    StemChannel channel=plugin.StemMeter(stem);
                    meter.Text=string.Format("Entrada {0} dBFS   •   Saída {1} dBFS   •   Redução {2:0.0} dB",Peak(channel.InputPeak),Peak(channel.OutputPeak),channel.Reduction);
                };
                for(int column=0;column<columns.Length;column++)
                {
                    // Matches Configure: gain, tone and compression at 13+stem·3+column, balance
                    // at 40+stem.
                    int index=column==3?MasterEngine.StemBalance+stem:MasterEngine.StemStart+stem*3+column;
                    int x=130+column*149;
                    // The 0..240 slider maps to the normalized parameter; 120 sends 0.5.
                    TrackBar slider=new TrackBar{Maximum=240,TickStyle=TickStyle.None,AutoSize=false,Value=(int)Math.Round(plugin.Get(index)*240),Location=new Point(x,row),Size=new Size(76,27),AccessibleName=VstPlugin.StemNames[stem]+" · "+columns[column]};
                    Label value=AddLabel(window,"",x+78,row,52);
                    Action update=delegate{value.Text=MasterEngine.Display(index,plugin.Get(index))+" "+MasterEngine.Unit(index);};update();
                    slider.ValueChanged+=delegate{plugin.Edit(index,slider.Value/240f);update();};
                    // Moving the slider fires ValueChanged, which edits again with the rounded
                    // slider value.
                    ContextMenuStrip reset=new ContextMenuStrip(components);reset.Items.Add("Resetar",null,delegate{plugin.Edit(index,MasterEngine.Defaults[index]);slider.Value=(int)Math.Round(MasterEngine.Defaults[index]*240);update();});
                    slider.ContextMenuStrip=value.ContextMenuStrip=reset;
                    window.Controls.Add(slider);
                    Label information=AddLabel(window,"?",x+131,row,16);
                    information.Cursor=Cursors.Help;information.ForeColor=Color.FromArgb(230,183,108);
                    tips.SetToolTip(information,help[column]);
                }
            }
            refresh.Start();
            window.ShowDialog(owner);
        }
    }
    private static string Peak(float db)
    {
        // The -160 floor set by Publish shows as a dash.
        return db<=-160?"—":db.ToString("0.0");
    }
    internal static Label AddLabel(Form window,string text,int x,int y,int width)
    {
        Label label=new Label{Text=text,Location=new Point(x,y),Size=new Size(width,24)};
        window.Controls.Add(label);return label;
    }
}

public static class VstEntry
{
    public static IntPtr Open(IntPtr host)
    {
        if(host==IntPtr.Zero)return IntPtr.Zero;
        VstPlugin.Dispatch hostCallback=(VstPlugin.Dispatch)Marshal.GetDelegateForFunctionPointer(host,typeof(VstPlugin.Dispatch));
        // A zero answer to the version query leaves the host without a plug-in.
        if(hostCallback(IntPtr.Zero,(int)VstPlugin.Host.Version,0,IntPtr.Zero,IntPtr.Zero,0)==IntPtr.Zero)return IntPtr.Zero;
        return new VstPlugin(hostCallback).Effect;
    }
}
}
