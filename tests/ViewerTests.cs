/*
 * Checks ViewerPage.aspx through the shared web-root server: PNG page images measured with
 * Data.PngSize, the GIF error image and log lines for missing or refused files, page-count text
 * for files, folders and virtual documents, and the licence report. Tests that need other session
 * values start a second Server with those key and value pairs and dispose it through using.
 */
using Xunit;

// ViewerPage.aspx: pages, page counts and sizes, virtual documents, the licence report and log, the ALL back end.
[Collection("web root")]
public class ViewerTests
{
	readonly Server server;
	readonly string dir = Data.NewFolder();

	public ViewerTests(WebRootServer server) => this.server = server;

	[Fact]
	public void PageIsSizedRotatedAndStamped()
	{
		string doc = Data.Tiff(dir + "/doc.tif", 400, 300, 255, 200);
		string url = "ViewerPage.aspx?FN=" + doc + "&PN=2&WI=400&RO=90";
		byte[] plain = server.Bytes(url);
		// A 400 by 300 page rotated 90 degrees comes back 300 by 400, and adding stamp parameters
		// must change the image bytes.
		Assert.Equal((300, 400), Data.PngSize(plain));
		Assert.NotEqual(plain, server.Bytes(url + "&SN=CONFIDENTIAL&SV=ACME"));
		// fitted into a box of another shape, the page keeps its own
		Assert.Equal((400, 300), Data.PngSize(server.Bytes("ViewerPage.aspx?FN=" + doc + "&WI=400&HI=400")));
	}

	[Fact]
	public void SecureRedactionIsDrawn()
	{
		string doc = Data.Tiff(dir + "/doc.tif", 400, 300, 255, 200);
		using var secure = new Server(("ts_secure_redaction", "true"));
		string url = "ViewerPage.aspx?FN=" + doc + "&PN=2&WI=400";
		// The plain image is taken before the annotation file exists; afterwards a page-2
		// redaction with pdf_params must still give a PNG, but a different one.
		byte[] plain = secure.Bytes(url);
		File.WriteAllText(dir + "/doc_ann.xml", "<ts_annot><annot_page page='2'><annot_data><jso></jso></annot_data>"
			+ "<annot_data><pdf_params>0.1 0.9 0.5 0.6</pdf_params><jso>redact</jso></annot_data></annot_page></ts_annot>");
		var redacted = secure.Get(url);
		Assert.Equal("image/png", redacted.Content.Headers.ContentType.MediaType);
		Assert.NotEqual(plain, redacted.Content.ReadAsByteArrayAsync().Result);
	}

	[Fact]
	public void MissingFileAnswersErrorImage()
	{
		var response = server.Get("ViewerPage.aspx?FN=" + dir + "/none.tif");
		Assert.Equal("image/gif", response.Content.Headers.ContentType.MediaType);
		// Besides answering with the GIF, the failure is logged as 1003(281): followed by the
		// path.
		Assert.Contains("1003(281):" + dir + "/none.tif does not exist.", File.ReadAllText(server.Root + "/logs/tslog.txt"));
	}

	[Fact]
	public void DocumentsOutsideTheDocumentFolderAreRefused()
	{
		string outside = Data.NewFolder(Path.GetTempPath());
		string doc = Data.Tiff(outside + "/doc.tif", 400, 300, 255);
		Assert.Contains(doc + " is outside the document folder", server.Text("ViewerPage.aspx?FN=" + doc));
		Assert.Contains(doc + " is outside the document folder", server.Text("ViewerPage.aspx?DD=1&FN=" + doc));

		File.WriteAllText(outside + "/vdoc.xml", "<ts_vdoc><ts_vdoc_path>" + doc + "</ts_vdoc_path></ts_vdoc>");
		File.Copy(outside + "/vdoc.xml", dir + "/vdoc.xml");
		// a virtual document outside, and one inside that lists a page outside: the error image
		foreach (string vdoc in new[] { outside + "/vdoc.xml", dir + "/vdoc.xml" })
			Assert.Equal("image/gif", server.Get("ViewerPage.aspx?VD=1&WI=100&FN=" + vdoc).Content.Headers.ContentType.MediaType);
		string log = File.ReadAllText(server.Root + "/logs/tslog.txt");
		// The first request logs the refused virtual document itself, and the second logs the
		// refused TIFF it lists.
		Assert.Contains("1001:" + outside + "/vdoc.xml is outside the document folder", log);
		Assert.Contains("1001:" + doc + " is outside the document folder", log);
	}

	[Fact]
	public void PageCountAndSizeOfFileAndFolder()
	{
		string doc = Data.Tiff(dir + "/doc.tif", 400, 300, 255, 200, 100);
		// Three frames give afPageCount=3, and SS=-2 answers size text for page 1 with width 400
		// and dpi 200.
		Assert.Equal("afPageCount=3;isJPEGTIFF=0;", server.Text("ViewerPage.aspx?PC=Y&FN=" + doc));
		string size = server.Text("ViewerPage.aspx?SS=-2&FN=" + doc);
		Assert.Contains("<width>400</width> <dpi>200</dpi><page>1</page>", size);

		Directory.CreateDirectory(dir + "/pages");
		Data.Tiff(dir + "/pages/1.tif", 40, 30, 255);
		Data.Tiff(dir + "/pages/2.tif", 40, 30, 0);
		File.WriteAllText(dir + "/pages/notes.txt", "");
		// A folder is counted by its two TIFF files, with notes.txt left out.
		Assert.Equal("afPageCount=2;isJPEGTIFF=0;", server.Text("ViewerPage.aspx?PC=Y&FN=" + dir + "/pages"));
	}

	[Fact]
	public void VirtualDocumentsFromFileAndSession()
	{
		Data.Tiff(dir + "/a.tif", 400, 300, 255);
		Data.Tiff(dir + "/b.tif", 200, 300, 100);
		string vdoc = "<ts_vdoc><ts_vdoc_type>multifile</ts_vdoc_type><ts_vdoc_path>" + dir + "/a.tif</ts_vdoc_path>"
			+ "<ts_vdoc_path>" + dir + "/b.tif</ts_vdoc_path></ts_vdoc>";
		File.WriteAllText(dir + "/multi.xml", vdoc);
		Assert.Equal("afPageCount=2;isJPEGTIFF=0;", server.Text("ViewerPage.aspx?VD=1&PC=Y&FN=" + dir + "/multi.xml"));
		byte[] page = server.Bytes("ViewerPage.aspx?VD=1&PN=2&HI=150&FN=" + dir + "/multi.xml");
		// Page 2 of the virtual document is b.tif at 200 by 300, which HI=150 scales to 100 by
		// 150.
		Assert.Equal((100, 150), Data.PngSize(page));

		File.WriteAllText(dir + "/dir.xml", "<ts_vdoc><ts_vdoc_type>directory</ts_vdoc_type><ts_vdoc_path>" + dir + "</ts_vdoc_path></ts_vdoc>");
		Assert.Equal("afPageCount=4;isJPEGTIFF=0;", server.Text("ViewerPage.aspx?VD=1&PC=Y&FN=" + dir + "/dir.xml"));

		using var session = new Server(("AT_VDOC", vdoc));
		// VD=session reads the virtual document from the AT_VDOC session value, so no FN is given.
		Assert.Equal("afPageCount=2;isJPEGTIFF=0;", session.Text("ViewerPage.aspx?VD=session&PC=Y"));
	}

	[Fact]
	public void LicenceReportAndLogWrite()
	{
		string report = server.Text("ViewerPage.aspx?LC=1");
		// Without a valid key, the report says so right after the installation directory.
		Assert.Contains("Installation Directory : " + Server.WebRoot + "<BR>The Key is not valid", report);
		string log = server.Text("ViewerPage.aspx?LW=1");
		Assert.Equal(Server.WebRoot + "/logs/tslog.txt", log);
		// LW=1 answers the log path and appends a test line followed by a blank line.
		Assert.EndsWith("Log Write Test\n\n", File.ReadAllText(log));
	}

	[Fact]
	public void AllBackendRendersTiffAndPngFolderInNameOrder()
	{
		string doc = Data.Tiff(dir + "/doc.tif", 400, 300, 255, 200);
		string folder = dir + "/png";
		Directory.CreateDirectory(folder);
		// a.png is a 400 by 300 page, while the filler files copy a 400 by 100 page; a 200 by 150
		// result for the folder's page 1 therefore shows that a.png was chosen by name rather than
		// by listing order.
		File.WriteAllBytes(folder + "/a.png", server.Bytes("ViewerPage.aspx?WI=400&PN=2&FN=" + doc));
		byte[] widePng = server.Bytes("ViewerPage.aspx?WI=400&FN=" + Data.Tiff(dir + "/wide.tif", 400, 100, 255));
		// pages made after a.png until the file system no longer lists a.png first
		for (int i = 0; new DirectoryInfo(folder).GetFiles()[0].Name == "a.png"; i++)
			File.WriteAllBytes(folder + "/b" + i + ".png", widePng);
		using var all = new Server(("ts_net_backend", "ALL"));
		foreach (string url in new[] { "FN=" + doc + "&PN=2", "FN=" + folder + "&PN=1" })
		{
			var response = all.Get("ViewerPage.aspx?" + url + "&WI=200");
			Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
			// WI=200 halves the 400 by 300 page to 200 by 150 for both the TIFF and the PNG
			// folder.
			Assert.Equal((200, 150), Data.PngSize(response.Content.ReadAsByteArrayAsync().Result));
		}
	}
}
