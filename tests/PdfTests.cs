/*
 * Counts the pages of PDFs the server builds from a TIFF, a virtual document listing two TIFFs, a
 * JPEG and an encoded CUSTOM-store file, using the shared web-root server and a fresh folder per
 * test instance.
 */
using Xunit;

// TiffPdfPage.aspx, ending at tiffpilot.exe: PDFs of TIFFs, virtual documents, JPEGs and the CUSTOM store.
[Collection("web root")]
public class PdfTests
{
	readonly Server server;
	readonly string dir = Data.NewFolder();

	public PdfTests(WebRootServer server) => this.server = server;

	[Fact]
	public void PdfFromTiffHasItsPages()
	{
		// Escaping keeps the & and the space inside a single FN value; three frames give three PDF
		// pages.
		string doc = Data.Tiff(dir + "/R&D report.tif", 400, 300, 255, 200, 100);
		Assert.Equal(3, Data.PdfPages(server.Get("TiffPdfPage.aspx?FN=" + Uri.EscapeDataString(doc))));
	}

	[Fact]
	public void PdfFromMultifileVirtualDocument()
	{
		Data.Tiff(dir + "/a.tif", 400, 300, 255, 200);
		Data.Tiff(dir + "/b.tif", 200, 300, 100);
		File.WriteAllText(dir + "/multi.xml", "<ts_vdoc><ts_vdoc_type>multifile</ts_vdoc_type><ts_vdoc_path>" + dir
			+ "/a.tif</ts_vdoc_path><ts_vdoc_path>" + dir + "/b.tif</ts_vdoc_path></ts_vdoc>");
		// Two frames from a.tif plus one from b.tif give three pages.
		Assert.Equal(3, Data.PdfPages(server.Get("TiffPdfPage.aspx?VD=1&FN=" + dir + "/multi.xml")));
	}

	[Fact]
	public void PdfFromJpeg()
	{
		File.Copy(Path.Combine(Server.Repo, "tests/page.jpg"), dir + "/page.jpg");
		Assert.Equal(1, Data.PdfPages(server.Get("TiffPdfPage.aspx?FN=" + dir + "/page.jpg")));
	}

	[Fact]
	public void DocumentsOutsideTheDocumentFolderAreRefused()
	{
		string jpeg = Path.Combine(Server.Repo, "tests/page.jpg");
		// The repository's JPEG lies outside the document folder and is refused both when named
		// directly and when listed in a virtual document.
		Assert.Contains(jpeg + " is outside the document folder", server.Text("TiffPdfPage.aspx?FN=" + jpeg));
		File.WriteAllText(dir + "/vdoc.xml", "<ts_vdoc><ts_vdoc_path>" + jpeg + "</ts_vdoc_path></ts_vdoc>");
		Assert.Contains(jpeg + " is outside the document folder", server.Text("TiffPdfPage.aspx?VD=1&FN=" + dir + "/vdoc.xml"));
	}

	[Fact]
	public void PdfFromCustomStore()
	{
		string doc = Data.Encode(dir + "/doc.tif", File.ReadAllBytes(Data.Tiff(dir + "/plain.tif", 400, 300, 255, 200)));
		// The CUSTOM back end gets its own server, built with that session value and disposed at
		// the end of the test.
		using var custom = new Server(("ts_net_backend", "CUSTOM"));
		Assert.Equal(2, Data.PdfPages(custom.Get("TiffPdfPage.aspx?FN=" + doc)));
	}
}
