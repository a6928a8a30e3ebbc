using System;

namespace gdi
{
	public partial class WebForm1
	{
		// Zone corners ZSX, ZSY, ZEX and ZEY capture a zone; otherwise the edits of FN are saved:
		// PG the pages (documents separated by ';', pages by ',', X for a deleted page) and
		// RT one rotation code 0-3 per page, in the same order.
		private void Page_Load(object sender, System.EventArgs e)
		{
			if (Request["ZSX"] != null && Request["ZSY"] != null && Request["ZEX"] != null && Request["ZEY"] != null)
			{
				doZone();
				return;
			}
			string[] MDPages = Request["PG"].Split(';');
			this.docCount = MDPages.Length - 1;
			doSave(ValteVel.ValteVel.docPath(Request["FN"]), Request["PG"].Replace(';', ',').Split(','), Request["RT"].Split(','), MDPages);
		}
	}
}
