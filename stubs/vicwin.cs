// Stand-in for vic.vicwin, the .NET declarations of the vic32 imaging library (a 32-bit
// Windows DLL these machines lack). Only the members the project calls: one loading call
// and the three memory calls that copy a buffer out. Buffer addresses are this stand-in's
// own handles, since the callers keep them in an int.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace vic
{
	public class vicwin
	{
		private static readonly Dictionary<int, byte[]> buffers = new Dictionary<int, byte[]>();
		private static int lastHandle = 0;

		// Loads a document into a new buffer as an uncompressed TIFF: tiffcp re-encodes a TIFF,
		// System.Drawing rewrites a PNG or JPEG; answers 0 and the buffer's address, or tiffcp's exit code.
		public static int loadtiftobuffer(string filename, ref int buffaddr)
		{
			string output = Path.GetTempFileName();
			int rcode = 0;
			try
			{
				byte[] head = new byte[2];
				using (FileStream file = File.OpenRead(filename))
					file.Read(head, 0, 2);
				if ((head[0] == 'I' && head[1] == 'I') || (head[0] == 'M' && head[1] == 'M'))
				{
					ProcessStartInfo start = new ProcessStartInfo("tiffcp", "-c none \"" + filename + "\" \"" + output + "\"");
					start.UseShellExecute = false;
					Process tiffcp = Process.Start(start);
					tiffcp.WaitForExit();
					rcode = tiffcp.ExitCode;
				}
				else
					using (Image source = Image.FromFile(filename))
					using (Bitmap image = new Bitmap(source)) // libgdiplus writes no TIFF of a grey JPEG
						image.Save(output, ImageFormat.Tiff);
				if (rcode == 0)
					lock (buffers)
					{
						buffaddr = ++lastHandle;
						buffers[buffaddr] = File.ReadAllBytes(output);
					}
			}
			finally
			{
				File.Delete(output);
			}
			return rcode;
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
