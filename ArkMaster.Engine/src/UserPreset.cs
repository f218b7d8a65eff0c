/*
 * Saves and loads the plugin's parameters as a text file made of a header line followed by one
 * normalized value per line. Save writes to a temporary file and then swaps it into place. Load
 * validates the whole file before applying anything, so a rejected file leaves the plugin
 * untouched. Slots 5 and 12 are never stored or restored.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ArkMaster
{
    internal static class UserPreset
    {
        private const string Header = "ARK MASTER PRESET 1";
        private const int FileLimit = 16 * 1024;
        internal static void Save(string path, VstPlugin plugin)
        {
            StringBuilder text = new StringBuilder(Header).AppendLine();
            for (int i = 0; i < MasterEngine.Names.Length; i++)
            {
                // Slots 5 and 12 are written as their defaults; the invariant "R" format lets
                // float.TryParse in Load recover the exact same value.
                float value = Monitoring(i) ? MasterEngine.Defaults[i] : plugin.Get(i);
                text.AppendLine(value.ToString("R", CultureInfo.InvariantCulture));
            }
            string fullPath = Path.GetFullPath(path);
            // The temporary file sits beside the destination so File.Replace or File.Move can swap
            // it in as one step; CreateNew fails rather than overwrite an existing file.
            string temporary = Path.Combine(Path.GetDirectoryName(fullPath), Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (StreamWriter writer = new StreamWriter(new FileStream(temporary, FileMode.CreateNew),
                    new UTF8Encoding(false)))
                    writer.Write(text.ToString());
                if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null);
                else File.Move(temporary, fullPath);
            }
            finally
            {
                // A temporary file only remains here when writing or swapping failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        internal static void Load(string path, VstPlugin plugin)
        {
            // Starts from a copy of the defaults, so a short file keeps defaults for the slots it
            // does not list.
            float[] values = (float[])MasterEngine.Defaults.Clone();
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                if (stream.Length > FileLimit || reader.ReadLine() != Header) throw Invalid();
                int count = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    float value;
                    // The negated range tests also reject NaN, and any line beyond the parameter
                    // count throws.
                    if (count >= values.Length || !float.TryParse(line,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                        !(value >= 0f) || !(value <= 1f)) throw Invalid();
                    values[count++] = value;
                }
                // Exactly 44 values or a full set are accepted; any other count throws.
                if (count != 44 && count != values.Length) throw Invalid();
            }
            for (int i = 0; i < values.Length; i++)
                if (!Monitoring(i)) plugin.Edit(i, values[i]);
            plugin.InvalidateMagic();
        }

        private static bool Monitoring(int index) { return index == 5 || index == 12; }
        private static InvalidDataException Invalid()
        {
            return new InvalidDataException("O arquivo de preset está inválido ou requer outra versão do Ark Master.");
        }
    }
}
