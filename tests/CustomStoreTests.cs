/*
 * Starts its own server with the CUSTOM back end and secure redaction for each test, since xUnit
 * disposes each test's instance, and feeds it files written by Data.Encode.
 */
using Xunit;

// ts_net_backend CUSTOM: documents and annotations kept by SolraTro, viewed, decoded and saved.
public class CustomStoreTests : IDisposable
{
	readonly Server server = new Server(("ts_net_backend", "CUSTOM"), ("ts_secure_redaction", "true"));
	readonly string dir = Data.NewFolder();

	public void Dispose() => server.Dispose();

	[Fact]
	public void EncodedDocumentsAndAnnotations()
	{
		string doc = Data.Encode(dir + "/doc.tif", File.ReadAllBytes(Data.Tiff(dir + "/plain.tif", 400, 300, 255, 200)));
		Assert.Equal("afPageCount=2;isJPEGTIFF=0;", server.Text("ViewerPage.aspx?PC=Y&FN=" + doc));
		byte[] page = server.Bytes("ViewerPage.aspx?PN=2&WI=100&FN=" + doc);
		Assert.Equal((100, 75), Data.PngSize(page));

		string annots = "<ts_annot><annot_page page='2'><annot_data><pdf_params>0.1 0.9 0.5 0.6</pdf_params>"
			+ "<jso>redact</jso></annot_data><annot_data><jso>sticky: café</jso></annot_data></annot_page></ts_annot>";
		server.Post("tsspan.aspx", ("anfile", dir + "/doc_ann.xml"), ("an_save", "an_save"), ("annots", annots));
		// The file on disk differs from the posted text while the page returns it unchanged, so
		// the text is stored encoded; the page image changes once the redaction exists.
		Assert.NotEqual(annots, File.ReadAllText(dir + "/doc_ann.xml"));
		Assert.Equal(annots, server.Text("tsspan.aspx?an_path=" + dir + "/doc_ann.xml"));
		Assert.NotEqual(page, server.Bytes("ViewerPage.aspx?PN=2&WI=100&FN=" + doc));
	}

	[Fact]
	public void DecryptedDocumentKeepsItsBytesAndType()
	{
		// 5000 bytes of a repeating pattern check that the download comes back byte for byte with
		// the application/pdf type.
		byte[] original = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
		var response = server.Get("ViewerPage.aspx?DD=1&FN=" + Data.Encode(dir + "/report.pdf", original));
		Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
		Assert.Equal(original, response.Content.ReadAsByteArrayAsync().Result);
	}
}
