<%@ Page Language="C#" AutoEventWireup="false" Inherits="TiffServer.Pages.TiffPdfPage" %><%
	string doc = Request["FN"];
	string ext = System.IO.Path.GetExtension(doc ?? "").ToLower();
	if (Request["DB"] != null)
	{
		string where = " FROM ts_docs WHERE id=" + int.Parse(Request["DB"]);
		createPDFFromDB(System.Configuration.ConfigurationManager.ConnectionStrings["tsdb"].ConnectionString,
			"SELECT image" + where, "SELECT annotations" + where);
	}
	else if (Request["VD"] != null)
		createPDFFromVDoc(Request["AN"]);
	else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || System.IO.Directory.Exists(doc))
		createPDFFromNTI(doc, Request["AN"], "");
	else if ((string)Session["ts_net_backend"] == "CUSTOM")
		createPDFFromCustomStream(doc, Request["AN"], "");
	else
		createPDFFromFile(doc, Request["AN"], "");
%>