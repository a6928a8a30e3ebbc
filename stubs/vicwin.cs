// Stand-in for vic.vicwin, the .NET declarations of the vic32 imaging library (a 32-bit
// Windows DLL these machines lack). Only the members the project calls: one loading call
// and the three memory calls that copy a buffer out. Buffer addresses are this stand-in's
// own handles, since the callers keep them in an int.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace vic
{
	public class vicwin
	{
		private static readonly Dictionary<int, byte[]> buffers = new Dictionary<int, byte[]>();
		private static int lastHandle = 0;

		// Loads a document into a new buffer as an uncompressed TIFF (tiffcp re-encodes it);
		// answers 0 and the buffer's address, or tiffcp's exit code.
		public static int loadtiftobuffer(string filename, ref int buffaddr)
		{
			string output = Path.GetTempFileName();
			ProcessStartInfo start = new ProcessStartInfo("tiffcp", "-c none \"" + filename + "\" \"" + output + "\"");
			start.UseShellExecute = false;
			Process tiffcp = Process.Start(start);
			tiffcp.WaitForExit();
			if (tiffcp.ExitCode == 0)
				lock (buffers)
				{
					buffaddr = ++lastHandle;
					buffers[buffaddr] = File.ReadAllBytes(output);
				}
			File.Delete(output);
			return tiffcp.ExitCode;
		}

		public static unsafe int GlobalHandle(byte* buffaddr)
		{
			return (int)buffaddr;
		}

		public static int GlobalSize(int hMem)
		{
			lock (buffers)
				return buffers[hMem].Length;
		}

		// Copies a buffer out; the callers never free one, so it is freed once copied whole.
		public static unsafe void RtlMoveMemory(byte* dest, int buffaddr, int size)
		{
			byte[] buffer;
			lock (buffers)
				buffer = buffers[buffaddr];
			System.Runtime.InteropServices.Marshal.Copy(buffer, 0, (System.IntPtr)dest, size);
			if (size == buffer.Length)
				lock (buffers)
					buffers.Remove(buffaddr);
		}
	}
}
