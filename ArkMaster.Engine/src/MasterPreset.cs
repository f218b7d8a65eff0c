/*
 * Holds fixed genre presets as values in natural units and writes them into a VstPlugin as
 * normalized parameters. Apply scales each stored value into its parameter slot, sets slots 0 and
 * 11 to fixed values and then calls InvalidateMagic. It never edits any other slot.
 */
namespace ArkMaster
{
    internal sealed class MasterPreset
    {
        internal readonly string Name, Advice;
        private readonly float bass, mid, air, compression, width, deEss, frequency, target, ceiling;
        private readonly bool sub;

        private MasterPreset(string name, string advice, float bass, float mid, float air,
            float compression, float width, float deEss, float frequency, float target,
            float ceiling, bool sub)
        {
            Name = name; Advice = advice;
            this.bass = bass; this.mid = mid; this.air = air;
            this.compression = compression; this.width = width; this.deEss = deEss;
            this.frequency = frequency; this.target = target; this.ceiling = ceiling; this.sub = sub;
        }

        /// <summary>
        /// Every mapping is linear onto 0..1 over a fixed span: bass, mid and air over -3..+3,
        /// compression and de-ess as percentages, ceiling over -5..0, width over 0..200, frequency
        /// over 4000..10000 and target over -24..-6.
        /// </summary>
        internal void Apply(VstPlugin plugin)
        {
            plugin.Edit(0, 0.5f);
            // Example: bass 0.5 gives 3.5 / 6 ≈ 0.583.
            plugin.Edit(1, (bass + 3f) / 6f);
            plugin.Edit(2, (air + 3f) / 6f);
            plugin.Edit(3, compression / 100f);
            // Example: a ceiling of -1.3 gives 3.7 / 5 = 0.74.
            plugin.Edit(4, (ceiling + 5f) / 5f);
            plugin.Edit(6, sub ? 1 : 0);
            plugin.Edit(7, (mid + 3f) / 6f);
            plugin.Edit(8, width / 200f);
            plugin.Edit(11, 1f);
            plugin.Edit(MasterEngine.DeEss, deEss / 100f);
            // Example: 7200 gives 3200 / 6000 ≈ 0.533.
            plugin.Edit(MasterEngine.DeEssFrequency, (frequency - 4000f) / 6000f);
            // Example: a target of -11 gives 13 / 18 ≈ 0.722.
            plugin.Edit(MasterEngine.LoudnessTarget, (target + 24f) / 18f);
            plugin.InvalidateMagic();
        }

        /// <summary>
        /// Positional arguments after the name and advice text are bass, mid, air, compression,
        /// width, de-ess, frequency, target, ceiling and sub, in that order.
        /// </summary>
        internal static readonly MasterPreset[] Library = new MasterPreset[]
        {
            new MasterPreset("Neutro", "Calibre o nível com a Magia.", 0f,0f,0f,0f,100f,0f,6100f,-14f,-1f, false),
            new MasterPreset("Trap / 808", "Confira a sustentação do 808 e o ataque do bumbo.", 0.5f,-0.4f,0.35f,10f,100f,14f,7200f,-11f,-1.3f, false),
            new MasterPreset("Hip-hop / Boom bap", "Compare a batida da caixa e a presença da voz em volume baixo.", 0.35f,0.25f,-0.15f,16f,100f,14f,6500f,-13f,-1f, true),
            new MasterPreset("Funk / Baile", "Confira o ataque do kick e a presença da voz no trecho mais denso.", 0.45f,-0.3f,0.2f,12f,100f,20f,6600f,-11f,-1.3f, true),
            new MasterPreset("Pop / Voz em destaque", "Escute os esses e a diferença de energia entre verso e refrão.", 0.1f,0.35f,0.45f,18f,102f,22f,6250f,-13f,-1f, true),
            new MasterPreset("Eletrônica / Club", "Confira o drop em mono e ouça se a batida conserva o impacto.", 0.35f,-0.25f,0.35f,17f,104f,16f,7100f,-10f,-1.3f, true),
            new MasterPreset("Rock / Bandas", "Escute a caixa, os pratos e a clareza das guitarras na parte cheia.", 0.15f,-0.3f,0.15f,15f,100f,18f,6200f,-12f,-1.2f, true),
            new MasterPreset("R&B / Soul", "Preserve a sustentação do grave e as respirações da voz.", 0.35f,0.15f,-0.1f,12f,101f,22f,6200f,-14f,-1f, false),
            new MasterPreset("Acústico / Instrumental", "Preserve a diferença entre notas suaves e fortes.", 0f,0.15f,0.15f,6f,100f,10f,6500f,-17f,-1f, false),
            new MasterPreset("Orquestral / Cinemático", "Meça do início ao fim e preserve o contraste entre movimentos.", 0f,0f,0.15f,0f,100f,0f,6100f,-20f,-1f, false)
        };
    }
}
