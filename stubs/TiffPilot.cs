// Stand-in for tiffpilot.exe, another program of the product that these machines lack.
// Mapped in web.config, it answers tiffpilot.exe?FN=...&PD=1 inside the application: FN, a TIFF,
// a JPEG or a folder of TIFF pages, becomes a PDF made by Debian's img2pdf.
using System;
using System.Diagnostics;
using System.IO;
using System.Web;

public class TiffPilot : IHttpHandler
{
	public bool IsReusable
	{
		get { return true; }
	}

	public void ProcessRequest(HttpContext context)
	{
		string doc = context.Request["FN"];
		string[] pages = Directory.Exists(doc) ? Directory.GetFiles(doc, "*.tif*") : new string[] { doc };
		Array.Sort(pages);
		ProcessStartInfo start = new ProcessStartInfo("img2pdf", "\"" + String.Join("\" \"", pages) + "\"");
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		Process img2pdf = Process.Start(start);
		MemoryStream pdf = new MemoryStream();
		img2pdf.StandardOutput.BaseStream.CopyTo(pdf);
		string errors = img2pdf.StandardError.ReadToEnd();
		img2pdf.WaitForExit();
		if (img2pdf.ExitCode != 0)
		{
			context.Response.StatusCode = 500;
			context.Response.Write(HttpUtility.HtmlEncode(errors));
			return;
		}
		context.Response.ContentType = "application/pdf";
		context.Response.BinaryWrite(pdf.ToArray());
	}
}
