/*
 * Serves two editing requests on multi-page TIFF documents. doZone crops a rectangle, given as
 * percentages of a page's width and height, out of one page and passes the cropped TIFF to
 * SolraTro.SetZonedImage. doSave re-encodes the source into docCount+1 separate TIFFs, each with
 * its own ordered and rotated page list. It also uses SplitAnnotations to split the annotation XML
 * into one file per TIFF with renumbered pages, then writes everything through SaveEditedImages or
 * SolraTro. The session value ts_net_backend set to CUSTOM routes reading and writing through
 * SolraTro instead of the file system, while edit_arch_folder and lock_editdoc decide archiving
 * and unlocking. Each reply is written to the response, ending with a script that drives the
 * browser's parent frames.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Drawing.Imaging;
using System.Security.Principal;
using SolraTro;

namespace gdi
{
	/// <summary>
	/// Summary description for WebForm1.
	/// </summary>
	public partial class WebForm1 : System.Web.UI.Page
	{
		/// <summary>
		/// doSave loops from 0 to docCount inclusive, so the starting value 0 means one document,
		/// and MDPages must hold at least docCount+1 lists.
		/// </summary>
		private int docCount = 0;
		private ValteVel.ValteVel t;

		/// <summary>
		/// Request values: FN names the file, passed through ValteVel.ValteVel.docPath. PS is the
		/// 1-based page number, and ZSX, ZSY, ZEX and ZEY are the zone's start and end as
		/// percentages of page width and height.
		/// </summary>
		private void doZone()
		{
			//Captures the zoned area of the current page
			string TIFFFileName = ValteVel.ValteVel.docPath(Request["FN"]);
			string pageNum = Request["PS"];

			string zsx=Request["ZSX"];
			string zex=Request["ZEX"];
			string zsy=Request["ZSY"];
			string zey=Request["ZEY"];

			System.Drawing.Image origPageBitmap = null;
			FrameDimension fd;

			// The stream stays open until the image is disposed because GDI+ reads from the stream
			// for the whole life of an Image loaded with FromStream.
			FileStream fic=new FileStream(TIFFFileName,FileMode.Open,FileAccess.Read);

			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				// In the CUSTOM back end the image bytes come from SolraTro.GetStream rather than
				// from the opened file.
				origPageBitmap=System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(TIFFFileName));
			}
			else
			{
				origPageBitmap=System.Drawing.Image.FromStream(fic);
			}

			// Frames are chosen along the image's first frame dimension, which for a TIFF is its
			// pages; PS is 1-based, so PS=2 selects frame 1, and a non-numeric PS makes int.Parse
			// throw.
			fd =new FrameDimension(origPageBitmap.FrameDimensionsList[0]);
			origPageBitmap.SelectActiveFrame(fd,int.Parse(pageNum)-1);

			double ImageHeight =origPageBitmap.Height ;
			double ImageWidth =origPageBitmap.Width ;

			double zoneSX=double.Parse(zsx);
			double zoneSY=double.Parse(zsy);
			double zoneEX= double.Parse(zex);
			double zoneEY= double.Parse(zey);

			// Worked example: a 400 by 300 page with ZSX=10, ZSY=20, ZEX=60, ZEY=70 gives sx=40,
			// sy=60, ex=240, ey=210, so the tile is 200 by 150.
			double sx=ImageWidth * zoneSX /100;
			double sy=ImageHeight * zoneSY /100;
			double ex=ImageWidth * zoneEX /100;
			double ey=ImageHeight * zoneEY /100;	

			// Sizes are truncated toward zero; a zone whose end is not beyond its start gives a
			// zero or negative size, and new Bitmap then throws an ArgumentException.
			int w=(int)(ex-sx);
			int h=(int)(ey-sy);

			Bitmap origTileBmp = new Bitmap(w,h);
			Graphics g=Graphics.FromImage(origTileBmp);

			// Copies the w by h source rectangle starting at (sx, sy) onto the whole tile in
			// pixels, so there is no scaling.
			g.DrawImage(origPageBitmap ,new Rectangle(0, 0, origTileBmp.Width, origTileBmp.Height ),(int)sx,(int)sy,origTileBmp.Width ,origTileBmp.Height ,GraphicsUnit.Pixel);

			MemoryStream m=new MemoryStream();
			// The tile is encoded into memory before the images are disposed, and SetZonedImage
			// receives the full stream.
			origTileBmp.Save(m,System.Drawing.Imaging.ImageFormat.Tiff);

			origPageBitmap.Dispose();
			origTileBmp.Dispose();
			g.Dispose();
			fic.Close();
			// On success the script hides the zoom element in frame atf001 and calls doCapZoneGrey
			// in atf003; on failure it only shows an alert.
			if (SolraTro.SolraTro.SetZonedImage(TIFFFileName,m))
			{
				Response.Write("<SCRIPT>\tvar z=parent.atf001.document.getElementById(\"zoom\");z.style.visibility=\"hidden\";parent.atf003.doCapZoneGrey();</SCRIPT>");
			}
			else
			{
				Response.Write("<SCRIPT>alert(\"An error occurred while capturing the selected zone\")</SCRIPT>");
			}
		}

		/// <summary>
		/// MDPages[x] is a comma-separated list of 1-based source page numbers for document x; an
		/// entry of X after the first adds no page. rotationsSplit holds one code per list entry
		/// across all documents in order (0 none, 1, 2, 3 for 90, 180, 270 degrees), reached
		/// through pageOffset. Example: MDPages {"1,2","3"} uses rotation codes 0 and 1 for
		/// document 0 and code 2 for document 1.
		/// </summary>
		private void doSave(String TIFFFileName, string[] pagesSplit, string[] rotationsSplit,String [] MDPages)
		{
			// Everything written before the closing script is progress and trace text.
			Response.Write("DOCCOUNT="+this.docCount);
			int x=0;
			
			for (x=0;x<=this.docCount;x++)
			{
				Response.Write("<BR>Document #");
				Response.Write(x);
				Response.Write(" has Pages : ");
				Response.Write(MDPages[x]);
			}

			FileStream fic=new FileStream(TIFFFileName,FileMode.Open,FileAccess.Read);
			int pages = 0;
			ImageCodecInfo info;
			// The extension is replaced with _ann.xml, so c:\d\a.tif gives c:\d\a_ann.xml; a path
			// without a dot makes LastIndexOf return -1 and Substring throw.
			String AnnotationFileName = TIFFFileName.Substring(0,TIFFFileName.LastIndexOf("."))+ "_ann.xml";
			Response.Write("Anfile="+AnnotationFileName );
			String[] AnnotationStrings=new String[docCount+1];
			MemoryStream[] TIFFStreams =new MemoryStream[docCount+1];

			Encoder enc;
			EncoderParameter p;
			EncoderParameters epl;

			//Read through file setting up Document Stream
			System.Drawing.Image nextPageBitmap=null;
			System.Drawing.Image origPageBitmap=null;

			// This first load only counts the source frames and is closed at once; each document
			// below loads the source again.
			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				origPageBitmap=System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(TIFFFileName));
			}
			else
			{
				origPageBitmap=System.Drawing.Image.FromStream(fic);
			}

			FrameDimension fd =new FrameDimension(origPageBitmap.FrameDimensionsList[0]);
			pages=origPageBitmap.GetFrameCount(fd);

			fic.Close();
			origPageBitmap.Dispose();
			Response.Write("<BR>Pages="+pages);
			
			int i=0;
			ImageCodecInfo[] ici=ImageCodecInfo.GetImageEncoders();
			for (i=0;ici[i].MimeType!="image/tiff";i++);
            // info is the image/tiff encoder, or null when GDI+ has none installed.
            info = GetEncoderInfo("image/tiff");
			// pageOffset is the index in rotationsSplit of the current document's first entry;
			// after each document it grows by that document's list length.
			int pageOffset=0;

			for (x=0;x<=this.docCount;x++)
			{
				Response.Write("<BR>DOC=");
				Response.Write(x);

				// Each document is built in its own memory stream, and all of them are written
				// together after the loop.
				TIFFStreams[x] =new MemoryStream();

				Response.Write("<BR>**0");
				enc = Encoder.SaveFlag;
				// Slot 0 is the save flag (MultiFrame for the first page, FrameDimensionPage for
				// added pages, Flush to finish); slot 1 is the compression.
				epl = new EncoderParameters(2);
				p=new EncoderParameter(enc, (long)EncoderValue.MultiFrame);
				epl.Param[0] = p;

				Response.Write("<BR>**1");
                fic = new FileStream(TIFFFileName, FileMode.Open, FileAccess.Read);
				// origPageBitmap holds the first listed page and becomes the multi-frame target,
				// while nextPageBitmap supplies each later page; in the file back end both load
				// from the same FileStream.
				if (((string)Session["ts_net_backend"])=="CUSTOM")
				{
					origPageBitmap=System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(TIFFFileName));
					nextPageBitmap=System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(TIFFFileName));
				}
				else
				{
					origPageBitmap=System.Drawing.Image.FromStream(fic);
					nextPageBitmap=System.Drawing.Image.FromStream(fic);
				}

				i=0;
				String tmpPages=MDPages[x];
				String [] pagesSplitLocal=tmpPages.Split(',');
				Response.Write("<BR>**2");
				Response.Write("<BR>PS#="+pagesSplitLocal.Length);
				// From here on, pages is the number of entries in this document's list, not the
				// source frame count.
				pages = pagesSplitLocal.Length ;

				Response.Write("<BR>Selecting "+int.Parse(pagesSplitLocal[i])+" ");
				origPageBitmap.SelectActiveFrame(fd,int.Parse(pagesSplitLocal[i])-1);

				Response.Write("<BR>**3");
				// The first page's pixel format sets the compression for the whole document: CCITT
				// Group 4 for 1-bit indexed pages and LZW for anything else.
				if (origPageBitmap.PixelFormat == PixelFormat.Format1bppIndexed)
				{
					epl.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)EncoderValue.CompressionCCITT4);
				}
				else
				{
					epl.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression,(long)EncoderValue.CompressionLZW);
				}

				// Codes other than 0 to 3 leave the page unrotated; both branches save the first
				// page the same way and differ only in trace text.
				if (rotationsSplit[i+pageOffset]!="0") 
				{
					if (rotationsSplit[i+pageOffset]=="1") origPageBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
					if (rotationsSplit[i+pageOffset]=="2") origPageBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
					if (rotationsSplit[i+pageOffset]=="3") origPageBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
					Response.Write("<BR>P="+i+","+rotationsSplit[i+pageOffset]);
					origPageBitmap.Save(TIFFStreams[x],info,epl);
				}
				else
				{
					Response.Write("<BR>Z="+i+","  + rotationsSplit[i+pageOffset]);
					origPageBitmap.Save(TIFFStreams[x],info,epl);				
				}

				// From here on, each SaveAdd appends a frame to the TIFF that was started in
				// TIFFStreams[x].
				epl.Param[0]=new EncoderParameter(Encoder.SaveFlag,(long)EncoderValue.FrameDimensionPage);
				for(i=1;i<pages;i++)
				{
					// An X entry adds no page but still uses up a rotation slot, because i keeps
					// counting.
					if (pagesSplitLocal[i]=="X") 
					{
						Response.Write("<BR>"); 
					}
					else 
					{
						// Each added page comes from a newly loaded Image of the source rather
						// than from the Image that was rotated for the previous page.
						nextPageBitmap.Dispose();
						if (((string)Session["ts_net_backend"])=="CUSTOM")
						{
							nextPageBitmap=System.Drawing.Image.FromStream(SolraTro.SolraTro.GetStream(TIFFFileName));
						}
						else
						{
							nextPageBitmap=System.Drawing.Image.FromStream(fic);
						}

						Response.Write("<BR>Selecting (IN) "+int.Parse(pagesSplitLocal[i])+" ");
						// The entry is 1-based here too; any entry other than X that is not a
						// number makes int.Parse throw.
						nextPageBitmap.SelectActiveFrame(fd,int.Parse(pagesSplitLocal[i])-1);
						if (rotationsSplit[i+pageOffset]=="1") nextPageBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
						if (rotationsSplit[i+pageOffset]=="2") nextPageBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
						if (rotationsSplit[i+pageOffset]=="3") nextPageBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
						origPageBitmap.SaveAdd(nextPageBitmap,epl);
					}
				}
			
				// The Flush flag finishes the multi-frame TIFF in memory; without it the stream
				// does not hold a complete file.
				enc= System.Drawing.Imaging.Encoder.SaveFlag;
				p=new EncoderParameter(enc,(long)EncoderValue.Flush);
				epl.Param[0] = p;
				origPageBitmap.SaveAdd(epl);

				origPageBitmap.Dispose();
				nextPageBitmap.Dispose();
				fic.Close();
				// Annotations for this document come from the one source annotation file,
				// renumbered to this document's page order.
				AnnotationStrings[x]=SplitAnnotations(AnnotationFileName , MDPages[x] );
				// The inner loop always leaves i equal to the list length, and even a one-entry
				// list leaves i at 1, because the loop sets i before testing it.
				pageOffset+=i;
				GC.Collect();
			}
			// Archiving copies the originals before anything is overwritten. It runs whenever the
			// session value is not exactly the empty string, including when the key is missing and
			// the cast gives null.
			if ((string)Session["edit_arch_folder"]!="") doArchive(TIFFFileName,AnnotationFileName);
			// CUSTOM hands all streams and annotation strings to SolraTro; otherwise
			// SaveEditedImages writes them next to the original.
			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				SolraTro.SolraTro.SaveEditedImages(TIFFFileName,TIFFStreams,AnnotationFileName,AnnotationStrings);
			}
			else
			{
				SaveEditedImages(TIFFFileName,TIFFStreams,AnnotationFileName,AnnotationStrings);
			}

			// The lock is released only in the CUSTOM back end, and only when lock_editdoc is
			// "true".
			if (((string)Session["lock_editdoc"])=="true" && ((string)Session["ts_net_backend"])=="CUSTOM")
			{
				SolraTro.SolraTro.UnLock(TIFFFileName);
			}

			// Hides the progress element in frame atf006, shows an alert and reloads the top
			// window with EDIT replaced by SHOW in its URL.
			Response.Write("<SCRIPT>parent.parent.atf006.document.all.progress.style.visibility='hidden';alert('Edits Saved');parent.parent.location=(parent.parent.location+'').replace(\"EDIT\",\"SHOW\");</SCRIPT>");

		}


		private bool Lock(String FileName)
		{
			return true;
		}
		private void UnLock(String FileName)
		{
		}

		/// <summary>
		/// Returns the annotation XML for one output document: every annot_page block whose page
		/// appears in Pages, with the page renumbered to its 1-based position in the list. It
		/// returns an empty string when the file is missing or no block matches. Example: Pages
		/// "3,1" turns page='3' into page='1' and page='1' into page='2'.
		/// </summary>
		private String SplitAnnotations(String AnnotationFileName, string Pages) 
		{
			bool hasAnnotations=false;
			String[] PageString = Pages.Split(',');

			String AnnotationOutputString; 
			String AnnotationHeader="<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n<ts_annot>\n";
			String AnnotationFooter="</ts_annot>";


			// The trailing comma lets the last entry be found as "n," like the others; the exact
			// comparison further down decides which blocks are copied.
			Pages+=",";
			if (!System.IO.File.Exists(AnnotationFileName)) return "";

			System.IO.StreamReader sr = System.IO.File.OpenText(AnnotationFileName);
			String inputAnnotations="";
			String nextLine;
			while ((nextLine = sr.ReadLine()) != null)
			{
				inputAnnotations+= nextLine+'\n';
			}
			sr.Close();
			// The local file must exist even in the CUSTOM back end, where the text from SolraTro
			// then replaces what was read.
			if (((string)Session["ts_net_backend"])=="CUSTOM")
			{
				inputAnnotations=SolraTro.SolraTro.GetAnnotations(AnnotationFileName);
			}

			int f1,f2;
			int page;
			f1=f2=0;
			AnnotationOutputString="";
			// f1 is the start of the next <annot_page and f2 the start of its closing tag; adding
			// 13, the length of "</annot_page>", makes tmpString the whole block.
			while (f1>=0)
			{
				//Find annotations on page
				f1=inputAnnotations.IndexOf("<annot_page",f2);
				if (f1<0) break;
				f2=inputAnnotations.IndexOf("</annot_page",f1+1);
				String tmpString=inputAnnotations.Substring(f1,f2-f1+13);
				// The page number is taken as the text between the first pair of single quotes, so
				// the page attribute must be the first single-quoted value in the block.
				String[] fnArray=tmpString.Split('\'');
				Response.Write("<BR>PAGE="+fnArray[1]);
				if (Pages.IndexOf(fnArray[1]+",")>=0)
				{
					hasAnnotations=true;
					for (page=0;page<PageString.Length;page++)
					{
						if (PageString[page]==fnArray[1])
						{
							// The new number is the entry's 1-based position in this document's
							// list.
							tmpString=tmpString.Replace("page='"+fnArray[1]+"'","page='"+(page+1)+"'");
							AnnotationOutputString+=tmpString;
						}
					}
				}
			}

			if (hasAnnotations)
			{
				Response.Write("<BR>PAGES "+Pages+" does have annotations");
				Response.Write("<BR><TEXTAREA ROWS=20 COLS=40>"+HttpUtility.HtmlEncode(AnnotationHeader+AnnotationOutputString+AnnotationFooter)+"</TEXTAREA>");
				return AnnotationHeader + AnnotationOutputString + AnnotationFooter ;
			}
			Response.Write("<BR>PAGES "+Pages+" does NOT have annotations");
			return "";
		}

		/// <summary>
		/// Stream 0 overwrites the original TIFF and annotation file; stream i goes to name_i.tif
		/// and name_i_ann.xml. Example: a.tif split into three documents writes a.tif, a_1.tif and
		/// a_2.tif.
		/// </summary>
		private void SaveEditedImages(String TIFFFileName, MemoryStream[] TIFFStreams, String AnnotationFileName, String[] AnnotationStrings)
		{
			int i;
			for (i=0;i<TIFFStreams.Length;i++)
			{
				System.IO.FileStream stream;
				if (i == 0) 
				{
					stream = System.IO.File.Create(TIFFFileName);
				}
				else 
				{
					stream = System.IO.File.Create(TIFFFileName.Substring(0,TIFFFileName.LastIndexOf("."))  + "_"+i+".tif");
				}
				System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);
				int bytecount=(int)TIFFStreams[i].Length;
				// GetBuffer returns the whole internal buffer, which can be longer than the data,
				// so only Length bytes are written.
				byte[] data=TIFFStreams[i].GetBuffer();
				writer.Write(data, 0 , bytecount);
				writer.Close();
                stream.Close();
				// When a document has no annotations, no annotation file is written, and any
				// existing file of that name is left as it was.
				if (AnnotationStrings[i]!="") 
				{
					if (i == 0) 
					{
						stream = System.IO.File.Create(AnnotationFileName);
					}
					else 
					{
						stream = System.IO.File.Create(AnnotationFileName.Substring(0,AnnotationFileName.LastIndexOf("_"))+ "_"+i+"_ann.xml");
					}
					System.IO.TextWriter writerA =new System.IO.StreamWriter(stream); 
					writerA.Write(AnnotationStrings[i]);
					writerA.Close();
					stream.Close();
				}
			}

		}
		
		/// <summary>
		/// The tick count is used as a file-name prefix, not a subfolder, so a.tif is copied into
		/// the archive folder as &lt;ticks&gt;a.tif. The folder must already exist, and File.Copy
		/// throws if the target exists.
		/// </summary>
		private void doArchive(String TIFFFileName, String AnnotationFileName)
		{
			DateTime current = System.DateTime.UtcNow;
			String dirname=Session["edit_arch_folder"] +"\\"+ current.Ticks;
			String fullTIFFFileName = dirname + TIFFFileName.Substring(TIFFFileName.LastIndexOf("\\")+1);
			String fullAnnotationFileName = dirname + AnnotationFileName.Substring(AnnotationFileName.LastIndexOf("\\")+1);
			System.IO.File.Copy(TIFFFileName,fullTIFFFileName);
			if (System.IO.File.Exists(AnnotationFileName)) System.IO.File.Copy(AnnotationFileName,fullAnnotationFileName);

		}

		/// <summary>
		/// Searches the installed GDI+ encoders in order and returns the first one with the given
		/// MIME type, or null if none matches.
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
		/// Page_Load is attached to Load here, before base.OnInit, so it is in place when the page
		/// reaches its Load stage.
		/// </summary>
		protected override void OnInit(EventArgs e)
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}
