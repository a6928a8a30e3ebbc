/*
 * Serves document images over HTTP. It loads a multi-page image into the shared field b, from a
 * file, a database row, a native loader, or SolraTro.GetStream when the session's ts_net_backend
 * is CUSTOM. It then either writes the page count or page size as text, or renders one page as a
 * PNG: scaled, rotated, stamped, optionally inverted and redacted. Stamp definitions are read from
 * a text file into afStamps before rendering, and the license result computed in the constructor
 * decides whether evaluation stamps are added. Callers set the public string fields before calling
 * a render method, and errors become a text image through renderMessage.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.SessionState;
using System.Drawing.Imaging;
using System.IO;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Xml;



namespace ValteVel
{
	/// <summary>
	/// Holds per-request rendering state, so one instance serves one request; its constructor reads
	/// HttpContext.Current.Session and therefore must run inside a request that has a session.
	/// </summary>
	public class ValteVel : vic.vicwin
	{
		/// <summary>
		/// Shown in the license status text built by ValidateLicense.
		/// </summary>
		string		tsVersion			=	"2.51.70430";

		public string	appLocation			=	"";
		public string	fileName			=	"";
		/// <summary>
		/// One-based page number as text; renderImage parses it and subtracts one to get the frame
		/// index, falling back to frame 0 when it does not parse.
		/// </summary>
		public string	pageNumber			=	"1";
        /// <summary>
        /// Page number used by stamps for page filtering and for the %p substitution; when empty or
        /// null, renderStamp copies pageNumber into it.
        /// </summary>
        public string   logicalPageNumber   =   "1";
		/// <summary>
		/// Requested output size in pixels, parsed as decimal and truncated; a value that does not
		/// parse counts as 0, and a 0 side is derived from the other side.
		/// </summary>
		public string	imageWidth			=	"";
		public string	imageHeight			=	"";
		/// <summary>
		/// Only "90", "180" and "270" rotate the output; any other value renders unrotated.
		/// </summary>
		public string	imageRotation		=	"";
		public string	imageInvert			=	"";
		/// <summary>
		/// Selects which stamp blocks are kept besides the ones named STAMP; stampValue replaces %s
		/// in stamp text.
		/// </summary>
		public string	stampName			=	"";
		public string	stampValue			=	"";

		/// <summary>
		/// The image currently being served, shared between the loading methods and renderImage,
		/// renderSS and renderPC, which read it without loading it themselves.
		/// </summary>
		public Image		b=null;
		/// <summary>
		/// Number of accepted stamps; only afStamps[0..stampCount-1] are drawn, so a trailing block
		/// with no ENDSTAMP stays in the list but is ignored.
		/// </summary>
		public int			stampCount		=	0;
		/// <summary>
		/// Scale from source pixels to output pixels, set by renderImage and used by renderStamp to
		/// scale font sizes.
		/// </summary>
		public float		imageFactor		=	0;
		

		public string licenseCheck	=	"Not Checked";
		private bool isLicensed		=	false;
		public string appDir		=	"";
		public string tempDir		=	"";
		/// <summary>
		/// Resolution assumed for an axis whose DPI reads as 0, so the aspect-ratio math never
		/// divides by zero.
		/// </summary>
		public int defaultRes		=	200;

		public FrameDimension fd;


		public System.Collections.ArrayList afStamps=new System.Collections.ArrayList();

		public ValteVel()
		{
			// ValidateLicense works out its own directory, because the appDir field is only filled
			// in below.
			isLicensed=ValidateLicense();
			// Calls the native Victorversion entry point and discards the returned value.
			Victorversion();
			string appFullPath=System.Reflection.Assembly.GetAssembly(this.GetType()).CodeBase;
			appDir=appFullPath.Substring(appFullPath.IndexOf("file:///")+7);
			appDir=appDir.Substring(0,appDir.IndexOf("/bin/"));
			// Gives each session its own temp folder path under the application directory.
			tempDir=this.appDir+"/temp/"+HttpContext.Current.Session.SessionID;
		}

		/// <summary>
		/// Returns, in degrees, the angle between the width and the diagonal of a w by h box, using
		/// 3.1416 for pi; for w=3 and h=4 the hypotenuse is 5 and acos(0.6) gives about 53.13.
		/// </summary>
		public float doAngle(int w,int h)
		{
			float a=0;
			float b=0;
			float x=0;
			float angle=0;

			a=w;	// adjacent
			b=h;	// opposite
			x=(float)Math.Sqrt(a*a+b*b);	// hypotenuse
			angle=(float)Math.Acos(a/x)*180/3.1416F;
			return angle;
		}

		[System.Runtime.InteropServices.DllImport("vic32.dll")]
		public static extern short Victorversion();
		

		/// <summary>
		/// Loads the stamp blocks that apply to this request into afStamps. A stamps.txt beside the
		/// document takes priority over the application's stamps/stamps.txt. Empty lines and lines
		/// starting with # or a space are skipped. BEGINSTAMP opens a block, key=value lines set
		/// fields, and ENDSTAMP keeps the block only when its name is STAMP or equals stampName.
		/// </summary>
		public void afReadStampFile(string doc)
		{
			// An empty document path means no stamps are loaded, so stampCount stays as it was.
			if(doc=="")return;

			FileInfo fi;
			string sLine;

			string appFullPath=System.Reflection.Assembly.GetAssembly(this.GetType()).CodeBase;
			string appDir=appFullPath.Substring(appFullPath.IndexOf("file:///")+7);
			appDir=appDir.Substring(0,appDir.IndexOf("/bin/"));

			string sFile=appDir+"/stamps/stamps.txt";
			fi=new FileInfo(doc);

			if(System.IO.File.Exists(fi.Directory.FullName+"/stamps.txt"))sFile=fi.Directory.FullName+"/stamps.txt";

			fi=new FileInfo(sFile);

			bool bInstamp=false;
			string sKey="";
			string sValue="";
			if (fi.Exists)
			{
				StreamReader objReader=fi.OpenText();
				while((sLine=objReader.ReadLine())!=null)
				{
					// Any failure on one line is swallowed and that line is ignored: a line
					// without '=', a number that does not parse, or a key outside a block, where
					// afStamps[stampCount] does not exist yet.
					try
					{
					
					if(sLine.Length==0 || sLine.StartsWith("#") || sLine.StartsWith(" "))continue;

					if(!bInstamp && sLine=="BEGINSTAMP")
					{
						// The new stamp goes at index stampCount, so a block that is later
						// rejected can be removed from that same slot.
						afStamps.Insert(stampCount,new afStamp());
						bInstamp=true;
						continue;
					}

					if(bInstamp && sLine=="ENDSTAMP")
					{
						// A block with no afsName line keeps its empty default name, so it
						// survives only when stampName is also empty.
						if(((afStamp)afStamps[stampCount]).afsName=="STAMP" || ((afStamp)afStamps[stampCount]).afsName==stampName)stampCount++;
						else afStamps.RemoveAt(stampCount);

						bInstamp=false;
						continue;
					}

					sKey=sLine.Substring(0,sLine.IndexOf("="));
					// The value is everything after the first '='; for afsText=a=b the text
					// becomes a=b. Keys are matched case-sensitively.
					sValue=sLine.Substring(sLine.IndexOf("=")+1);

					if(sKey=="afsName")((afStamp)afStamps[stampCount]).afsName=sValue;
					if(sKey=="afsEndPage")((afStamp)afStamps[stampCount]).afsEndPage=int.Parse(sValue);
					if(sKey=="afsStartPage")((afStamp)afStamps[stampCount]).afsStartPage=int.Parse(sValue);
					if(sKey=="afsPageIncrement")((afStamp)afStamps[stampCount]).afsPageIncrement=int.Parse(sValue);
					if(sKey=="afsFont")((afStamp)afStamps[stampCount]).afsFont=sValue;
					if(sKey=="afsFontSize")((afStamp)afStamps[stampCount]).afsFontSize=int.Parse(sValue);
					if(sKey=="afsTextMode")((afStamp)afStamps[stampCount]).afsTextMode=int.Parse(sValue);
					if(sKey=="afsWeight")((afStamp)afStamps[stampCount]).afsWeight=int.Parse(sValue);
					if(sKey=="afsText")((afStamp)afStamps[stampCount]).afsText=sValue;
					if(sKey=="afsVpos")((afStamp)afStamps[stampCount]).afsVpos=sValue;
					if(sKey=="afsHpos")((afStamp)afStamps[stampCount]).afsHpos=sValue;
					if(sKey=="afsDiag")((afStamp)afStamps[stampCount]).afsDiag=sValue;
					if(sKey=="afsVmargin")((afStamp)afStamps[stampCount]).afsVmargin=int.Parse(sValue);
					if(sKey=="afsHmargin")((afStamp)afStamps[stampCount]).afsHmargin=int.Parse(sValue);

			
					}catch{}
			}
				objReader.Close();
				objReader=null;
			}
		}

		/// <summary>
		/// Returns a 500 by 500 white GIF with the message drawn in red, wrapped inside the square.
		/// The original message is always logged first. If the session's genericErrorMessage is
		/// non-empty, that text is shown instead of the logged one. The session must hold that key,
		/// since its ToString is called directly.
		/// </summary>
		public void renderMessage(string s)
		{
		    s = "TIFF Server : " + s;     
		    writeToTSLog(s);

            string sessionMessage = HttpContext.Current.Session["genericErrorMessage"].ToString();
            if (sessionMessage != "")
                s = sessionMessage;

			int w=500;
			int h=500;

			System.Drawing.FontFamily fm=new System.Drawing.FontFamily("Arial");
			Font f=new Font(fm,12);

			HttpContext.Current.Response.ContentType="image/gif";
			Bitmap bmp= new Bitmap(w,h);
			Graphics graphic=Graphics.FromImage(bmp);
			graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
			graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

			Rectangle r=new Rectangle(0,0,w,h);

			graphic.FillRectangle(Brushes.White,0,0,w,h);
			graphic.DrawString(s,f,Brushes.Red,r,StringFormat.GenericTypographic);	
			bmp.Save(HttpContext.Current.Response.OutputStream,ImageFormat.Gif);

			// Cleanup and ending the response share one catch, so any exception raised here is
			// swallowed.
			try
			{
				f.Dispose(); b.Dispose(); bmp.Dispose();
				HttpContext.Current.Response.End();
			}
            catch (System.Exception) { }
		}

		/// <summary>
		/// Draws the two fixed evaluation stamps. The first is large, centred, on the down diagonal
		/// and drawn as an outline (mode 1). The second is small, filled (mode 2) and at the top
		/// right. Start page, end page and increment are all 0, so they appear on every page.
		/// </summary>
		public void trialStamp(Graphics g,Rectangle r)
		{
			renderStamp(g,r,"Welsavex Evaluation","CENTER","CENTER","Helvetica",50,
				1,"DOWN",1,0,0,0,0,0);			
			renderStamp(g,r,"For more information : http://www.tiffserver.example","TOP","RIGHT","Helvetica",14,
				2,"NONE",1,0,0,0,0,0);			
		}

		/// <summary>
		/// Draws every accepted stamp. Arguments follow renderStamp's order, where the end page
		/// comes before the start page.
		/// </summary>
		public void drawStamps(Graphics g,Rectangle r)
		{
			int i=0;
			if(stampCount>0)
			{
				for(i=0;i<stampCount;i++)
					if(((afStamp)afStamps[i]).afsName=="STAMP" || ((afStamp)afStamps[i]).afsName==stampName)
						renderStamp(g,r,((afStamp)afStamps[i]).afsText,((afStamp)afStamps[i]).afsVpos,
							((afStamp)afStamps[i]).afsHpos,((afStamp)afStamps[i]).afsFont,((afStamp)afStamps[i]).afsFontSize,
							((afStamp)afStamps[i]).afsTextMode,((afStamp)afStamps[i]).afsDiag,((afStamp)afStamps[i]).afsWeight,
							((afStamp)afStamps[i]).afsEndPage,((afStamp)afStamps[i]).afsStartPage,((afStamp)afStamps[i]).afsPageIncrement,
							((afStamp)afStamps[i]).afsHmargin,((afStamp)afStamps[i]).afsVmargin);
			}
		}
		
		/// <summary>
		/// Fills a black box over a region given in page fractions, where y counts up from the
		/// bottom. On an unrotated 1000 by 800 canvas, x1=0.1, y1=0.9, x2=0.3 and y2=0.7 give a box
		/// at x=100, y=80 that is 200 wide and 160 high. The height is positive only when y2 &lt;
		/// y1.
		/// </summary>
		public void doRedact(Graphics g,Rectangle r,
			float x1,float y1,float x2,float y2,string rotation)
		{
		    //THIS CODE DOES A PERFECT JOB OF REDACTION BY DRAWING A BLACK BOX OVER THE AREA
		    SolidBrush brush = new SolidBrush(Color.Black);
		    float x=0,y=0,w=0,h=0;

		    System.Drawing.Drawing2D.Matrix m=new System.Drawing.Drawing2D.Matrix();     
		    Point p=new Point();

		    // For 90 and 270 the canvas r is already turned, so the fractions scale against the
		    // swapped sides before the box is rotated back into place.
		    if (rotation=="90")
		    {
		        x=x1*r.Height;
		        y=(1.0F-y1)*r.Width;
		        w=(x2*r.Height)-(x1*r.Height);
		        h=((1.0F-y2)*r.Width)-((1.0F-y1)*r.Width);

		        p.X=r.Width/2;
		        p.Y=r.Width/2;
		    }
		    else if (rotation=="270")
		    {
		        x=x1*r.Height;
		        y=(1.0F-y1)*r.Width;
		        w=(x2*r.Height)-(x1*r.Height);
		        h=((1.0F-y2)*r.Width)-((1.0F-y1)*r.Width);

		        p.X=r.Height/2;
		        p.Y=r.Height/2;
		    }
		    else
		    {
		        x=x1*r.Width;
		        y=(1.0F-y1)*r.Height;
		        w=(x2*r.Width)-(x1*r.Width);
		        h=((1.0F-y2)*r.Height)-((1.0F-y1)*r.Height);

		        p.X=r.Width/2;
		        p.Y=r.Height/2;
		    }

		    if (rotation=="90")
		    {
		        m.RotateAt(90,p);
		        // Setting Transform replaces whatever transform g held, and it is left in place
		        // afterwards.
		        g.Transform=m;
		        g.FillRectangle(brush,x,y,w,h);
		    }
		    else if (rotation=="180")
		    {
		        m.RotateAt(180,p);
		        g.Transform=m;
		        g.FillRectangle(brush,x,y,w,h);
		    }
		    else if (rotation=="270")
		    {
		        m.RotateAt(-90,p);
		        g.Transform=m;
		        g.FillRectangle(brush,x,y,w,h);
		    }
		    else
		    {
		        g.FillRectangle(brush,x,y,w,h);
		    }    
		}

				
		// RENDER REDACTIONS

		// <annot_page  page="5">
		// <annot_data>
		// <pdf_params>0.05 0.05 0.05 0.05</pdf_params>
		// <jso>...</jso>
		// </annot_data>
		// </annot_page>

		public void renderRedact(Graphics g,Rectangle r,int pageNumber,string doc,string rotation)
		{

			// Burns redaction boxes for one page from the document's annotation XML, which sits
			// beside the document: /d/a.tif maps to /d/a_ann.xml. Nothing is drawn while the
			// session's at_editannot is on, unless the request carries TN=1.
			string TN=HttpContext.Current.Request["TN"];

			if(HttpContext.Current.Session["at_editannot"].ToString()=="on" && TN!="1")return;

			// The caller passes a zero-based frame index, while annot_page uses one-based page
			// numbers.
			pageNumber=pageNumber+1;

			string annotFile=doc.Substring(0,doc.LastIndexOf("."))+"_ann.xml";

			FileInfo fi=new FileInfo(annotFile);

			// The existence check runs on the local path even when the backend is CUSTOM and the
			// XML is fetched through SolraTro.
			if(!fi.Exists)return;

			string sSize="";
			string[] ar;

			XmlTextReader reader;
			if(HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
				reader = new XmlTextReader(new StringReader(SolraTro.SolraTro.GetAnnotations(annotFile)));
			else
				reader=new XmlTextReader(annotFile);
			// A null resolver stops the reader from fetching external DTDs or entities referenced
			// by the file.
			reader.XmlResolver=null;


			string sPage;

			bool bPageFound=false;

			while (reader.Read()) 
			{
				XmlNodeType nType = reader.NodeType;
				if (nType == XmlNodeType.Element)
				{
					if(reader.Name == "annot_page")
					{
						// Each annot_page resets the flag, so only the elements inside the
						// matching page are used.
						bPageFound=false;
						sPage=reader.GetAttribute("page");
						if(sPage==pageNumber.ToString())
						{
							bPageFound=true;
							annotFile=annotFile+"\nPage "+sPage;
						}
					}
					else
						{
							if(bPageFound && reader.Name == "pdf_params")
							{
								// Moves to the text node of pdf_params; that text is kept for the
								// jso element that follows, so pdf_params must come before jso
								// within a page.
								reader.Read();						
								sSize=reader.Value;
							}
							if(bPageFound && reader.Name == "jso")
							{
								reader.Read();
					
								// Only annotations whose jso text starts with red are drawn. Their
								// four space-separated pdf_params numbers are x1, y1, x2 and y2
								// for doRedact.
								if(reader.Value.StartsWith("red"))
								{
									annotFile=annotFile+"\nRedact "+sSize;

									ar=sSize.Split(' ');
									annotFile=annotFile+"\n"+ar[0];
									annotFile=annotFile+"\n"+ar[1];
									annotFile=annotFile+"\n"+ar[2];
									annotFile=annotFile+"\n"+ar[3];

									doRedact(g,r,Convert.ToSingle(ar[0]),Convert.ToSingle(ar[1]),Convert.ToSingle(ar[2]),Convert.ToSingle(ar[3]),rotation);

								}
							}
						}
				}
			}
			reader.Close();
		}



		/// <summary>
		/// Draws one stamp if the current page passes its filters. An end or start page of 0 means
		/// no bound. With start 2 and increment 3, only pages 2, 5, 8 and so on are stamped. %s
		/// becomes stampValue and %p becomes the page number. The font size is scaled by
		/// imageFactor with a floor of 1, and a weight of 3 or more makes it bold.
		/// </summary>
		public void renderStamp(Graphics g,Rectangle r,string afsText,string afsVpos,string afsHpos,
			string afsFont,int afsFontSize,int afsTextMode,string afsDiag,int afsWeight,int afsEndPage,int afsStartPage,int afsPageIncrement,int afsHmargin,int afsVmargin)
		{

			if(logicalPageNumber==null || logicalPageNumber=="")logicalPageNumber=pageNumber;
			int pnumber=int.Parse(logicalPageNumber);

			if(afsEndPage!=0 && pnumber>afsEndPage)return;
			if(afsStartPage!=0 && pnumber<afsStartPage)return;
			// With start 0 and increment 2, pnumber-0 must be even, so only even pages get the
			// stamp.
			if(afsPageIncrement!=0 && ((pnumber-afsStartPage)%afsPageIncrement)!=0)return;

			FontStyle fs=FontStyle.Regular;
			if(afsWeight>=3)fs=FontStyle.Bold;

			afsText=afsText.Replace("%s",stampValue);
            afsText = afsText.Replace("%p", pnumber.ToString());

			afsFontSize=(int)(afsFontSize*imageFactor);
			if(afsFontSize<1) afsFontSize=1;

			System.Drawing.Drawing2D.GraphicsPath p=new System.Drawing.Drawing2D.GraphicsPath();   

			StringFormat sf=new StringFormat();
			sf.Alignment=StringAlignment.Near;
			// Far line alignment is the default, so BOTTOM needs no alignment change below, only
			// the margin shift.
			sf.LineAlignment=StringAlignment.Far;
		
			
			if(afsFont=="TIMES-ROMAN")afsFont="Times New Roman";
			else if(afsFont=="HELVETICA")afsFont="Helvetica";
			else if(afsFont=="COURIER")afsFont="Courier";

			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

			float x=0,y=0;
			System.Drawing.Drawing2D.GraphicsState gs=g.Save();

			SizeF size=g.MeasureString(afsText,new Font(afsFont,afsFontSize,fs),Int32.MaxValue,sf);
			// Treats the text width as the diagonal of a square and takes its side, width/√2, to
			// centre diagonal text. A width of 400 gives about 282.8, so on a 1000 by 800 canvas x
			// is about 358.6 and y about 258.6.
			float l=(float)Math.Sqrt((size.Width * size.Width)/2);

			y=(r.Height-l)/2;
			x=(r.Width-l)/2;

			if(afsDiag=="DOWN")
			{
				sf.Alignment=StringAlignment.Near;
				sf.LineAlignment=StringAlignment.Near;
							
				// DOWN starts near the upper left and turns clockwise by the canvas diagonal
				// angle. UP starts near the lower left and turns the other way.
				g.TranslateTransform(x,y-size.Height);
				g.RotateTransform(doAngle(r.Width,r.Height));
			}
			else if(afsDiag=="UP")
			{
				sf.Alignment=StringAlignment.Near;
				sf.LineAlignment=StringAlignment.Near;
							
				g.TranslateTransform(x,r.Height-y);	
				g.RotateTransform(-doAngle(r.Width,r.Height));

			}
			else
			{

				if(afsVpos=="TOP"){g.TranslateTransform(0,afsVmargin);sf.LineAlignment=StringAlignment.Near;}
				else if(afsVpos=="CENTER") sf.LineAlignment=StringAlignment.Center;
				else if(afsVpos=="BOTTOM"){ g.TranslateTransform(0,-afsVmargin);}
				
				
				if(afsHpos=="RIGHT") {g.TranslateTransform(-afsHmargin,0);sf.Alignment=StringAlignment.Far;}
				else if(afsHpos=="CENTER") sf.Alignment=StringAlignment.Center;
				else if(afsHpos=="LEFT")g.TranslateTransform(+afsHmargin,0);

			}

			// Mode 1 strokes the glyph outlines in gray with a pen as wide as the weight, using
			// the measured line height as the em size. Other modes fill the text in black. The
			// outline path is laid out in r with typographic format, so the alignments set above
			// do not apply to it.
			if(afsTextMode==1)
			{
		        float ht = size.Height;

		        p.AddString(
		            afsText,
		            new FontFamily(afsFont),
		            0,
		            ht,
		            r,
		            StringFormat.GenericTypographic);
		                       
				Pen grayPen = new Pen(Color.Gray, afsWeight  );

				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
				g.DrawPath(grayPen,p);

				grayPen.Dispose();
				p.Dispose();
                
			}
			else
			{
				g.DrawString(afsText,new Font(afsFont,afsFontSize,fs),Brushes.Black,r,sf);

				
			}
			// Clears the translations and rotation so the next stamp, or the redaction, starts
			// from the untransformed canvas.
			g.ResetTransform();
			sf.Dispose();

		}



		/// <summary>
		/// Writes an XML reply with the width in pixels, the horizontal DPI and the index of frame
		/// pn. With the CUSTOM backend the image is loaded here; otherwise b must already hold it.
		/// b is disposed afterwards.
		/// </summary>
		public void renderSS(int pn,string doc)						// RENDER STATIC SIZE
		{
			if(HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
			{
				try
				{
					b = Image.FromStream(SolraTro.SolraTro.GetStream(doc));
					fd = new FrameDimension(b.FrameDimensionsList[0]);
				}
				catch(Exception e){renderMessage(e.ToString());HttpContext.Current.Response.End();}
			}
			else
				fd = new FrameDimension(b.FrameDimensionsList[0]);
			b.SelectActiveFrame(fd,pn);

			HttpContext.Current.Response.Clear();
			HttpContext.Current.Response.ContentType="text/xml";			

			HttpContext.Current.Response.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" ?> ");
			HttpContext.Current.Response.Write("<TIFFServer>");
			HttpContext.Current.Response.Write("<width>"+b.Width+"</width> ");							
			HttpContext.Current.Response.Write("<dpi>"+b.HorizontalResolution+"</dpi>");
			HttpContext.Current.Response.Write("<page>"+pn+"</page>");
			HttpContext.Current.Response.Write("</TIFFServer>");

			b.Dispose();
		}

		/// <summary>
		/// For file documents, the stream stays open until after renderSS, because the image
		/// decodes from that stream.
		/// </summary>
		public void renderSSFromFile(int pn,string doc)				// RENDER SINGLE SIZE FROM FILE
		{
			if (HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
				renderSS(pn,doc);
			else
			{
				try
				{
					FileStream fs=new FileStream(doc,FileMode.Open,FileAccess.Read);
					b= Image.FromStream(fs);
					renderSS(pn,doc);
					b.Dispose();
					fs.Close();
				}catch(Exception ee){renderMessage(ee.ToString());HttpContext.Current.Response.End();}
			}
		}

		/// <summary>
		/// Writes the frame count of b as script-like text, for example
		/// afPageCount=12;isJPEGTIFF=0;. b must already be loaded.
		/// </summary>
		public void renderPC()
		{
			int rPageCount=0;
			fd = new FrameDimension(b.FrameDimensionsList[0]);
			rPageCount=b.GetFrameCount(fd);

			HttpContext.Current.Response.ContentType="text/html";			
			HttpContext.Current.Response.Write("afPageCount="+rPageCount+";isJPEGTIFF=0;");
		}

		/// <summary>
		/// Counts pages using Image.FromFile. Any failure is reported as afPageCount=-4 and the
		/// response is ended.
		/// </summary>
		public void OLDrenderPCFromFile(string doc)
		{
			
			try
			{
				b= Image.FromFile(doc);
				renderPC();
				b.Dispose();
			}
			catch(Exception e)
			{
				HttpContext.Current.Response.ContentType="text/html";			
				HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
				HttpContext.Current.Response.End();
			}
		}


		/// <summary>
		/// Reads the whole file into memory first, so the image decodes from a MemoryStream rather
		/// than an open file handle. Any failure, including a missing file, produces
		/// afPageCount=-4.
		/// </summary>
		public void renderPCFromFile(string doc)
		{
			try
			{
				if(HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
					b = Image.FromStream(SolraTro.SolraTro.GetStream(doc));
				else
					b = Image.FromStream(new MemoryStream(File.ReadAllBytes(doc)));
				renderPC();
				b.Dispose();
			}
			catch(Exception e)
			{
				HttpContext.Current.Response.ContentType="text/html";			
				HttpContext.Current.Response.Write("afPageCount=-4;isJPEGTIFF=0;");
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// Reads the whole file and returns TIFF tag 259 (Compression) as a 16-bit value taken from
		/// the first two bytes of the property.
		/// </summary>
		public static int getCompression(string doc)				// TIFF COMPRESSION TAG, 1 WHEN NONE
		{
			int comp=1;
			Image img=Image.FromStream(new MemoryStream(File.ReadAllBytes(doc)));
			if(Array.IndexOf(img.PropertyIdList,259)>=0)
				comp=BitConverter.ToUInt16(img.GetPropertyItem(259).Value,0);
			img.Dispose();
			return comp;
		}

		/// <summary>
		/// Returns doc unchanged when it is empty or resolves inside the session's ts_doc_folder,
		/// itself resolved against the application root; otherwise it throws an HTTP 403. Both
		/// paths end with a separator before the prefix test, so a folder docs does not match a
		/// sibling folder docs2.
		/// </summary>
		public static string docPath(string doc)					// doc, REFUSED WHEN OUTSIDE THE SESSION'S ts_doc_folder
		{
			char sep=Path.DirectorySeparatorChar;
			string folder=Path.GetFullPath(Path.Combine(HttpRuntime.AppDomainAppPath,HttpContext.Current.Session["ts_doc_folder"].ToString())).TrimEnd(sep)+sep;
			if(!String.IsNullOrEmpty(doc) && !(Path.GetFullPath(doc.Replace('\\','/')).TrimEnd(sep)+sep).StartsWith(folder))
				throw new HttpException(403,doc+" is outside the document folder");
			return doc;
		}
		 
		private unsafe void buffertobytearray(int buffaddr)
		{
			int hMem=vic.vicwin.GlobalHandle((byte*)buffaddr);
			int buffSize=vic.vicwin.GlobalSize(hMem);

			try
			{
				byte[] buffer=new byte[buffSize];
				fixed(byte* pBuffer=&buffer[0])
				{
					vic.vicwin.RtlMoveMemory(pBuffer,buffaddr,buffSize);
				}
				HttpContext.Current.Response.BinaryWrite(buffer);
				buffer=null;
			}
			catch(Exception e)
			{
				renderMessage("buffsize="+buffSize+":"+e.ToString());
			}
		}


		private bool isNonTIFFImage(string file)
		{
			
			file=file.ToLower();
			string id="png,jpg,jpeg";

			string ext=file.Substring(file.LastIndexOf(".")+1);
			if(id.IndexOf(ext.ToLower())>=0)return true;
			
			id="png.enc";

			ext=file.Substring(file.IndexOf(".")+1);
			if(id.IndexOf(ext.ToLower())>=0)return true;
			else return false;
		}

		/// <summary>
		/// Runs the query and decodes the first column of the first row as image bytes into b. Any
		/// error renders a message image and ends the response.
		/// </summary>
		public void loadImageFromDB(string CString,string Query)
		{
			// Open the connection
			try
			{
				SqlConnection con = new SqlConnection(CString);
				con.Open();

				// Get the image into a byte[]
				SqlCommand cmd = new SqlCommand(Query, con);

				// Create the DataReader to retrieve data
				SqlDataReader dr = cmd.ExecuteReader();

				// Get the first row only
				dr.Read();

				// Instantiate Image object with the bitmap stream                 
				b = Image.FromStream(new System.IO.MemoryStream ((byte[])dr[0]));
				dr.Close();
				con.Close();
			}
			catch(Exception e)
			{
				renderMessage(e.ToString());
				HttpContext.Current.Response.End();
			}
		}

		/// <summary>
		/// Reads the stamps, then loads b and renders it. For files, the stream is closed only
		/// after b is disposed, because the decoded image still reads from it.
		/// </summary>
		public void renderImageGDI(string doc)
		{
			
			afReadStampFile(doc);

			if(HttpContext.Current.Session["ts_net_backend"].ToString() == "CUSTOM")
			{
					b = Image.FromStream(SolraTro.SolraTro.GetStream(doc));
					renderImage(doc);
					b.Dispose();					
			}
			else
			{
				FileStream fs=new FileStream(doc,FileMode.Open,FileAccess.Read);
				
				b= Image.FromStream(fs);
				renderImage(doc);
				b.Dispose();
				fs.Close();		       
			}

		}

		/// <summary>
		/// A nonzero code from loadtiftobuffer is reported as message 1005 and nothing else is
		/// drawn. On success, the native global memory block at buffaddr is sized with GlobalHandle
		/// and GlobalSize, copied into a managed array and decoded from it.
		/// </summary>
		public unsafe void renderImageVic(string doc)
		{
			afReadStampFile(doc);

			int buffaddr=0;
			int rcode=loadtiftobuffer(doc,ref buffaddr);
			if(rcode!=0)
			{
				renderMessage("1005: vic32 could not load ("+rcode+") - "+doc);
				return;
			}
			int hMem=vic.vicwin.GlobalHandle((byte*)buffaddr);
			byte[] buffer=new byte[vic.vicwin.GlobalSize(hMem)];
			fixed(byte* pBuffer=&buffer[0])
			{
				vic.vicwin.RtlMoveMemory(pBuffer,buffaddr,buffer.Length);
			}
			b=Image.FromStream(new MemoryStream(buffer));
			renderImage(doc);
			b.Dispose();
		}

		/// <summary>
		/// Renders page pageNumber of b as a PNG scaled to fit imageWidth by imageHeight while
		/// keeping its physical aspect ratio. It then applies rotation, evaluation stamps,
		/// configured stamps, inversion and redaction, in that order. At least one of the two sizes
		/// must be positive.
		/// </summary>
		public void renderImage(string doc)
		{
			
			int vRes = 0;
			int hRes = 0;

			bool autoHeight=false;

			int width=0;
			int height=0;
			try{ width = (int)(decimal.Parse(imageWidth));	}catch{}
			try{ height = (int)(decimal.Parse(imageHeight));	}catch{}

			int p = 0;
			try
			{
				p = Int32.Parse(pageNumber) - 1;
			}
			catch
			{
				p = 0;
			}


			fd = new FrameDimension(b.FrameDimensionsList[0]);
			b.SelectActiveFrame(fd,p);

			// Integer math scaled by 1000. For a 1700 by 2200 page and height 1100: 1100*1000/2200
			// = 500, then 1700*500/1000 = 850.
			if(width==0)width=b.Width*(height*1000/b.Height)/1000;		// autocalc for width from pure height
			if(height==0){autoHeight=true;height=b.Height*(width*1000/b.Width)/1000;}		// autocalc for height from pure width

			// Changes to alter aspect ratio to accurately reflect physical size of image

			vRes = (int)b.VerticalResolution;
			hRes = (int)b.HorizontalResolution;

			if(vRes==0)vRes=this.defaultRes;
			if(hRes==0)hRes=this.defaultRes;

			// Pixel aspect corrected by resolution, so pages with unequal horizontal and vertical
			// DPI keep their physical shape. A 1700 by 2200 page at 200 by 200 gives about 0.7727.
			decimal knownAspect = ((decimal)b.Width / (decimal)b.Height) * ((decimal)vRes / (decimal)hRes);
			decimal givenAspect = (decimal)width / (decimal)height;

			if(autoHeight)
				height = (int)((decimal)height * (decimal)hRes / (decimal)vRes);

			// A box narrower than the page fixes the width: width 850 and height 2000 give 0.425 <
			// 0.7727, so height becomes 1100. Otherwise the height is fixed and the width is
			// derived from it.
			if (givenAspect < knownAspect)
			{
				height = (int)(b.Height * ((decimal)width * 1000 / (decimal)b.Width) / (decimal)1000);
				height = (int)((decimal)height * (decimal)hRes / (decimal)vRes);	
			}
			else
			{
				width = (int)(b.Width * ((decimal)height * 1000 / (decimal)b.Height) / (decimal)1000);	
				width = (int)((decimal)width * (decimal)vRes / (decimal)hRes);	
			}

			// Twice the output-to-source width ratio; for 850 over 1700 this is 1.0, so a stamp
			// font size of 20 draws at 20.
			imageFactor=(float)width*2/b.Width;

			Graphics g;
			Rectangle r;
			Bitmap bmp= new Bitmap(width,height);


			  			
			// For 90 and 270 the output canvas swaps width and height. b is rotated in place
			// before it is drawn scaled into r, so b stays rotated until it is disposed.
			if(imageRotation=="90")
			{
				bmp.Dispose();
				bmp=new Bitmap(height,width);

				g=Graphics.FromImage(bmp);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
			
				r=new Rectangle(0,0,height,width);

				b.RotateFlip(RotateFlipType.Rotate90FlipNone);
				g.DrawImage(b,r,0,0,b.Width,b.Height,GraphicsUnit.Pixel);
			
				if(!isLicensed)trialStamp(g,r);	

				if(stampCount>0)
					drawStamps(g,r);

				if(imageInvert=="1")Invert(bmp,width,height);

			}
			else if(imageRotation=="180")
			{				
				g=Graphics.FromImage(bmp);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
			
				r=new Rectangle(0,0,width,height);
		
				b.RotateFlip(RotateFlipType.Rotate180FlipNone);

				g.DrawImage(b, r, 0, 0, b.Width, b.Height, GraphicsUnit.Pixel);
				
				
				if(!isLicensed)trialStamp(g,r);	
				if(stampCount>0)
					drawStamps(g,r);

				if(imageInvert=="1")Invert(bmp,height,width);

			}
			else if(imageRotation=="270")
			{
				bmp.Dispose();
				bmp=new Bitmap(height,width);

				g=Graphics.FromImage(bmp);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
			
				r=new Rectangle(0,0,height,width);
				// Rotate90FlipXY gives the same result as a 270-degree rotation.
				b.RotateFlip(RotateFlipType.Rotate90FlipXY);
				g.DrawImage(b,r,0,0,b.Width,b.Height,GraphicsUnit.Pixel);
				
				if(!isLicensed)trialStamp(g,r);	
				if(stampCount>0)
					drawStamps(g,r);

				// Invert takes height first, then width, of the bitmap. The canvas is height by
				// width here, so the arguments swap relative to the unrotated branch.
				if(imageInvert=="1")Invert(bmp,width,height);
			}
			else
			{
				g=Graphics.FromImage(bmp);
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

				r=new Rectangle(0,0,width,height);
			
				g.DrawImage(b,r,0,0,b.Width,b.Height,GraphicsUnit.Pixel);
			
				if(!isLicensed)trialStamp(g,r);	
				if(stampCount>0)
					drawStamps(g,r);

				if(imageInvert=="1")Invert(bmp,height,width);

			}

			// Redaction runs after stamps and inversion, so its boxes stay black and cover
			// everything beneath. The session must hold ts_secure_redaction.
			if(HttpContext.Current.Session["ts_secure_redaction"].ToString().ToLower()=="true")
				renderRedact(g,r,p,doc,imageRotation);

			// The PNG encoder needs a seekable stream, so the image is encoded into memory first
			// and then copied to the response.
			using (var stream = new MemoryStream())
			{
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.ContentType="image/png";														
				bmp.Save(stream, ImageFormat.Png);
				stream.WriteTo(HttpContext.Current.Response.OutputStream);
			}

			bmp.Dispose();
			g.Dispose();
			fd=null;
		}

		/// <summary>
		/// Replaces every pixel with its RGB complement and full opacity; phi is the bitmap height
		/// and pwi its width.
		/// </summary>
		private void Invert(Bitmap bp,int phi,int pwi)
		{
			for(int x=0;x<pwi;x++)
			{
				for(int y=0;y<phi;y++)
				{
					Color OriginalPixl;            
					OriginalPixl=bp.GetPixel(x,y);
					bp.SetPixel(x,y,System.Drawing.Color.FromArgb(255,255-OriginalPixl.R,255-OriginalPixl.G,255-OriginalPixl.B));
				}
			}
		}

	    /// <summary>
	    /// True when either mask's bits are all contained in the other. Status 6 with mask 4
	    /// matches, and a status of 0 matches every mask because 0 &amp; m is 0.
	    /// </summary>
	    private bool IsTrue(int nVal1, int nVal2)
		{
			if ((nVal1 & nVal2) == nVal1 || (nVal1 & nVal2) == nVal2)
				return true;
			else return false;
		}

	   /// <summary>
	   /// Builds licenseCheck as HTML text and returns true only for a demo key that has not
	   /// expired or for a permanent key. The key is the first line of license/key.txt; a missing
	   /// file leaves it empty, which fails the prefix test. TRIAL returns false, so evaluation
	   /// stamps are drawn.
	   /// </summary>
	   public bool ValidateLicense()
	   {
		   bool valid=false;

		   string fileName=System.Reflection.Assembly.GetAssembly(this.GetType()).CodeBase.ToString();
		   string appDir=fileName.Substring(fileName.IndexOf("file:///")+7);
		   appDir=appDir.Substring(0,appDir.IndexOf("/bin/"));

		   licenseCheck="TIFF Server Version "+tsVersion+" <BR>";
		   licenseCheck+="Installation Directory : "+appDir+"<BR>";

		   string sFile=appDir+"/license/key.txt";
		   FileInfo fi=new FileInfo(sFile);
		   string sLic="";

		   if (fi.Exists)
		   {
				StreamReader objReader=fi.OpenText();
				sLic=objReader.ReadLine();
				objReader.Close();
		   }


		   IsLicenseDotNet.IsLicenseMgrClass Lic = new IsLicenseDotNet.IsLicenseMgrClass();
           Lic.DefineProduct(1, "TIFF Server", 0x2, 0, "ts20", "{00000000-0000-0000-0000-000000000000}");

		   string liMessage=Lic.ValidateLicense(sLic);
		   int liStatus=Lic.GetStatus();

		   if(sLic=="TRIAL")
				licenseCheck+="Trial License";
		   else if(sLic.Length<3 || sLic.Substring(0,3)!="G1F")
		   {
			   licenseCheck+="The Key is not valid for version 2.5";
			   valid=false;
		   }
		   else if(IsTrue(liStatus, 8) || IsTrue(liStatus, 16) || IsTrue(liStatus, 32) || IsTrue(liStatus, 256) || IsTrue(liStatus, 128) )
		   {
				licenseCheck+="Invalid License Key:"+liMessage;
				valid=false;
		   }
		   else if(IsTrue(liStatus, 4))
		   {
				if(IsTrue(liStatus, 64))
				{
					licenseCheck+="Expired :"+liMessage;
					valid=false;
				}
				else
				{
					licenseCheck+="Demo Key :"+liMessage;
					valid=true;
				}
		   }
		   else if(IsTrue(liStatus, 2))
		   {
			licenseCheck+="Permanent License "+sLic;
			valid=true;
		   }
		   return valid;
	   }

		/// <summary>
		/// Appends the time, the request URL, the message and a blank line to logs/tslog.txt under
		/// appDir. Any write failure is ignored.
		/// </summary>
		public void writeToTSLog(string s)
		{

		    string sFile=appDir + "/logs/tslog.txt";
					
		    try
		    {
		        StreamWriter myPFile = new System.IO.StreamWriter(sFile, true);
		        if (myPFile != null)
		        {
		            myPFile.WriteLine(System.DateTime.Now + ":" + HttpContext.Current.Request.RawUrl);
		            myPFile.WriteLine(s);
		            myPFile.WriteLine();
		            myPFile.Flush();
		            myPFile.Close();
		        }
		    }
		    catch (Exception ex){}
		}


		/// <summary>
		/// Writes the same log entry but lets exceptions reach the caller, and returns the log path
		/// so the caller can report where it tried to write.
		/// </summary>
		public string writeToTSLogTest(string s)
		{

            string sFile = appDir + "/logs/tslog.txt";

			StreamWriter myPFile = new System.IO.StreamWriter(sFile,true);
			if (myPFile != null)
			{
				myPFile.WriteLine(System.DateTime.Now + ":"+HttpContext.Current.Request.RawUrl );
				myPFile.WriteLine(s);
				myPFile.WriteLine();
				myPFile.Flush();
				myPFile.Close();
			}
			return sFile;
		}

		/// <summary>
		/// One stamp definition read from the stamps file; field names match the file's keys.
		/// </summary>
		public class afStamp
		{
			public string afsName;
			public int afsStartPage;
			public int afsEndPage;
			public int afsPageIncrement;
			public string afsFont;
			public int afsFontSize;
			public int afsTextMode;
			public int afsWeight;
			public string afsText;
			public string afsVpos;
			public string afsHpos;
			public string afsDiag;
			public int afsVmargin;
			public int afsHmargin;
			/// <summary>
			/// Defaults used for keys a block omits: start at page 1 with no end or increment,
			/// filled text (mode 2), weight 1, top-left, no diagonal and no margins.
			/// </summary>
			public afStamp()
			{
				this.afsName="";
				this.afsStartPage=1;
				this.afsEndPage=0;
				this.afsPageIncrement=0;
				this.afsFont="";
				this.afsFontSize=0;
				this.afsTextMode=2;
				this.afsWeight=1;
				this.afsText="";
				this.afsVpos="TOP";
				this.afsHpos="LEFT";
				this.afsDiag="NONE";
				this.afsVmargin=0;
				this.afsHmargin=0;
			}
		}

	}// MAIN CLASS

}
