<%@ Application Inherits="gdi.Global" %>
