/*
 * Handles annotation and redaction requests for the viewer. Page_Load writes a hidden form that
 * posts back to tsspan.aspx with fields such as anfile and annots, which saveAnnotationsToFile
 * reads. Annotations are served from a URL, a path or a database query, and saved to a file or
 * database after the chunked annots, annots1, annots2 form fields are joined. When the session's
 * ts_net_backend is "CUSTOM", reading and saving go through SolraTro instead of direct file
 * access.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Xml.XPath;
using SolraTro;
using MelmeMex;
using System.Web.Security;
using System.Data.SqlClient;

namespace gdi
{
	public class tsspan : System.Web.UI.Page
	{			
		/// <summary>
		/// Accumulates the joined annots form fields during a save.
		/// </summary>
		private String annots;
			 
		/// <summary>
		/// Written on every load; FN starts empty and anfile defaults to anfile.xml.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{		
			String form=""; 
			form+="<FORM ID=anform METHOD=post  action=tsspan.aspx>";
			form+="<INPUT TYPE=HIDDEN NAME=anfile VALUE=anfile.xml ID=\"anfile\">";
			form+="<INPUT TYPE=HIDDEN NAME=FN VALUE= ID=\"FN\">";
			form+="<INPUT TYPE=HIDDEN NAME=annots ID=\"annots\">";
			form+="<INPUT TYPE=HIDDEN NAME=red_tiff ID=\"red_tiff\">";
			form+="<INPUT TYPE=HIDDEN NAME=red_ann ID=\"red_ann\">";
			form+="<INPUT TYPE=HIDDEN NAME=red_arch ID=\"red_arch\">";
			form+="<INPUT TYPE=HIDDEN NAME=an_save VALUE=an_save ID=\"an_save\"></FORM>"; 
			HttpContext.Current.Response.Write(form);
		}	

		/// <summary>
		/// Echoes the three inputs, copies red_tiff to a destination path, then calls
		/// redactTIFFFile with the source, red_ann and that destination.
		/// </summary>
		public void burnRedaction(String red_tiff,String red_ann,String red_arch)
		{
			try
			{
				HttpContext.Current.Response.Write("RED_TIFF=" +red_tiff+"<BR>");
				HttpContext.Current.Response.Write("RED_ANN="  +red_ann+"<BR>");
				HttpContext.Current.Response.Write("RED_ARCH=" +red_arch+"<BR>");	
				string fn;
				
				// An empty red_arch puts the copy in temp/<session ID> under the page's folder,
				// created on first use; otherwise it goes in red_arch. The name is the tick count
				// followed by the source file name, so ticks 1234 and red_tiff "x\a.tif" give
				// "1234a.tif", and runs at different times get different names.
				if(red_arch=="")
				{
					String realPath=HttpContext.Current.Server.MapPath(".");
					fn=realPath+"/temp/"+HttpContext.Current.Session.SessionID;
					if (!System.IO.Directory.Exists(fn))
					{
						System.IO.Directory.CreateDirectory(fn);
					}
					fn=fn+"/"+DateTime.Now.Ticks+System.IO.Path.GetFileName(red_tiff);
				}
				else
				{
					fn=red_arch+"\\"+DateTime.Now.Ticks+System.IO.Path.GetFileName(red_tiff);
				}
				
				// Overwrite is allowed, so an existing file with the same name is replaced.
				System.IO.File.Copy(red_tiff,fn,true);						
				MelmeMex.MelmeMex ar=new MelmeMex.MelmeMex();
				ar.redactTIFFFile(red_tiff,red_ann,fn);		
			}
			catch(System.Exception rie)
			{
				// Quotes, backslashes and line breaks are removed or replaced so the message stays
				// a valid one-line JavaScript string literal.
				HttpContext.Current.Response.Write("<SCRIPT>alert(\"An error occurred during redaction.  The Error is : "+rie.Message.Replace("\"","").Replace("\\","/").Replace("\n","").Replace("\r","")+"\")</SCRIPT>");
				Response.End();
			}
		}		

		/// <summary>
		/// an_url is checked first and an_path only when an_url is absent; with neither, nothing is
		/// written. A missing file yields an empty ts_annot document rather than an error.
		/// </summary>
		public void loadAnnotationsFromFile()
		{
			if(Request["an_url"]!=null)
			{
				if(File.Exists(Server.MapPath(Request["an_url"])))
				{
					// The CUSTOM backend returns XML from SolraTro.GetAnnotations; otherwise the
					// browser is redirected to the URL to fetch the file directly.
					if(Session["ts_net_backend"].ToString()=="CUSTOM")
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(SolraTro.SolraTro.GetAnnotations(Server.MapPath(Request["an_url"])));
					}
					else
						Response.Redirect(Request["an_url"]);
				}
				else
				{
					Response.Clear();
					Response.ContentType = "text/xml";
					Response.Write("<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n");
					Response.Write("<ts_annot>\n</ts_annot>");
				}
			}
			else
			if(Request["an_path"]!=null)
			{
				if(File.Exists(ValteVel.ValteVel.docPath(Request["an_path"])))
				{
					if(Session["ts_net_backend"].ToString()=="CUSTOM")
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.Write(SolraTro.SolraTro.GetAnnotations(Request["an_path"]));
					}
					else
					{
						Response.Clear();
						Response.ContentType = "text/xml";
						Response.WriteFile(Request["an_path"]);
					}
				}
				else
				{
					Response.Clear();
					Response.ContentType = "text/xml";
					Response.Write("<?xml version=\"1.0\" encoding=\"ISO8859-1\" ?>\n");
					Response.Write("<ts_annot>\n</ts_annot>");
				}
			}
		}
		
		/// <summary>
		/// Runs only when both FN and an_url are present, with the query supplied by the caller.
		/// The first column of the first row is the annotation XML; a NULL value or no row gives an
		/// empty ts_annot element, and the request ends afterwards.
		/// </summary>
		public void loadAnnotationsFromDB(String CString,String Query) 
		{	
			if(Request["FN"]==null)
			{
				return;
			}
			if(Request["an_url"]!=null)
			{
				SqlConnection conn = new System.Data.SqlClient.SqlConnection(CString);
				SqlCommand cmd = new System.Data.SqlClient.SqlCommand(Query, conn);
				conn.Open();
				SqlDataReader myReader = cmd.ExecuteReader();
				Response.Clear(); 
				Response.ContentType = "text/xml";
				if (myReader.Read()) 
				{
					if(!myReader.IsDBNull(0)) 
					{
						HttpContext.Current.Response.Write(myReader.GetString(0));
					}
					else
					{
						HttpContext.Current.Response.Write("<ts_annot></ts_annot>");
					}
				}
				else
				{
					HttpContext.Current.Response.Write("<ts_annot></ts_annot>");
				}
				myReader.Close();
				conn.Close();
 				Response.End();
			}
		}
		
		public void saveAnnotationsToDB(String CString,String Select,String Insert,String Update,String Where)
		{
			
			int i=0;
			annots=Request.Form["annots"];
			
			i++;	
			
			SqlConnection conn = new System.Data.SqlClient.SqlConnection(CString);
			conn.Open();
			SqlCommand cmd = new System.Data.SqlClient.SqlCommand(Select, conn);
			SqlDataReader myReader = cmd.ExecuteReader();
			// When Select returns no row, Insert creates one so the Update that follows has a row
			// to change.
			if (!myReader.Read()) 
			{
				myReader.Close();
				cmd = new System.Data.SqlClient.SqlCommand(Insert, conn);
				cmd.ExecuteNonQuery();
			}
			else
			{
				myReader.Close();
			}
			
			// Annotations arrive split across annots, annots1, annots2 and so on, read until the
			// first missing or empty field: annots="<a", annots1="b/>" and no annots2 give
			// "<ab/>".
			while(Request.Form["annots"+i]!=""&&Request.Form["annots"+i]!=null) 
			{
				annots+=Request.Form["annots"+i];
				i++;
			}
			// "=@annots " is appended directly to Update, so Update must end with the column being
			// set; the text goes in as a parameter value, while Where is appended as given.
			String Sql=Update+"=@annots "+Where;
			cmd = new SqlCommand(Sql, conn);
			cmd.Parameters.AddWithValue("@annots", annots);
			cmd.ExecuteNonQuery();	
			conn.Close(); 
			String msg="";
			// The saveAnnotationsMessage session value must be set; an empty value sends no alert.
			if(Session["saveAnnotationsMessage"].ToString()!="")
				msg="alert('"+Session["saveAnnotationsMessage"]+"');";
			HttpContext.Current.Response.Write("<SCRIPT>"+msg+"</SCRIPT>");
		}				

		/// <summary>
		/// Joins the chunked annots fields as saveAnnotationsToDB does, unescapes backslash
		/// sequences with Regex.Unescape (so "\n" becomes a newline), and writes the result to the
		/// file docPath maps anfile to.
		/// </summary>
		public void saveAnnotationsToFile()
		{
			int i=0;
			annots=Request.Form["annots"].ToString();
			
			i++;	
			while(Request.Form["annots"+i]!=""&&Request.Form["annots"+i]!=null) 
			{
				annots+=Request.Form["annots"+i];
				i++;
			}
			annots=Regex.Unescape(annots);
		
			String FN=ValteVel.ValteVel.docPath(Request["anfile"].ToString());
			String msg="";
			
			FileStream fs=null;
			
			// The CUSTOM backend hands the save to SolraTro, reports the result in an alert and
			// reloads tsspan.aspx.
			if(Session["ts_net_backend"].ToString()=="CUSTOM")
			{
				if (SolraTro.SolraTro.SaveAnnotations(FN, annots)==true)
				{
					if(Session["saveAnnotationsMessage"].ToString()!="")
						msg="alert('"+Session["saveAnnotationsMessage"]+"');";
					HttpContext.Current.Response.Write("<SCRIPT>"+msg+"location='tsspan.aspx';</SCRIPT>");
				}
				else
				{
					HttpContext.Current.Response.Write("<SCRIPT>alert('Could Not Save Annotations');location='tsspan.aspx';</SCRIPT>");
				}
				Response.End();
				return;
			}
		
			try
			{
				// OpenOrCreate creates the file when it is missing and tests write access; the
				// Truncate below needs an existing file.
				fs = new FileStream(FN,FileMode.OpenOrCreate,FileAccess.Write);
				fs.Close();
			}
			catch(System.Exception)
			{
				HttpContext.Current.Response.Write("<SCRIPT>alert('Error Opening "+HttpUtility.JavaScriptStringEncode(FN.Replace("\\","/"))+"');location='tsspan.aspx';</SCRIPT>");
				Response.End();
			}
		
			// Truncate empties the file so a shorter annotation set leaves no old text behind; the
			// text is written as windows-1252.
			fs = new FileStream(FN,FileMode.Truncate,FileAccess.Write);
			Encoding wrenc = Encoding.GetEncoding("windows-1252");
			StreamWriter strWr = new StreamWriter(fs, wrenc);
	
			strWr.Write(annots);
				
			strWr.Close();
			fs.Close();
				
			if(Session["saveAnnotationsMessage"].ToString()!="")
				msg="alert('"+Session["saveAnnotationsMessage"]+"');";
			HttpContext.Current.Response.Write("<SCRIPT>"+msg+"location='tsspan.aspx';</SCRIPT>");
			Response.End();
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
