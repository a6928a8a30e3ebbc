<%@ Page Language="C#" AutoEventWireup="false" ValidateRequest="false" Inherits="gdi.tsspan" %><%
	if (!String.IsNullOrEmpty(Request["red_tiff"]))
		burnRedaction(ValteVel.ValteVel.docPath(Request["red_tiff"]), ValteVel.ValteVel.docPath(Request["red_ann"]),
			ValteVel.ValteVel.docPath(Request["red_arch"] ?? ""));
	else if (Request["DB"] != null)
	{
		string db = System.Configuration.ConfigurationManager.ConnectionStrings["tsdb"].ConnectionString;
		int id = int.Parse(Request["FN"]);
		string where = "WHERE id=" + id;
		if (Request.Form["an_save"] != null)
			saveAnnotationsToDB(db, "SELECT id FROM ts_docs " + where, "INSERT INTO ts_docs (id) VALUES (" + id + ")",
				"UPDATE ts_docs SET annotations", where);
		else
			loadAnnotationsFromDB(db, "SELECT annotations FROM ts_docs " + where);
	}
	else if (Request.Form["an_save"] != null)
		saveAnnotationsToFile();
	else
		loadAnnotationsFromFile();
%>