using Microsoft.Data.Sqlite;
using Xunit;

// The application with its SQL Server stand-in on a port of its own, and one pooled
// connection, which each page must give back for the next to be served.
public class SqlServerApp : Server
{
	public SqlServerApp() : base(("tsdb", "Data Source=tcp:127.0.0.1," + FreePort()
		+ ";User ID=ts;Password=ts;Encrypt=false;Max Pool Size=1;Connect Timeout=5")) { }
}

// Documents and annotations held in SQL Server: viewed, made into PDFs, loaded and saved.
public class SqlTests : IClassFixture<SqlServerApp>
{
	readonly Server server;

	public SqlTests(SqlServerApp server) => this.server = server;

	void Store(int id, string tiff)
	{
		using var db = new SqliteConnection("Data Source=" + server.Root + "/App_Data/tsdb.sqlite");
		db.Open();
		var insert = new SqliteCommand("INSERT INTO ts_docs (id, image) VALUES ($id, $image)", db);
		insert.Parameters.AddWithValue("$id", id);
		insert.Parameters.AddWithValue("$image", File.ReadAllBytes(tiff));
		insert.ExecuteNonQuery();
	}

	[Fact]
	public void AnnotationsInsertedThenUpdated()
	{
		foreach (string annots in new[] { "<ts_annot>first</ts_annot>", "<ts_annot>" + new string('x', 5000) + "</ts_annot>" })
		{
			string saved = server.Post("tsspan.aspx", ("DB", "1"), ("FN", "5"), ("an_save", "an_save"), ("annots", annots))
				.Content.ReadAsStringAsync().Result;
			Assert.EndsWith("<SCRIPT>alert('Annotations Saved');</SCRIPT>", saved);
			Assert.Equal(annots, server.Text("tsspan.aspx?DB=1&FN=5&an_url=1"));
		}
	}

	[Fact]
	public void StoredTiffRendersAndMakesPdf()
	{
		string dir = Data.NewFolder();
		Store(6, Data.Tiff(dir + "/doc.tif", 400, 300, 255, 200));
		for (int i = 0; i < 3; i++)
		{
			Assert.Equal((200, 150), Data.PngSize(server.Bytes("ViewerPage.aspx?DB=6&PN=2&WI=200")));
			Assert.Equal(2, Data.PdfPages(server.Get("TiffPdfPage.aspx?DB=6")));
		}
	}
}
