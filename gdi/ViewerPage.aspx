<%@ Page Language="C#" AutoEventWireup="false" Inherits="TiffServer.Pages.ViewerPage" %><%
	if (Request["LC"] != null)
		Response.Write(feValidateLicense());
	else if (Request["LW"] != null)
		Response.Write(feTestLogWrite());
	else if (Request["DB"] != null)
		loadImageFromDB(System.Configuration.ConfigurationManager.ConnectionStrings["tsdb"].ConnectionString,
			"SELECT image FROM ts_docs WHERE id=" + int.Parse(Request["DB"]));
	else if (Request["DD"] != null)
		decryptDoc();
	else if (Request["VD"] != null)
		loadImageUsingVDoc(false, (string)Session["ts_net_backend"] != "CUSTOM");
	else
		loadImageFromFile();
%>