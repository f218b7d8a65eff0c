/*
 * Loads the engine assembly beside this one and passes the host pointer to its static Open method.
 */
using System;
using System.Reflection;
using System.IO;

internal class Module {
    public static IntPtr VstEntry(IntPtr host) {
    	try {
	        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
	        var path = Path.Combine(dir, "ArkMaster.Engine.bin");
	        var lib = Assembly.LoadFrom(path);
	        var type = lib.GetType("ArkMaster.VstEntry", true);
	        var entry = type.GetMethod("Open");
	        return (IntPtr)entry.Invoke(null, new object[] { host });
    	} catch (Exception) {
    		// Any failure, including a missing file, type or method, yields a null handle.
    		return IntPtr.Zero;
    	}
    }
}
