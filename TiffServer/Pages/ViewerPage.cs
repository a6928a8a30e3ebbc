/*
 * Serves document page images and page counts for a viewer, picking the file from request
 * parameters and handing rendering to a ValteVel instance that Page_Load creates, so every public
 * method needs Load to have run first. loadImageUsingVDoc reads an XML list of files from the
 * session or a file, loadImageFromFile takes FN as a file or folder, and loadImageFromDB passes a
 * connection string and query through. Each copies the WI, HI, RO, IN, SN and SV parameters onto
 * the instance, then returns a stamp (SS), a page count (PC=Y) or an image. Response.End marks
 * each finished reply, so nothing after it runs.
 */
using System;
using System.Collections;
using System.Web;
using System.IO; 
using System.Web.Security;
using System.Xml;
using System.Xml.XPath;
using ValteVel;
using SolraTro;

namespace TiffServer.Pages
{
	public class ViewerPage : System.Web.UI.Page
	{
		/// <summary>
		/// Set from the trace argument of loadImageUsingVDoc and checked before every writeToTSLog
		/// call; it stays false in the other methods unless that method ran first on the same page.
		/// </summary>
		private bool debug=false;
		/// <summary>
		/// Created fresh in Page_Load for each request; the methods set its page and display
		/// properties and then call its render methods, which read those properties.
		/// </summary>
		private ValteVel.ValteVel t;
				
		private void Page_Load(object sender, System.EventArgs e)
		{	
			t=new ValteVel.ValteVel();
		}

		/// <summary>
		/// Runs the instance's license check and returns the licenseCheck text it leaves behind, so
		/// the check must run before the property is read.
		/// </summary>
		public String feValidateLicense()
		{
			t.ValidateLicense();
			return t.licenseCheck;
		}

		public String feTestLogWrite()
		{
			return (t.writeToTSLogTest("Log Write Test"));
		}
		
		/// <summary>
		/// trace turns on logging for this request; checkCompression false skips reading the file's
		/// compression and uses the default 4, which sends it to the first rendering branch.
		/// </summary>
		public void loadImageUsingVDoc(bool trace, bool checkCompression)
		{	
			debug=trace;
			
			if(debug == true)
				t.writeToTSLog("loadImageUsingVDoc:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);

			int pageNumber=0;
			int fileCount=0;
			ArrayList aFileNames=new ArrayList();
			XmlTextReader xmlr=null;
			// FN names the XML list file when VD is not "session"; vdocType stays "file" when the
			// XML has no ts_vdoc_type element.
			String sPrmFileName=Request["FN"];
			String vdocType="file";
			String imgFileName="";
			
			String sessionXML="";
			int FileNumber=0;
			
			try
			{
				if (Session["AT_VDOC"] != null)
				{
					sessionXML = Session["AT_VDOC"].ToString();
				}
				// With VD=session the list comes from the AT_VDOC session string, parsed as an
				// element fragment; otherwise it comes from the file that docPath maps FN to.
				if (Request["VD"] == "session")
				{
					xmlr = new XmlTextReader(sessionXML, XmlNodeType.Element , null);
				}
				else
				{
					FileStream fs = new FileStream(ValteVel.ValteVel.docPath(sPrmFileName), FileMode.Open);
					xmlr = new XmlTextReader(fs);
				}
				// A null resolver keeps the reader from fetching DTDs or external entities
				// referenced by the XML.
				xmlr.XmlResolver=null;

				while(xmlr.Read()) 
				{
					if (xmlr.NodeType == XmlNodeType.Element)
					{
						// ReadString consumes the element's text. Each ts_vdoc_url is mapped
						// through Server.MapPath and each ts_vdoc_path through docPath; inserting
						// at fileCount appends, so aFileNames keeps document order.
						if(xmlr.Name.Equals("ts_vdoc_type")) 
						{
							vdocType=xmlr.ReadString();
						}
						else
						if(xmlr.Name.Equals("ts_vdoc_url")) 
						{
							aFileNames.Insert(fileCount,Server.MapPath(xmlr.ReadString()));
							fileCount++;
						}
						if(xmlr.Name.Equals("ts_vdoc_path")) 
						{
							aFileNames.Insert(fileCount,ValteVel.ValteVel.docPath(xmlr.ReadString()));
							fileCount++;
						}
					}
				}
			}
			catch(System.Exception exception)
			{
				// Any read or parse failure renders a 1001 message carrying the session XML and
				// ends the request; the finally block still closes the reader.
				if(debug == true)
					t.writeToTSLog("renderMessage:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID+":ERROR="+exception.Message);
				t.renderMessage("1001:"+exception.Message+" SessionXML='"+sessionXML+"'.  File number= "+FileNumber);
				Response.End();
			}
			finally
			{
				if (xmlr != null)
					xmlr.Close();    
			}			
 			// In multifile mode each list entry is one page, so a list of 3 entries answers PC=Y
 			// with "afPageCount=3;isJPEGTIFF=0;".
 			if(vdocType=="multifile")
 			{
 				if(Request["PC"]=="Y")
 				{
					System.Web.HttpContext.Current.Response.ContentType="text/html";
					System.Web.HttpContext.Current.Response.Write("afPageCount="+fileCount+";isJPEGTIFF=0;");
					if(debug == true)
						t.writeToTSLog("complete:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);
					Response.End();
 				}
 
 				try
 				{
					// PN is 1-based: PN=2 selects aFileNames[1], while a missing or non-numeric PN
					// leaves FileNumber at 0, the first entry.
					FileNumber=int.Parse(Request["PN"])-1;
				}
				catch
				{
				}
				try
				{
					// Each entry is shown as its own page 1, while logicalPageNumber carries the
					// page number the viewer asked for.
					t.pageNumber="1";
					imgFileName=aFileNames[FileNumber].ToString();
					t.logicalPageNumber=(FileNumber+1).ToString();
				}
				catch(System.Exception exception)
				{
					// An index outside the list lands here; no Response.End follows, so processing
					// continues with imgFileName still empty.
					t.renderMessage("1001:"+exception.Message+" SessionXML='"+sessionXML+"'.  File number= "+FileNumber);
				}
 			}
			else
			if(vdocType=="directory")
			{
				// In directory mode the first list entry is a folder whose files are the pages,
				// sorted by ordinal name comparison, so "B.tif" comes before "a.tif".
				DirectoryInfo di=new DirectoryInfo(aFileNames[FileNumber].ToString());
				FileInfo[] fileNames=di.GetFiles();
				Array.Sort(fileNames,delegate(FileInfo x,FileInfo y){return String.CompareOrdinal(x.Name,y.Name);});
				try
				{
					// PN=3 gives index 2, the third sorted file; a PN that does not parse keeps
					// index 0.
					pageNumber=int.Parse(Request["PN"])-1;
				}
				catch
				{
				}
 				if(Request["PC"]=="Y")
 				{
					Response.ContentType="text/html";
					System.Web.HttpContext.Current.Response.Write("afPageCount="+fileNames.Length+";isJPEGTIFF=0;");
					
					if(debug == true)
						t.writeToTSLog("complete:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);
					System.Web.HttpContext.Current.Response.End();
 				}
 				else
 				{
					imgFileName=fileNames[pageNumber].FullName;
					t.pageNumber="1";
					t.logicalPageNumber=(pageNumber+1).ToString();
 				}
			}
			else
			if(vdocType=="file")
			{
				// In file mode the first entry is the document and PN is passed through as text; a
				// missing or empty PN becomes page "1", but logicalPageNumber keeps the original
				// value because it was copied first.
				try
				{
					imgFileName=aFileNames[FileNumber].ToString();
 					t.pageNumber=Request["PN"];
 					t.logicalPageNumber=t.pageNumber;
 					if(t.pageNumber=="" || t.pageNumber==null)
 						t.pageNumber="1";
				}
				catch(System.Exception exception)
				{
					t.renderMessage("1001:"+exception.Message+" SessionXML='"+sessionXML+"'.  File number= "+FileNumber);
				}
			}

			// Parameters absent from the request are copied as null.
			t.imageWidth=Request["WI"];
			t.imageHeight=Request["HI"];
			t.imageRotation=Request["RO"];
			t.imageInvert=Request["IN"];
 
			t.stampName=Request["SN"];
			t.stampValue=Request["SV"];
 			// SS becomes a negative index: SS=0 gives -1 and SS=2 gives -3. If SS does not parse,
 			// pageNumber keeps whatever the directory branch or its initial 0 left.
 			if(Request["SS"]!=null)
 			{
				try
				{
					pageNumber=-int.Parse(Request["SS"])-1;
				}
				catch
				{
				}
				t.renderSSFromFile(pageNumber,imgFileName);
				Response.End();
 			}

			// Only file mode or an unrecognised type reaches this with PC=Y, since the multifile
			// and directory branches already ended the request; the count then comes from the
			// image file itself.
			if(Request["PC"]=="Y")
			{
				t.renderPCFromFile(imgFileName);
				Response.End();
			}
							
			try
			{
				// 4 is used when checkCompression is false, so the file is not opened for this
				// check.
				int comp=4;
				if(checkCompression)
				{
					if(debug == true)
						t.writeToTSLog("getCompression:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID+":TDOC="+imgFileName);

					comp=ValteVel.ValteVel.getCompression(imgFileName);
				}
				
				// Values below 6, and the values 6, 7 and 32773, are handled alike: backend "ALL"
				// selects renderImageVic and anything else renderImageGDI; every other value gets
				// a 1004 message naming the value.
				if(comp<6)
				{
					// A missing ts_net_backend session value throws here and is reported through
					// the 1002 catch below.
					if(Session["ts_net_backend"].ToString()!="ALL")
					{
						if(debug == true)
							t.writeToTSLog("renderImageGDI:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);						
						t.renderImageGDI(imgFileName);
					}
					else
						t.renderImageVic(imgFileName);
				}
				else if(comp==6 || comp==7 || comp==32773)
				{
					if(Session["ts_net_backend"].ToString()!="ALL")
					{
						if(debug == true)
							t.writeToTSLog("renderImageGDI:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);						
						t.renderImageGDI(imgFileName);
					}
					else
						t.renderImageVic(imgFileName);
				}
				else
				{
					t.renderMessage("1004/248: Unsupported Compression Type("+comp+") - "+imgFileName);
				}
			}
			catch(System.Exception rie)
			{
				// Rendering failures are reported with the full exception text, then the request
				// ends.
				if(debug == true)
					t.writeToTSLog("renderMessage:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID+":ERROR="+rie.ToString());
				t.renderMessage("1002:"+rie.ToString());
				Response.End();
			}
			
			if(debug == true)
				t.writeToTSLog("complete:ID="+Request.ServerVariables["AUTH_USER"]+":SID="+Session.SessionID);
		}

		/// <summary>
		/// Sends the whole file named by FN as the response body, with bytes from
		/// SolraTro.GetStream and the content type SolraTro derives from the extension; with the
		/// CUSTOM backend the existence check is skipped.
		/// </summary>
		public void decryptDoc()
		{
			String fileName=ValteVel.ValteVel.docPath(Request["FN"].ToString());
			FileInfo fi=new FileInfo(fileName);
 			if ((string)HttpContext.Current.Session["ts_net_backend"] != "CUSTOM" && !fi.Exists)
 			{
 				t.renderMessage("1003(227):"+fileName+" does not exist.");
 				Response.End();
 			}
			// Clear drops anything already buffered so only the file bytes are sent.
			Response.Clear();
			Response.AddHeader("Content-type", SolraTro.SolraTro.ContentType(fi.Extension));
			System.IO.MemoryStream ms=SolraTro.SolraTro.GetStream(fileName);
			Response.BinaryWrite(ms.ToArray());		
		}
		
		/// <summary>
		/// True when the text after the last dot is png, jpg or jpeg in any case ("A.JPG" matches),
		/// or when the text after the first dot is "png.enc" ("page.png.enc" matches). A name with
		/// no dot is compared whole, since IndexOf returns -1 and the substring starts at 0.
		/// </summary>
		private bool isNonTIFFImage(String file)
		{
			String fileTypes="png,jpg,jpeg";
			String fileExt=file.Substring(file.LastIndexOf(".")+1);
			if(Array.IndexOf(fileTypes.Split(','),fileExt.ToLower()) >=0)
				return true;
			fileTypes="png.enc";
			fileExt=file.Substring(file.IndexOf(".")+1);
			if(fileTypes==fileExt.ToLower())
				return true;
			return false;
		}			
		
		/// <summary>
		/// FN is mapped through docPath to a file or folder. The CUSTOM backend skips the
		/// filesystem checks and treats FN as a single document; a missing path answers PC=Y with a
		/// count of 0 or renders a 1003 message, then ends the request.
		/// </summary>
		public void loadImageFromFile()
		{
			int fileNo=0;
			String imgFileName="";
			
			if(Request["FN"]!=null)
				imgFileName=ValteVel.ValteVel.docPath(Request["FN"]);
			bool useVDoc=false;
 			if ((string)HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
 			{
 				useVDoc=true;
 			}
 			else
 			if(!File.Exists(imgFileName) && !Directory.Exists(imgFileName))
 			{
 				if(Request["PC"]=="Y")
 				{
					Response.ContentType="text/html";
					HttpContext.Current.Response.Write("afPageCount=0;isJPEGTIFF=0;");
 				}
 				else
 					t.renderMessage("1003(281):"+imgFileName+" does not exist.");
 				Response.End();
 			}
			else
			if(File.Exists(imgFileName))
			{
				useVDoc=true;
			}
			else
			{
				// A folder's files are pages in ordinal name order, with .xml and .txt files not
				// counted as pages.
				DirectoryInfo di=new DirectoryInfo(imgFileName);
				FileInfo[] fileNames=di.GetFiles();
				Array.Sort(fileNames,delegate(FileInfo x,FileInfo y){return String.CompareOrdinal(x.Name,y.Name);});
				FileInfo[] xmlFiles=di.GetFiles("*.xml");
				FileInfo[] txtFiles=di.GetFiles("*.txt");
				try
				{
					fileNo=int.Parse(Request["PN"])-1;
				}
				catch
				{
				}
 				if(Request["PC"]=="Y")
 				{
					Response.ContentType="text/html";
					// Example: 5 files of which one is .xml and one is .txt give afPageCount=3;
					// isPNG=1 is added when the first sorted file passes isNonTIFFImage.
					HttpContext.Current.Response.Write("afPageCount="+(fileNames.Length-xmlFiles.Length-txtFiles.Length)+";isJPEGTIFF=0;");
					if(fileNames.Length>0 && isNonTIFFImage(fileNames[0].FullName))
						HttpContext.Current.Response.Write("isPNG=1;");
					Response.End();
 				}
 				else
 				{
					// fileIndexes maps page index to position in fileNames: files a.tif, b.xml and
					// c.tif give [0, 2], so PN=2 (fileNo 1) selects c.tif. Resize trims the unused
					// tail.
					int fileCount=0;
					int[] fileIndexes=new int[fileNames.Length];
					for(int i=0;i<fileNames.Length;i++)
						if(fileNames[i].Extension!=".txt" && fileNames[i].Extension!=".xml")
						{
							fileIndexes[fileCount]=i;
							fileCount++;
						}
					Array.Resize(ref fileIndexes,fileCount);
					imgFileName=fileNames[fileIndexes[fileNo]].FullName;
 				}
			}

			// fileName holds the raw FN value, not the mapped path.
			t.fileName=Request["FN"];
						
			// A single document opens at page PN (1 when PN does not parse); a folder page is its
			// file's page 1, with logicalPageNumber set to PN.
			if(useVDoc)
			{			
				fileNo=1;
				try
				{
					fileNo=int.Parse(Request["PN"]);
				}
				catch
				{
				}
				t.pageNumber=fileNo.ToString();
				t.logicalPageNumber=fileNo.ToString();
 				if(t.pageNumber=="" || t.pageNumber==null)
 					t.pageNumber="1";
			}
			else
			{
				fileNo=1;
				try
				{
					fileNo=int.Parse(Request["PN"]);
				}
				catch
				{
				}
 				t.pageNumber="1";
 				t.logicalPageNumber=fileNo.ToString();
			}
			t.imageWidth=Request["WI"];
			t.imageHeight=Request["HI"];
			t.imageRotation=Request["RO"];
			t.imageInvert=Request["IN"];
 
			t.stampName=Request["SN"];
			t.stampValue=Request["SV"];
 			if(Request["SS"]!=null)
 			{
				try
				{
					// SS=0 gives -1 here too; an SS that does not parse leaves fileNo at the page
					// number set just above.
					fileNo=-int.Parse(Request["SS"])-1;
				}
				catch
				{
				}
				t.renderSSFromFile(fileNo,imgFileName);
				Response.End();
 			}

			if(Request["PC"]=="Y")
			{
				t.renderPCFromFile(imgFileName);
				Response.End();
			}
			
			// debug is set only by loadImageUsingVDoc, so this logs only when that method ran
			// earlier on this page.
			if(debug == true)
				t.writeToTSLog("PN="+Request["PN"]+"/"+t.pageNumber+"/"+t.logicalPageNumber);
							
			try
			{
				int comp;
				// With the CUSTOM backend the file is not inspected and 4 is assumed, sending it
				// to the first branch.
				if((string)HttpContext.Current.Session["ts_net_backend"] == "CUSTOM")
					comp=4;
				else
					comp=ValteVel.ValteVel.getCompression(imgFileName);
				
				if(comp<6)
				{
					if(Session["ts_net_backend"].ToString()!="ALL")
						t.renderImageGDI(imgFileName);
					else
						t.renderImageVic(imgFileName);
				}
 				else if(comp==6 || comp==7 || comp==32773 || isNonTIFFImage(imgFileName))
 				{
					if(Session["ts_net_backend"].ToString()!="ALL")
						t.renderImageGDI(imgFileName);
					else
						t.renderImageVic(imgFileName);
 				}
				else
				{
					t.renderMessage("1004/469: Unsupported Compression Type("+comp+") - "+imgFileName);
				}

			}
			catch(System.Exception rie)
			{
				// The exception text is rendered without ending the request here; the Response.End
				// below ends it either way.
				t.renderMessage(rie.ToString());
			}
			t=null;
			Response.End();
		}

		/// <summary>
		/// Copies the display parameters, passes the connection string and query to the instance's
		/// loadImageFromDB, then returns a stamp (SS), a page count (PC=Y) or the image; PN goes
		/// through without defaulting and no file name is used.
		/// </summary>
		public void loadImageFromDB(String CString,String Query) 
		{
			int fileNo=0;
			 
			t.imageWidth=Request["WI"];
			t.imageHeight=Request["HI"];
			t.imageRotation=Request["RO"];
			t.imageInvert=Request["IN"];
 			t.pageNumber=Request["PN"];

			t.loadImageFromDB(CString,Query);
 			if(Request["SS"]!=null)
 			{
				try
				{
					fileNo=-int.Parse(Request["SS"])-1;
				}
				catch
				{
				}
				t.renderSS(fileNo,"");
				Response.End();
 			}

			if(Request["PC"]=="Y")
			{
				t.renderPC();
				Response.End();
				return;
			}
			else
				t.renderImage("");
		}

		#region Web Form Designer generated code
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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion
	}	
}
