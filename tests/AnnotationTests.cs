/*
 * Tests the annotation form and zone capture against the shared web-root server, each instance
 * writing into a fresh folder from Data.NewFolder. Posted annotation text split over two fields
 * must come back joined, and paths outside the document folder must be refused for reading, saving
 * and zone capture alike.
 */
using Xunit;

// tsspan.aspx: the annotation form, loading and saving annotations; WebForm1.aspx: capturing a zone.
[Collection("web root")]
public class AnnotationTests
{
	readonly Server server;
	readonly string dir = Data.NewFolder();

	public AnnotationTests(WebRootServer server) => this.server = server;

	[Fact]
	public void FormIsWrittenOnce()
	{
		string form = server.Text("tsspan.aspx");
		Assert.StartsWith("<FORM ID=anform METHOD=post  action=tsspan.aspx>", form);
		// Splitting on <FORM and dropping the text before the first match leaves one piece per
		// form, so Single checks that the form appears exactly once.
		Assert.Single(form.Split("<FORM").Skip(1));
	}

	[Fact]
	public void SavedAnnotationsLoadBack()
	{
		string saved = server.Post("tsspan.aspx", ("anfile", dir + "/doc_ann.xml"), ("an_save", "an_save"),
			("annots", "<ts_annot><annot_page page='1'>"), ("annots1", "<jso>line one\\nline two</jso></annot_page></ts_annot>"))
			.Content.ReadAsStringAsync().Result;
		Assert.EndsWith("<SCRIPT>alert('Annotations Saved');location='tsspan.aspx';</SCRIPT>", saved);
		Assert.Equal("<ts_annot><annot_page page='1'><jso>line one\nline two</jso></annot_page></ts_annot>",
			server.Text("tsspan.aspx?an_path=" + dir + "/doc_ann.xml"));

		string failed = server.Post("tsspan.aspx", ("anfile", dir + "/missing/O'Brien_ann.xml"), ("an_save", "an_save"),
			("annots", "<ts_annot></ts_annot>")).Content.ReadAsStringAsync().Result;
		Assert.EndsWith("<SCRIPT>alert('Error Opening " + dir + "/missing/O\\u0027Brien_ann.xml');location='tsspan.aspx';</SCRIPT>", failed);
	}

	[Fact]
	public void MissingAnnotationsLoadEmpty()
	{
		// A missing annotation file yields an empty ts_annot element rather than an error.
		Assert.EndsWith("<ts_annot>\n</ts_annot>", server.Text("tsspan.aspx?an_path=" + dir + "/none_ann.xml"));
	}

	[Fact]
	public void AnnotationsAndDocumentsOutsideTheDocumentFolderAreRefused()
	{
		string outside = Data.NewFolder(Path.GetTempPath());
		File.WriteAllText(outside + "/doc_ann.xml", "<ts_annot></ts_annot>");
		Assert.Contains(outside + "/doc_ann.xml is outside the document folder", server.Text("tsspan.aspx?an_path=" + outside + "/doc_ann.xml"));
		var saved = server.Post("tsspan.aspx", ("anfile", outside + "/new_ann.xml"), ("an_save", "an_save"), ("annots", "<ts_annot></ts_annot>"));
		Assert.Contains(outside + "/new_ann.xml is outside the document folder", saved.Content.ReadAsStringAsync().Result);
		// A refused save must not create the file.
		Assert.False(File.Exists(outside + "/new_ann.xml"));
		string doc = Data.Tiff(outside + "/doc.tif", 400, 300, 255);
		Assert.Contains(doc + " is outside the document folder", server.Text("WebForm1.aspx?FN=" + doc + "&PS=1&ZSX=10&ZSY=20&ZEX=60&ZEY=70"));
	}

	[Fact]
	public void ZoneIsCaptured()
	{
		// PS=2 selects the second of two frames; 10 to 60 percent of 400 and 20 to 70 percent of
		// 300 give a 200 by 150 zone, which tiffinfo checks in the file written under the server
		// root.
		string doc = Data.Tiff(dir + "/doc.tif", 400, 300, 255, 100);
		string zone = server.Root + "/c:/temp/y.tif";
		File.Delete(zone);
		Assert.Contains("doCapZoneGrey", server.Text("WebForm1.aspx?FN=" + doc + "&PS=2&ZSX=10&ZSY=20&ZEX=60&ZEY=70"));
		var info = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("tiffinfo", zone)
			{ RedirectStandardOutput = true, RedirectStandardError = true });
		Assert.Contains("Image Width: 200 Image Length: 150", info.StandardOutput.ReadToEnd());
	}
}
