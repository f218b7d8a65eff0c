/*
 * Modal dialogs for the settings the main panel leaves out: the two parametric EQ bands, the fine
 * compressor and limiter settings, and the three multiband bands with their meters. Each control
 * binds one parameter through VstPlugin.Get and Edit, shows MasterEngine.Display with its unit and
 * has a Resetar menu, as the Stems dialog does.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ArkMaster
{
internal static class PrecisionEditor
{
    internal static void Show(IWin32Window owner,VstPlugin plugin,bool equalizer)
    {
        if(equalizer)Open(owner,plugin,"EQ paramétrico",new[]{"Banda 1","Banda 2"},
            new[]{new[]{"Frequência","Ganho","Q"},new[]{"Frequência","Ganho","Q"}},new[]{new[]{MasterEngine.Eq1,MasterEngine.Eq1+1,MasterEngine.Eq1+2},new[]{MasterEngine.Eq2,MasterEngine.Eq2+1,MasterEngine.Eq2+2}},false);
        else Open(owner,plugin,"Ajustes finos",new[]{"Compressor","Acabamento"},
            new[]{new[]{"Limiar","Ataque","Recuperação"},new[]{"Paralela","Grave mono","Rec. limitador"}},new[]{new[]{MasterEngine.Threshold,MasterEngine.CompAttack,MasterEngine.CompRelease},new[]{MasterEngine.Parallel,MasterEngine.BassMono,MasterEngine.LimiterRelease}},false);
    }
    internal static void ShowBands(IWin32Window owner,VstPlugin plugin)
    {
        string[] band=new[]{"Compressão","Limiar","Largura"};
        int[][] indices=new int[4][];indices[0]=new[]{MasterEngine.LowCrossover,MasterEngine.HighCrossover};
        // Band b owns compression, threshold and width at 46+3b to 48+3b.
        for(int b=0;b<3;b++)indices[b+1]=new[]{MasterEngine.BandStart+b*3,MasterEngine.BandStart+1+b*3,MasterEngine.BandStart+2+b*3};
        // Monitoring keeps the band meters running while every band is neutral; it stops when the
        // dialog closes, however it closes.
        plugin.MonitorBands=true;
        try{Open(owner,plugin,"Multibanda",new[]{"Divisões","Graves","Médios","Agudos"},
            new[]{new[]{"Graves | médios","Médios | agudos"},band,band,band},indices,true);}
        finally{plugin.MonitorBands=false;}
    }
    private static void Open(IWin32Window owner,VstPlugin plugin,string title,string[] rows,string[][] captions,int[][] indices,bool meters)
    {
        using(Form window=new Form())
        using(System.ComponentModel.Container components=new System.ComponentModel.Container())
        using(Timer refresh=new Timer{Interval=85})
        {
            window.Text="Ark Master · "+title;
            window.StartPosition=FormStartPosition.CenterParent;
            window.FormBorderStyle=FormBorderStyle.FixedDialog;
            window.MinimizeBox=window.MaximizeBox=false;
            window.ShowInTaskbar=false;
            window.ClientSize=new Size(660,30+rows.Length*(meters?96:72));
            window.BackColor=Color.FromArgb(22,25,30);window.ForeColor=Color.FromArgb(237,237,232);window.Font=new Font("Segoe UI",10f);
            for(int r=0;r<rows.Length;r++)
            {
                int row=18+r*(meters?96:72);
                StemEditor.AddLabel(window,rows[r],20,row+26,110);
                for(int column=0;column<indices[r].Length;column++)
                {
                    int index=indices[r][column];
                    int x=130+column*170;
                    StemEditor.AddLabel(window,captions[r][column],x,row,160);
                    // The 0..240 slider maps to the normalized parameter; 120 sends 0.5.
                    TrackBar slider=new TrackBar{Maximum=240,TickStyle=TickStyle.None,AutoSize=false,Value=(int)Math.Round(plugin.Get(index)*240),Location=new Point(x,row+24),Size=new Size(86,27),AccessibleName=rows[r]+" · "+captions[r][column]};
                    Label value=StemEditor.AddLabel(window,"",x+88,row+26,80);
                    // Bass mono at its lowest reads Desligado, as the panel shows Off.
                    Action update=delegate{string display=MasterEngine.Display(index,plugin.Get(index));value.Text=display=="Off"?"Desligado":display+" "+MasterEngine.Unit(index);};update();
                    slider.ValueChanged+=delegate{plugin.Edit(index,slider.Value/240f);update();};
                    ContextMenuStrip reset=new ContextMenuStrip(components);reset.Items.Add("Resetar",null,delegate{plugin.Edit(index,MasterEngine.Defaults[index]);slider.Value=(int)Math.Round(MasterEngine.Defaults[index]*240);update();});
                    slider.ContextMenuStrip=value.ContextMenuStrip=reset;
                    window.Controls.Add(slider);
                }
                if(!meters||r==0)continue;
                int band=r-1;
                Label meter=StemEditor.AddLabel(window,"",130,row+56,500);meter.ForeColor=Color.FromArgb(230,183,108);
                refresh.Tick+=delegate
                {
                    float level=plugin.BandLevel(band);
                    meter.Text=string.Format("Nível {0} dB   •   Redução {1:0.0} dB",level<=-160?"—":level.ToString("0.0"),plugin.BandReduction(band));
                };
            }
            refresh.Start();
            window.ShowDialog(owner);
        }
    }
}
}
