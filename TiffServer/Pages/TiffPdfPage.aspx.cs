/*
 * Turns a stored TIFF or image document plus its XML annotation file into a redirect that produces
 * a PDF. The document can come from a virtual-document XML, a database, the SolraTro stream
 * source, a folder of page files or a single file. Every path ends in createPDFFromFile, and the
 * fixed temp files under tiffServer.tempDir (temp.tif, temp.xml, redacttemp.tif) carry data from
 * one step to the next. When secure redaction is on, redactTIFFFile first makes a new TIFF with
 * black boxes burned into the pages. renderRedact reads the boxes from the annotation XML,
 * doRedact draws them, and reduceTo1Bit turns bilevel pages back into 1-bit pixels.
 */
namespace TiffServer.Pages
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Diagnostics;
	using System.Xml;
	using System.Web.Security;
	using System.IO;
	using System.Text;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;
	using System.Drawing.Drawing2D;
	using MelmeMex;
	using System.Data.SqlClient;

	public class TiffPdfPage  : System.Web.UI.Page 
	{
		/// <summary>
		/// Created fresh in Page_Load for every request. Every method that uses tempDir depends on
		/// it, so none of them may be called before the Load event.
		/// </summary>
		private ValteVel.ValteVel tiffServer;

		/// <summary>
		/// InitializeComponent attaches this handler to Load, so it runs before any postback or
		/// later page code.
		/// </summary>
		private void Page_Load(object sender, EventArgs e)
		{
			tiffServer = new ValteVel.ValteVel();
		}
        /// <summary>
        /// Reads a virtual-document XML that lists one or more source files and a document type,
        /// then passes the result to createPDFFromFile. The an argument is passed through unchanged
        /// as the annotation path.
        /// </summary>
        public void createPDFFromVDoc(string an)
        {
            ArrayList docFiles = new ArrayList();
            int docCount = 0;
            string doc;
            FileStream stream;
            XmlTextReader xmlreader = null;
            string fileName = ValteVel.ValteVel.docPath(Request["FN"]);
            string docType = "file";
            string vDocString = "";

            // When VD=session, the XML text comes from this Session value, and an empty string is
            // used if it is not set.
            if (Session["AT_VDOC"] != null)
            {
                vDocString = Session["AT_VDOC"].ToString();
            }

            // XmlNodeType.Element parses the string as a fragment, so the session value needs no
            // XML declaration. Without VD=session, the reader opens the file that FN maps to
            // through ValteVel.docPath.
            if (Request["VD"] == "session")
            {
                xmlreader = new XmlTextReader(vDocString, XmlNodeType.Element, null);
            }
            else
            {
                stream = new FileStream(fileName, FileMode.Open);
                xmlreader = new XmlTextReader(stream);
            }
            // A null resolver means DTDs and external entities in the XML are never fetched.
            xmlreader.XmlResolver = null;
            int i = 0;
            try
            {

                while (xmlreader.Read())
                {
                    if (xmlreader.NodeType == XmlNodeType.Element)
                    {
                        // The last ts_vdoc_type element wins. If there is none, docType stays
                        // "file".
                        if (xmlreader.Name.Equals("ts_vdoc_type"))
                        {
                            docType = xmlreader.ReadString();
                        }
                        else if (xmlreader.Name.Equals("ts_vdoc_url"))
                        {
                            // ts_vdoc_url holds a site-relative path, so Server.MapPath turns it
                            // into a physical path. ts_vdoc_path entries go through
                            // ValteVel.docPath instead. Both kinds are added in document order.
                            docFiles.Insert(docCount, Server.MapPath(xmlreader.ReadString()));
                            docCount++;
                        }

                        if (xmlreader.Name.Equals("ts_vdoc_path"))
                        {
                            docFiles.Insert(docCount, ValteVel.ValteVel.docPath(xmlreader.ReadString()));
                            docCount++;
                        }
                    }
                }
            }
            finally
            {
                if (xmlreader != null)
                    xmlreader.Close();

            }

            if (docType == "multidoc")
            {
                doc = docFiles[i].ToString();

                return;
            }
            // Both "file" and "directory" use only the first listed entry (i is 0).
            // createPDFFromFile receives it as a path, which may be a folder.
            if (docType == "file" || docType == "directory")
            {
                doc = docFiles[i].ToString();
                createPDFFromFile(doc, an, "");
                return;
            }
            // A multifile document copies every listed file into one temp folder, and that folder
            // path becomes the document.
            if (docType == "multifile")
            {
                doc = createTempMultiFileDoc(docFiles, docCount);
                createPDFFromFile(doc, an, "");
                return;
            }
        }
        /// <summary>
        /// Copies the first docCount paths into tiffServer.tempDir as numbered .tif files and
        /// returns the folder path.
        /// </summary>
        public string createTempMultiFileDoc(ArrayList docFiles, int docCount)
        {
            int i;
            string doc;
            string newFolder = tiffServer.tempDir;

            // Deletes the whole temp directory and everything in it before recreating it, so the
            // folder afterwards holds only this document's pages.
            if (Directory.Exists(newFolder))
                Directory.Delete(newFolder, true);

            if (!Directory.Exists(newFolder))
                Directory.CreateDirectory(newFolder);

            for (i=0;i<docCount;i++)
            {
                doc = docFiles[i].ToString();
                // Adding 100000 gives names of equal length that sort in list order. For example,
                // i=0 gives 100000.tif and i=12 gives 100012.tif.
                File.Copy(doc, newFolder + "/" + (100000 + i) + ".tif");
            }

            return(newFolder);
        }
        /// <summary>
        /// Fills one black rectangle. Its corners are fractions of the page size, and y is measured
        /// up from the bottom edge.
        /// </summary>
        public void doRedact(Graphics g, int Height, int Width, float x1, float y1, float x2, float y2)
        {
            SolidBrush Paintbrush = new SolidBrush(Color.Black);
            float x, y, width, height;

            // Example: Width=1000, Height=2000, x1=0.1, y1=0.9, x2=0.5, y2=0.8 gives x=100, y=200,
            // width=400 and height=200. The size is positive only when x2>x1 and y1>y2.
            x = (x1) * Width;
            y = (1.0f - y1) * Height;
            width = ((x2) * Width - (x1) * Width);
            height = ((1.0f - y2) * Height - (1.0f - y1) * Height);

            g.FillRectangle(Paintbrush, x, y, width, height);
            Paintbrush.Dispose();
        }
        /// <summary>
        /// Returns true as soon as any jso element's text starts with "red". It returns false when
        /// the annotation file does not exist or has no such element.
        /// </summary>
        public bool checkRedact(string an)
        {
            if (!File.Exists(an))
            {
                return (false);
            }
            string jso;
            XmlTextReader xmlreader = new XmlTextReader(an);
            xmlreader.XmlResolver = null;

            while (xmlreader.Read())
            {
                XmlNodeType nType = xmlreader.NodeType;
                if (nType == XmlNodeType.Element)
                {
                    if (xmlreader.Name == "jso")
                    {
                        // Read moves onto the element's text node so that Value holds the jso
                        // text.
                        xmlreader.Read();
                        jso = xmlreader.Value;
                        if (jso.StartsWith("red"))
                        {
                            xmlreader.Close();
                            return(true);
                        }
                    }
                }
            }
            xmlreader.Close();
            return(false);
        }
         /// <summary>
         /// Draws every redaction box listed for one page of the annotation XML onto g. pageNumber
         /// is a zero-based frame index.
         /// </summary>
         public void renderRedact(Graphics g, int Height, int Width, int pageNumber, string an)
        {
            // The annot_page page attribute counts from 1, so frame 0 is matched against "1".
            pageNumber++;
            string pdf_params="";
            if (!File.Exists(an))
            {
                return;
            }
           
            string jso;
            XmlTextReader xmlreader = new XmlTextReader(an);
            xmlreader.XmlResolver = null;
            string attr;
            Boolean bFound = false;
            while (xmlreader.Read())
            {
                XmlNodeType nType = xmlreader.NodeType;
                if (nType == XmlNodeType.Element)
                {
                    // Each annot_page start element resets bFound. Only pdf_params and jso
                    // elements that follow a matching page element, and come before the next page
                    // element, are used.
                    if (xmlreader.Name == "annot_page")
                    {
                        bFound = false;
                        attr = xmlreader.GetAttribute("page");
                        if (attr == pageNumber.ToString())
                        {
                            bFound = true;
                            an = an +"\nPage "+attr;
                        }
                    }
                    else
                    {
                        // The latest pdf_params text is kept so that a jso element after it can
                        // use it. It therefore has to come before its jso within the page.
                        if (bFound && xmlreader.Name == "pdf_params")
                        {
                            xmlreader.Read();
                            pdf_params = xmlreader.Value;

                        }
                        if (bFound && xmlreader.Name == "jso")
                        {
                            xmlreader.Read();
                            jso = xmlreader.Value;
                            if (jso.StartsWith("red"))
                            {
                                an=an + "\nRedact "+pdf_params;
                                // pdf_params holds four space-separated numbers in the order x1 y1
                                // x2 y2. For example, "0.1 0.9 0.5 0.8" is passed to doRedact as
                                // those four values.
                                string[] values = pdf_params.Split(' ');
                                an = an + "\n" + values[0];
                                an = an + "\n" + values[1];
                                an = an + "\n" + values[2];
                                an = an + "\n" + values[3];

                                doRedact(g, Height, Width, Convert.ToSingle(values[0]), Convert.ToSingle(values[1]),
                                                 Convert.ToSingle(values[2]), Convert.ToSingle(values[3]));
                            }
                        }
                    }
                }
            }
            xmlreader.Close();
        }
        /// <summary>
        /// Searches the installed GDI+ encoders in order and returns the first one whose MIME type
        /// matches, or null if none does.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for(j = 0; j < encoders.Length; ++j)
			{
				if(encoders[j].MimeType == mimeType)
					return encoders[j];
			}
			return null;
		}
		/// <summary>
		/// Sets or clears one pixel in a locked 1-bit bitmap. Eight pixels share a byte, and the
		/// leftmost pixel is the highest bit.
		/// </summary>
		protected void SetIndexedPixel(Int32 x, Int32 y, BitmapData bmd, Boolean pixel)
		{
			// Example: x=10 and y=3 with a stride of 128 gives byte 3*128+1=385. The mask is
			// 0x80>>2=0x20.
			Int32 index = y * bmd.Stride + (x >> 3);
			Byte p = Marshal.ReadByte(bmd.Scan0, index);

			Byte mask = (Byte)(0x80 >> (x & 0x7));
			if (pixel)
				p |= mask;
			else
				p &= (Byte)(mask ^ 0xff);

			Marshal.WriteByte(bmd.Scan0, index, p);
		}
 		/// <summary>
 		/// Converts s to the 1-bit bitmap d by setting a bit only for pixels with brightness above
 		/// 0.5. Darker pixels are not written.
 		/// </summary>
 		public void reduceTo1Bit(Bitmap s, Bitmap d)
		{
			BitmapData sd = s.LockBits(new Rectangle(0, 0, s.Width, s.Height), ImageLockMode.ReadOnly, s.PixelFormat);


			BitmapData bmd = d.LockBits(new Rectangle(0, 0, d.Width, d.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

			int i;
			int j;
			Color col;
			
			for (j=0;j<s.Height;j++) 
			{
				for (i=0;i<s.Width;i++)
				{
					// Each pixel is read as 4 bytes, which matches the 32-bit ARGB bitmaps that
					// the callers create with new Bitmap(width, height).
					int index = (j * sd.Stride) + (i*4);

					// In memory the bytes are stored blue, green, red, so offset +2 is red and +0
					// is blue.
					col=Color.FromArgb(
						Marshal.ReadByte(sd.Scan0, index+2),
						Marshal.ReadByte(sd.Scan0, index+1),
						Marshal.ReadByte(sd.Scan0, index+0));

					if (col.GetBrightness()>0.5) 
					{
						SetIndexedPixel(i, j, bmd, true);
					}
				}
			}
			d.UnlockBits(bmd);
			s.UnlockBits(sd);

		}
		/// <summary>
		/// Writes a copy of doc with the redaction boxes filled in, saved to
		/// tempDir/redacttemp.tif, and returns that path. Bilevel pages stay 1-bit with CCITT4
		/// compression, and other pages are saved with LZW.
		/// </summary>
		public string redactTIFFFile(string doc, string an)
		{
			if (!Directory.Exists(tiffServer.tempDir))
				Directory.CreateDirectory(tiffServer.tempDir);

			// This fixed name is overwritten on every call.
			string output=tiffServer.tempDir+"/redacttemp.tif";

			FileStream inFileStream;
			FileStream outFileStream;

			int FrameCount, i;
			int page = 0;
			inFileStream = new FileStream(doc,  System.IO.FileMode.Open,
				System.IO.FileAccess.Read);
			outFileStream = new FileStream(output, FileMode.Create,
				FileAccess.ReadWrite);
			System.Drawing.Image img = null;

			img= System.Drawing.Image.FromStream(inFileStream);
			FrameDimension frame=new FrameDimension(img.FrameDimensionsList[0]);

			// When PSX is given, only the zero-based frame PS is processed, and that same index
			// selects the annotation page. Otherwise every frame is processed, starting at frame
			// 0.
			if (Request["PSX"]!=null && Request["PSX"] !="")
			{
				FrameCount=1;
				page = int.Parse(Request["PS"]);
				img.SelectActiveFrame(frame, page);
			}
			else
			{
				FrameCount= img.GetFrameCount(frame);
				img.SelectActiveFrame(frame, 0);
			}
			Graphics g;

			ImageCodecInfo tiffinfo;
			System.Drawing.Imaging.Encoder tiffenc;
			EncoderParameter tiffparam0;
			EncoderParameters saveParams;

			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();

			for  (i=0;codecs[i].MimeType != "image/tiff";i++);


			Rectangle rec;
			Bitmap bmp1;
			rec = new Rectangle(0, 0, img.Width, 
				img.Height);

			bmp1 = new Bitmap(img.Width,
				img.Height);

			// Drawing the frame onto a new 32-bit bitmap gives a surface that redactions can be
			// painted on, which is not possible on an indexed 1-bit image.
			g = Graphics.FromImage(bmp1);

			g.DrawImage(img, rec, 0, 0, 
				img.Width, img.Height, GraphicsUnit.Pixel);

			// Copying the source DPI keeps the printed page size the same.
			bmp1.SetResolution(img.HorizontalResolution,img.VerticalResolution);
			renderRedact(g, img.Height, img.Width, page, an);

			tiffinfo = GetEncoderInfo("image/tiff");
			tiffenc = System.Drawing.Imaging.Encoder.SaveFlag;
			saveParams = new EncoderParameters(2);

			// MultiFrame on the first Save opens a multi-page TIFF. Later SaveAdd calls add pages
			// to it, and a Flush call closes it.
			tiffparam0 = new EncoderParameter(tiffenc, (long)EncoderValue.MultiFrame);
			saveParams.Param[0] = tiffparam0;
			// The compression follows the first frame's format. CCITT4 is chosen only for 1-bit
			// sources, which is why that branch first converts the page to bmp3.
			if (img.PixelFormat==System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
			{
				saveParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
			}
			else
			{
				saveParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
			}
			Bitmap bmp3 = new Bitmap(img.Width,img.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

			if (img.PixelFormat==System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
			{
				reduceTo1Bit(bmp1, bmp3);
				bmp3.SetResolution(img.HorizontalResolution,img.VerticalResolution);
				bmp3.Save(outFileStream,tiffinfo, saveParams);
			}
			else
			{
				bmp1.SetResolution(img.HorizontalResolution,img.VerticalResolution);
				bmp1.Save(outFileStream,tiffinfo, saveParams);
			}
		
			// From here on, slot 1 holds the FrameDimensionPage save flag instead of compression,
			// so that each SaveAdd below adds a page.
			saveParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
			Bitmap ni = null;
			Bitmap ni2 = null;
			if (FrameCount>1)
			{
				// Frames after the first are redacted the same way, using their own index as the
				// page number, and added to whichever bitmap started the file.
				for (i = 1; i < FrameCount; i++)
				{
					img.SelectActiveFrame(frame, i);
					if (img.PixelFormat==System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
					{
						rec = new Rectangle(0, 0, img.Width, 
							img.Height);
						bmp1 = new Bitmap(img.Width,
							img.Height);
						g = Graphics.FromImage(bmp1);
						g.DrawImage(img, rec, 0, 0, 
							img.Width, img.Height, GraphicsUnit.Pixel);
						renderRedact(g, img.Height, img.Width, i, an);
						ni = new Bitmap(img.Width,img.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);

						reduceTo1Bit(bmp1, ni);
						ni.SetResolution(img.HorizontalResolution,img.VerticalResolution);

						bmp3.SaveAdd(ni, saveParams);
					}
					else
					{
						rec = new Rectangle(0, 0, img.Width, 
							img.Height);
						ni2 = new Bitmap(img.Width,
							img.Height);
						g = Graphics.FromImage(ni2);
						g.DrawImage(img, rec, 0, 0, 
							img.Width, img.Height, GraphicsUnit.Pixel);
						renderRedact(g, img.Height, img.Width, i, an);

						bmp1.SaveAdd(ni2, saveParams);
					}
				}	
			}
			// Flush finishes the multi-page file. It must be sent through the same bitmap that
			// made the first Save.
			tiffparam0 = new EncoderParameter(tiffenc, (long)EncoderValue.Flush);
			saveParams.Param[0] = tiffparam0;

			if (img.PixelFormat==System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
			{
				bmp3.SaveAdd(saveParams);
			}
			else
			{
				bmp1.SaveAdd(saveParams);
			}
			img.Dispose();
			bmp1.Dispose();
			if (ni!=null)
				ni.Dispose();
			if (ni2!=null)
				ni2.Dispose();
			
			inFileStream.Close();
			outFileStream.Close();
			return output;
		}

		/// <summary>
		/// Collects one image, or a folder of "*.png.*" page files, into a multi-page LZW TIFF at
		/// tempDir/temp.tif and sends it to createPDFFromFile.
		/// </summary>
		public void createPDFFromNTI(string doc, string an, string rx)
		{
			Boolean subFolder=false;
			string[] files=null;
			FileStream rStream;

			System.Drawing.Image img = null;
			System.Drawing.Image ni = null;

			string FileTypes="jpg,jpeg";
			string extension=doc.Substring(doc.LastIndexOf(".")+1);

			// An extension that appears in the FileTypes string goes straight to createPDFFromFile
			// without conversion.
			if (FileTypes.IndexOf(extension.ToLower())>=0)
			{
				createPDFFromFile(doc, an, rx);
				return;
			}

			// A folder is treated as a set of pages. The first matching file starts the TIFF and
			// the others are added after it.
			if (Directory.Exists(doc))
			{
				subFolder=true;
				files= Directory.GetFiles(doc, "*.png.*");
						
				rStream = new FileStream(files[0], 
					FileMode.Open, 
					FileAccess.Read);
				// When ts_net_backend is CUSTOM, pixels are read from the stream that
				// SolraTro.SolraTro.GetStream returns, not from rStream.
				if ((string)Session["ts_net_backend"] == "CUSTOM")
				{
					img = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(files[0]));
				}
				else
				{
					img = System.Drawing.Image.FromStream(rStream);
				}
			}
			else
			{
				rStream = new FileStream(doc, 
					FileMode.Open, 
					FileAccess.Read);
				if ((string)Session["ts_net_backend"] == "CUSTOM")
				{
					img = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(doc));
				}
				else
				{
					img = System.Drawing.Image.FromStream(rStream);
				}
			}

			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
			int i;
			for  (i=0;codecs[i].MimeType != "image/tiff";i++);

			ImageCodecInfo info = GetEncoderInfo("image/tiff");

			System.Drawing.Imaging.Encoder enc = System.Drawing.Imaging.Encoder.SaveFlag;
			EncoderParameters ep = new EncoderParameters(2);

			EncoderParameter epa0 = new EncoderParameter(enc, (long)EncoderValue.MultiFrame);
			ep.Param[0] = epa0;

			ep.Param[1]=new EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)EncoderValue.CompressionLZW);

			string TempFile=tiffServer.tempDir+"/temp.tif";
			if (!Directory.Exists(tiffServer.tempDir))
			{
				Directory.CreateDirectory(tiffServer.tempDir);
			}
			// Saving with the MultiFrame flag writes page one and keeps the file open for SaveAdd.
			img.Save(TempFile, info, ep);

			// Slot 0 now asks each SaveAdd to add a page. Slot 1 keeps LZW compression.
			ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);


			int j;
			if (subFolder)
			{
				for (j=1;j<files.Length;j++)
				{
					FileStream pageStream = null;
					if ((string)Session["ts_net_backend"] == "CUSTOM")
					{
						ni = System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(files[j]));
					}
					else
					{
						pageStream = new FileStream(files[j], 
						FileMode.Open, 
						FileAccess.Read);
						ni = System.Drawing.Image.FromStream(pageStream);
					}
					img.SaveAdd(ni, ep);
					ni.Dispose();
					if (pageStream != null)
						pageStream.Close();
				}
			}

		

			// Flush closes the multi-page TIFF so that temp.tif is complete before it is used.
			EncoderParameter epa1 = new EncoderParameter(enc, (long)EncoderValue.Flush);
			ep.Param[0] = epa1;
			img.SaveAdd(ep);
			img.Dispose();
			rStream.Close();

			// In CUSTOM mode the annotations are fetched through SolraTro.SolraTro.GetAnnotations
			// and written to tempDir/temp.xml, which then replaces an.
			if ((string)Session["ts_net_backend"] == "CUSTOM")
			{
				string xmlFile=tiffServer.tempDir+"/temp.xml";

				FileStream mystream = null;
				int step=0;
				try
				{
					mystream =  new FileStream(xmlFile, FileMode.Create,
						FileAccess.ReadWrite);
					// step records the last stage reached, so the error output shows where the
					// write failed.
					step = 1;	
					Encoding myEncoding = Encoding.GetEncoding("windows-1252");
					step=2;	
					StreamWriter mystreamwriter = new StreamWriter(mystream, myEncoding);
					step=3;	
					mystreamwriter.Write(SolraTro.SolraTro.GetAnnotations(an));
					step=4;	
					mystreamwriter.Close();
					step=5;
					mystream.Close();
				}
				catch (Exception errmsg)
				{
					Response.Write("STEP "+step+" : AnFile="+an+"<BR>"+errmsg.Message);
					Response.Write(errmsg.StackTrace);
					if (mystream != null)
						mystream.Close();
					Response.End();
				}
				// createPDFFromFile redirects with Response.Redirect, which ends the request, so
				// the normal path does not return here.
				createPDFFromFile(TempFile, xmlFile, rx);

			}
			else
			{
				createPDFFromFile(TempFile, an, rx);
			}
			Response.End();

		}
        /// <summary>
        /// Builds the PDF request URL from doc and the passed-through request parameters, then
        /// redirects the browser to it. When redaction is required, doc is first replaced by a
        /// flattened redacted copy.
        /// </summary>
        public void createPDFFromFile(string doc, string an, string rx)
        {
            // Only the text "true", in any case, turns redaction on, and the annotation file must
            // also contain a jso value starting with "red".
            if (System.Web.HttpContext.Current.Session["ts_secure_redaction"].ToString().ToLower() == "true" )
            {
                if (checkRedact(an))
                {
                    doc = redactTIFFFile(doc, an);
                }
            }
            // Every value is URL-encoded. For example, a space in the document path is sent as
            // "+".
            string PDFUrl = "tiffpilot.exe?FN=" + HttpUtility.UrlEncode(doc) + "&PD=1";

            if (Request["SS"] != null && Request["SS"] != "")
            {
                PDFUrl = PDFUrl + "&SS=" + HttpUtility.UrlEncode(Request["SS"]);
            }
            if (Request["SN"] != null && Request["SN"] != "")
            {
                PDFUrl = PDFUrl + "&SN=" + HttpUtility.UrlEncode(Request["SN"]);
            }
            if (Request["SV"] != null && Request["SV"] != "")
            {
                PDFUrl = PDFUrl + "&SV=" + HttpUtility.UrlEncode(Request["SV"]);
            }
            if (Request["PSX"] != null && Request["PSX"] != "")
            {
                PDFUrl = PDFUrl + "&PSX=" + HttpUtility.UrlEncode(Request["PSX"]);
            }
            if (Request["PSY"] != null && Request["PSY"] != "")
            {
                PDFUrl = PDFUrl + "&PSY=" + HttpUtility.UrlEncode(Request["PSY"]);
            }
            if (Request["PEX"] != null && Request["PEX"] != "")
            {
                PDFUrl = PDFUrl + "&PEX=" + HttpUtility.UrlEncode(Request["PEX"]);
            }
            if (Request["PEY"] != null && Request["PEY"] != "")
            {
                PDFUrl = PDFUrl + "&PEY=" + HttpUtility.UrlEncode(Request["PEY"]);
            }
            // When rx is "1" the annotation path is not added. Otherwise it is added only if the
            // request itself had an AN value, and it sends the an argument, not Request["AN"].
            if (rx != "1")
            {
                if (Request["AN"] != null && Request["AN"] != "")
                {
                    PDFUrl = PDFUrl + "&AN=" + HttpUtility.UrlEncode(an);
                }
            }
            if (Request["PN"] != null && Request["PN"] != "")
            {
                PDFUrl = PDFUrl + "&PN=" + HttpUtility.UrlEncode(Request["PN"]);
            }
            if (Request["PS"] != null && Request["PS"] != "")
            {
                if (Request["PSX"] != null && Request["PSX"] != "")
                {
                    PDFUrl = PDFUrl + "&PS=" + HttpUtility.UrlEncode(Request["PS"]);
                }
                else
                {
                    PDFUrl = PDFUrl + "&PS=" + HttpUtility.UrlEncode(Request["PS"]);
                }
            }

            Response.Redirect(PDFUrl);
            Response.End();
            return;
        }

		/// <summary>
		/// Writes the first column of Query1's first row to tempDir/temp.tif as binary data, and
		/// the first column of Query2's first row to tempDir/temp.xml as text. It then calls
		/// createPDFFromFile.
		/// </summary>
		public void createPDFFromDB(string CString, string Query1, string  Query2)
		{
			string doc;
			string an;

			doc = tiffServer.tempDir+ "/temp.tif";
			an = tiffServer.tempDir+ "/temp.xml";

			SqlConnection myConnection = new SqlConnection(CString);
			SqlCommand myCommand = new SqlCommand(Query1, myConnection);

			myConnection.Open();

			SqlDataReader myReader = myCommand.ExecuteReader();
			myReader.Read();

			// The blob is copied in 100000-byte chunks, so large images are never held in memory
			// in one piece.
			int bufferSize = 100000;
			byte[] outbyte = new byte[bufferSize];

			System.IO.FileStream outFile;
			System.IO.BinaryWriter outStream;
			long retval;
			long startIndex = 0;

			if (!Directory.Exists(tiffServer.tempDir))
			{
				Directory.CreateDirectory(tiffServer.tempDir);
			}
			outFile = new System.IO.FileStream(doc, System.IO.FileMode.Create,System.IO.FileAccess.Write);
                       
			outStream = new System.IO.BinaryWriter(outFile);

			startIndex = 0;

			retval= myReader.GetBytes(0, startIndex, outbyte, 0, bufferSize);
			// A full chunk means more may follow. For example, a 250000-byte value gives 100000,
			// 100000 and then a 50000-byte remainder. An exact multiple ends with a remainder of 0
			// bytes.
			while (retval == bufferSize)
			{
				outStream.Write(outbyte);
				outStream.Flush();
				startIndex += bufferSize;
				retval = myReader.GetBytes(0, startIndex, outbyte, 0, bufferSize);

			}
			// write remainder
			outStream.Write(outbyte, 0, (int) retval);
			outStream.Flush();
			outStream.Close();
			outFile.Close();

			// The first reader must be closed before the second command runs on the same
			// connection.
			myReader.Close();

			myCommand = new SqlCommand(Query2, myConnection);

			myReader = myCommand.ExecuteReader();
			// If there is no row or the value is NULL, temp.xml is not written and any file
			// already at that path is left as it was.
			if (myReader.Read())
			{
				if (!myReader.IsDBNull(0))
				{
					StreamWriter st = new StreamWriter(an);
					st.Write(myReader.GetString(0));
					st.Close();
				}
			}
			myReader.Close();
			myConnection.Close();

			createPDFFromFile(doc, an, "");
		}
		/// <summary>
		/// Copies the document from SolraTro.SolraTro.GetStream into tempDir/temp.tif and its
		/// annotations into tempDir/temp.xml, then calls createPDFFromFile with those paths.
		/// </summary>
		public void createPDFFromCustomStream(string TIFFFile, string AnFile,string rx)
		{
			string doc;
			string an;
			
			if (!Directory.Exists(tiffServer.tempDir))
			{
				Directory.CreateDirectory(tiffServer.tempDir);
			}
			doc = tiffServer.tempDir+ "/temp.tif";
			an = tiffServer.tempDir+ "/temp.xml";

			FileStream outFile = new System.IO.FileStream(doc, System.IO.FileMode.Create,System.IO.FileAccess.ReadWrite);

			MemoryStream myStream=SolraTro.SolraTro.GetStream(TIFFFile);
			int myStreamLength = (int)myStream.Length;
			// GetBuffer can return more bytes than the stream holds, so only Length bytes are
			// written.
			Byte[] buffer = myStream.GetBuffer();

			outFile.Write(buffer, 0, myStreamLength);

			myStream.Close();
			outFile.Close();

			FileStream mystream = null;
			int step=0;
			try
			{
				mystream = new FileStream(an, FileMode.Create,
					FileAccess.ReadWrite);

				step = 1;	
				// The annotations are written as windows-1252 text, not the StreamWriter default
				// of UTF-8.
				Encoding myEncoding = Encoding.GetEncoding("windows-1252");
				step=2;	
				StreamWriter mystreamwriter = new StreamWriter(mystream, myEncoding);
				step=3;	
				mystreamwriter.Write(SolraTro.SolraTro.GetAnnotations(AnFile));
				step=4;	
				mystreamwriter.Close();
				step=5;
				mystream.Close();
			}
			catch (Exception errmsg)
			{
				Response.Write("STEP "+step+" : AnFile="+AnFile+"<BR>"+errmsg.Message);
				Response.Write(errmsg.StackTrace);
				if (mystream != null)
					mystream.Close();
				Response.End();
			}
			createPDFFromFile(doc, an, rx);
		}

		/// <summary>
		/// Copies readStream to writeStream in 10000-byte chunks until Read returns 0. It then
		/// closes both streams and ends the response.
		/// </summary>
		private void ReadWriteStream(Stream readStream, Stream writeStream) 
		{
			int Length = 10000;
			int bytes;
			Byte[] buffer = new Byte[Length];  
			bytes = readStream.Read(buffer, 0, Length);


			// Only the size of the first chunk is written to the response.
			Response.Write("BYTES "+bytes+"<BR>");
			// read it
			while (bytes > 0) 
			{
				// write it
				writeStream.Write(buffer, 0, bytes);
        
				// read it
				bytes = readStream.Read(buffer, 0, Length);
			}
			readStream.Close();
			writeStream.Close();
			Response.End();
		}
      
		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent must run before base.OnInit so that Page_Load is attached before the
		/// page raises Load.
		/// </summary>
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			this.Load += new EventHandler(Page_Load);
		}
		#endregion
	}
}
