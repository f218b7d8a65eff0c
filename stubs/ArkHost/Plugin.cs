/*
 * Stand-in VST 2 host, not a real one: it does only the host's part that Ark Master needs where no
 * host runs. Plugin loads ArkMaster.dll, calls its entry Module.VstEntry with this host's callback
 * (a native host calls it through the DLL's export; this one calls it directly) and then drives the
 * returned effect record only through the record's function pointers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ArkHost
{
    internal sealed unsafe class Plugin
    {
        /// <summary>
        /// The effect record as VST 2 lays it out.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Record
        {
            internal int Magic; internal IntPtr Dispatcher, Process, SetParameter, GetParameter;
            internal int Programs, Parameters, Inputs, Outputs, Flags;
            internal IntPtr Reserved1, Reserved2;
            internal int Delay, RealQualities, OfflineQualities;
            internal float IoRatio; internal IntPtr Instance, User;
            internal int Id, Version; internal IntPtr ProcessReplacing, ProcessDoubleReplacing;
            internal fixed byte Future[56];
        }
        /// <summary>
        /// Null when the entry gave no record.
        /// </summary>
        internal readonly Record* Effect;
        /// <summary>
        /// The answer to the process level query: 2 while playing in real time, 4 while rendering a
        /// file offline.
        /// </summary>
        internal int Level = 2;
        private readonly int version;
        /// <summary>
        /// Held for as long as the plug-in may call back through its pointer.
        /// </summary>
        private readonly Delegate callback;

        internal Plugin(string library, int version = 2400)
        {
            this.version = version;
            library = Path.GetFullPath(library);
            // Under Mono a pointer made from a managed delegate turns back into that same delegate,
            // so the callback must be of the plug-in's own Dispatch type.
            Type dispatch = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(library), "ArkMaster.Engine.bin")).GetType("ArkMaster.VstPlugin+Dispatch", true);
            callback = Delegate.CreateDelegate(dispatch, this, typeof(Plugin).GetMethod(nameof(Answer), BindingFlags.NonPublic | BindingFlags.Instance));
            MethodInfo entry = Assembly.LoadFrom(library).GetType("Module", true).GetMethod("VstEntry");
            Effect = (Record*)(IntPtr)entry.Invoke(null, new object[] { Marshal.GetFunctionPointerForDelegate(callback) });
        }

        private IntPtr Answer(IntPtr effect, int opcode, int index, IntPtr value, IntPtr ptr, float opt)
        {
            switch (opcode)
            {
                case 1: return (IntPtr)version;
                case 23: return (IntPtr)Level;
                // Parameter edits from the editor: automate, begin and end edit.
                case 0: case 43: case 44: return (IntPtr)1;
                default: return IntPtr.Zero;
            }
        }

        internal IntPtr Dispatch(int opcode, int index = 0, IntPtr value = default, IntPtr ptr = default, float opt = 0)
        {
            return ((delegate* unmanaged[Cdecl]<Record*, int, int, IntPtr, IntPtr, float, IntPtr>)Effect->Dispatcher)(Effect, opcode, index, value, ptr, opt);
        }

        /// <summary>
        /// Asks for a string (name, label, display, vendor and so on) through a 256-byte buffer.
        /// </summary>
        internal string Text(int opcode, int index = 0)
        {
            byte* buffer = stackalloc byte[256];
            buffer[0] = 0;
            Dispatch(opcode, index, IntPtr.Zero, (IntPtr)buffer);
            return Marshal.PtrToStringAnsi((IntPtr)buffer);
        }

        internal void Set(int index, float value)
        {
            ((delegate* unmanaged[Cdecl]<Record*, int, float, void>)Effect->SetParameter)(Effect, index, value);
        }

        internal float Get(int index)
        {
            return ((delegate* unmanaged[Cdecl]<Record*, int, float>)Effect->GetParameter)(Effect, index);
        }

        /// <summary>
        /// Runs one block through processReplacing, or through the adding process when replacing is
        /// false. A null input array stands for an unconnected pin.
        /// </summary>
        internal void Process(float[][] inputs, float[][] outputs, int frames, bool replacing = true)
        {
            GCHandle[] pins = new GCHandle[inputs.Length + outputs.Length];
            float** pointers = stackalloc float*[pins.Length];
            try
            {
                for (int i = 0; i < pins.Length; i++)
                {
                    float[] buffer = i < inputs.Length ? inputs[i] : outputs[i - inputs.Length];
                    if (buffer == null) { pointers[i] = null; continue; }
                    pins[i] = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                    pointers[i] = (float*)pins[i].AddrOfPinnedObject();
                }
                IntPtr process = replacing ? Effect->ProcessReplacing : Effect->Process;
                ((delegate* unmanaged[Cdecl]<Record*, float**, float**, int, void>)process)(Effect, pointers, pointers + inputs.Length, frames);
            }
            finally
            {
                foreach (GCHandle pin in pins) if (pin.IsAllocated) pin.Free();
            }
        }

        /// <summary>
        /// Copies the plug-in's state out through getChunk.
        /// </summary>
        internal byte[] SaveState()
        {
            IntPtr chunk;
            int size = (int)Dispatch(23, 0, IntPtr.Zero, (IntPtr)(&chunk));
            byte[] state = new byte[size];
            Marshal.Copy(chunk, state, 0, size);
            return state;
        }

        /// <summary>
        /// Hands a saved state to setChunk; false when the plug-in refuses it.
        /// </summary>
        internal bool LoadState(byte[] state)
        {
            fixed (byte* chunk = state) return Dispatch(24, 0, (IntPtr)state.Length, (IntPtr)chunk) != IntPtr.Zero;
        }
    }
}
