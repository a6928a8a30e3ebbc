using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// The application started with the README's start command on a free loopback port,
// on the web root or on a copy of it with web.config settings changed, whose document
// folder stays the web root's.
public class Server : IDisposable
{
	public static readonly string Repo = FindRepo();
	public static readonly string WebRoot = Path.Combine(Repo, "gdi");
	public readonly string Root;
	public readonly HttpClient Http;
	readonly Process process;

	public Server(params (string key, string value)[] settings)
	{
		Root = WebRoot;
		if (settings.Length > 0)
		{
			Root = Data.NewFolder(Path.GetTempPath());
			Copy(WebRoot, Root);
			string config = File.ReadAllText(Path.Combine(Root, "web.config"));
			foreach (var (key, value) in settings.Append(("ts_doc_folder", Data.Docs)))
				config = System.Text.RegularExpressions.Regex.Replace(config, "((key|name)=\"" + key + "\" (value|connectionString)=\")[^\"]*",
					"${1}" + System.Security.SecurityElement.Escape(value));
			File.WriteAllText(Path.Combine(Root, "web.config"), config);
		}
		int port = FreePort();
		process = Process.Start(new ProcessStartInfo("bash", new[] { Path.Combine(Repo, "start.sh"), port.ToString(), Root })
			{ RedirectStandardOutput = true });
		Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseCookies = true })
			{ BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromMinutes(2) };
		for (int i = 0; i < 100; i++)
		{
			try { if (Http.GetAsync("Global.asax").Result.StatusCode != HttpStatusCode.BadGateway) return; }
			catch (AggregateException) { }
			Thread.Sleep(200);
		}
		throw new Exception("the application did not start");
	}

	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public HttpResponseMessage Get(string url) => Http.GetAsync(url).Result;

	public string Text(string url) => Get(url).Content.ReadAsStringAsync().Result;

	public byte[] Bytes(string url) => Get(url).Content.ReadAsByteArrayAsync().Result;

	public HttpResponseMessage Post(string url, params (string key, string value)[] form) =>
		Http.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.key, f.value)))).Result;

	static void Copy(string from, string to)
	{
		foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories).Where(d => !d.StartsWith(Data.Docs)))
			Directory.CreateDirectory(dir.Replace(from, to));
		foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(Data.Docs)))
			File.Copy(file, file.Replace(from, to));
	}

	static string FindRepo()
	{
		string dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "gdi.csproj")))
			dir = Path.GetDirectoryName(dir);
		return dir;
	}

	public void Dispose()
	{
		Process.Start("kill", "-TERM " + process.Id).WaitForExit();
		process.WaitForExit();
	}
}

// The application on the web root itself, one for all the test classes that use it.
public class WebRootServer : Server { }

[Xunit.CollectionDefinition("web root")]
public class WebRootCollection : Xunit.ICollectionFixture<WebRootServer> { }

// Test documents: TIFFs made with libtiff-tools, with resolution tags.
public static class Data
{
	// The web root's document folder, web.config's ts_doc_folder.
	public static readonly string Docs = Path.Combine(Server.WebRoot, "App_Data/docs");

	// A new folder in the document folder, or in the given one.
	public static string NewFolder(string parent = null)
	{
		string dir = Path.Combine(parent ?? Docs, "tstest-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	// A TIFF of the given pages (one RGB colour each), width x height, at 200 dpi.
	public static string Tiff(string path, int width, int height, params byte[] greys)
	{
		var pages = new List<string>();
		string work = NewFolder(Path.GetTempPath());
		for (int i = 0; i < greys.Length; i++)
		{
			string ppm = work + "/" + i + ".ppm";
			byte[] header = System.Text.Encoding.ASCII.GetBytes("P6 " + width + " " + height + " 255\n");
			byte[] pixels = Enumerable.Repeat(greys[i], width * height * 3).ToArray();
			File.WriteAllBytes(ppm, header.Concat(pixels).ToArray());
			Run("ppm2tiff", "-R", "200", ppm, ppm + ".tif");
			pages.Add(ppm + ".tif");
		}
		Run("tiffcp", pages.Append(path).ToArray());
		return path;
	}

	// A file as the CUSTOM store keeps it: each byte less 0x35.
	public static string Encode(string path, byte[] content)
	{
		File.WriteAllBytes(path, content.Select(b => (byte)(b - 0x35)).ToArray());
		return path;
	}

	public static void Run(string program, params string[] args)
	{
		var p = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardError = true });
		p.WaitForExit();
		if (p.ExitCode != 0)
			throw new Exception(program + ": " + p.StandardError.ReadToEnd());
	}

	// The number of pages of a PDF.
	public static int PdfPages(HttpResponseMessage response)
	{
		Xunit.Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
		string pdf = System.Text.Encoding.Latin1.GetString(response.Content.ReadAsByteArrayAsync().Result);
		return System.Text.RegularExpressions.Regex.Matches(pdf, "/Type ?/Page[^s]").Count;
	}

	// Width and height of a PNG, from its IHDR chunk.
	public static (int width, int height) PngSize(byte[] png) =>
		(System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
		 System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
}
