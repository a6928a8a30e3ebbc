<%@ Page Language="C#" AutoEventWireup="false" Inherits="TiffServer.Pages.TiffPdfPage" %><%
	string doc = ValteVel.ValteVel.docPath(Request["FN"]);
	string an = ValteVel.ValteVel.docPath(Request["AN"]);
	string ext = System.IO.Path.GetExtension(doc ?? "").ToLower();
	if (Request["DB"] != null)
	{
		string where = " FROM ts_docs WHERE id=" + int.Parse(Request["DB"]);
		createPDFFromDB(System.Configuration.ConfigurationManager.ConnectionStrings["tsdb"].ConnectionString,
			"SELECT image" + where, "SELECT annotations" + where);
	}
	else if (Request["VD"] != null)
		createPDFFromVDoc(an);
	else if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || System.IO.Directory.Exists(doc))
		createPDFFromNTI(doc, an, "");
	else if ((string)Session["ts_net_backend"] == "CUSTOM")
		createPDFFromCustomStream(doc, an, "");
	else
		createPDFFromFile(doc, an, "");
%>