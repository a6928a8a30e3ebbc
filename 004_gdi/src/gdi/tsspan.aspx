<%@ Page Language="C#" AutoEventWireup="false" ValidateRequest="false" Inherits="gdi.tsspan" %><%
	if (!String.IsNullOrEmpty(Request["red_tiff"]))
		burnRedaction(Request["red_tiff"], Request["red_ann"], Request["red_arch"] ?? "");
	else if (Request.Form["an_save"] != null)
		saveAnnotationsToFile();
	else
		loadAnnotationsFromFile();
%>