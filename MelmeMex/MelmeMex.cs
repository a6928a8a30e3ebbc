using System;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
namespace MelmeMex {
public class MelmeMex {
	public MelmeMex() {
	}
	//redact image based on filename, annotation and archivefile
	public string redactTIFFFile(string doc, string an, string archiveFile) {

		FileStream fs = new FileStream(archiveFile, FileMode.Open, FileAccess.Read);
		FileStream fl = new FileStream(doc, FileMode.Create, FileAccess.Write);
		int intFrameCount, intFrame;
		Image imgFull = null;

		imgFull = Image.FromStream(fs);
		System.Drawing.Imaging.FrameDimension frameDimension = new System.Drawing.Imaging.FrameDimension(imgFull.FrameDimensionsList[0]);
		intFrameCount = imgFull.GetFrameCount(frameDimension);
		imgFull.SelectActiveFrame(frameDimension, 0);



		Graphics g;
		System.Drawing.Imaging.ImageCodecInfo imageCodecInfo;
		System.Drawing.Imaging.Encoder encoder;
		System.Drawing.Imaging.EncoderParameter encoderParameter;
		System.Drawing.Imaging.EncoderParameters encoderParameters;
		// We need the correct MIME type as a string to use with the GetImageEncoders proc
		System.Drawing.Imaging.ImageCodecInfo[] encoders;
		encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
		// Find the Tiff encoder
		int i;
		// Stops at the first TIFF encoder; the loop has no bound, so it throws if none is
		// installed.
		for (i = 0; encoders[i].MimeType != "image/tiff";)
			i++;

		Rectangle r = new Rectangle(0, 0, imgFull.Width, imgFull.Height);
		Bitmap b = new Bitmap(imgFull.Width, imgFull.Height);
		g = Graphics.FromImage(b);
		g.DrawImage(imgFull, r, 0, 0, imgFull.Width, imgFull.Height, GraphicsUnit.Pixel);
		// The drawn copy is set to the source DPI so boxes and page size match the scan.
		b.SetResolution(imgFull.HorizontalResolution, imgFull.VerticalResolution);

		//redact first page	
		renderRedact(g, imgFull.Height, imgFull.Width, 0, an);

		imageCodecInfo = GetEncoderInfo("image/tiff");
		// set up the save parameters
		encoder = System.Drawing.Imaging.Encoder.SaveFlag;

		encoderParameters = new EncoderParameters(2);
		encoderParameter = new EncoderParameter(encoder, (long)EncoderValue.MultiFrame);
		//save the first page
		encoderParameters.Param[0] = encoderParameter;
		// Bilevel sources are saved with CCITT group 4, which needs a 1bpp bitmap, so those pages
		// go through reduceTo1Bit first; other formats keep the 32bpp copy and LZW.
		if (imgFull.PixelFormat == PixelFormat.Format1bppIndexed) {
			encoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
		}
		else {
			encoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionLZW);
		}
		
   		
		System.Drawing.Bitmap clone = new System.Drawing.Bitmap(imgFull.Width, imgFull.Height, PixelFormat.Format1bppIndexed);
		if (imgFull.PixelFormat == PixelFormat.Format1bppIndexed) {
			
			reduceTo1Bit(b,clone);
			clone.SetResolution(imgFull.HorizontalResolution,imgFull.VerticalResolution);
			clone.Save(fl, imageCodecInfo, encoderParameters);
			

		}
		else {
			b.SetResolution(imgFull.HorizontalResolution, imgFull.VerticalResolution);
			b.Save(fl, imageCodecInfo, encoderParameters);

		}
		// the bitmap that started the save takes every further page and the flush
		Bitmap first = imgFull.PixelFormat == PixelFormat.Format1bppIndexed ? clone : b;


		//set up to save additional frames
		encoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
		Bitmap redacted1bit = null;
		Bitmap redacted = null;
		if (intFrameCount > 1) {
			for (intFrame = 1; intFrame < intFrameCount; intFrame++) {
				imgFull.SelectActiveFrame(frameDimension, intFrame);
				// Pixel format is checked per frame: a 1bpp page is reduced to 1 bit again, any
				// other page is redrawn; each is added to first, whatever its format.
				if (imgFull.PixelFormat == PixelFormat.Format1bppIndexed) {
					if (hasRedact(intFrame, an)) {
						r = new Rectangle(0, 0, imgFull.Width, imgFull.Height);
						b = new Bitmap(imgFull.Width, imgFull.Height);
						g = Graphics.FromImage(b);
						g.DrawImage(imgFull, r, 0, 0, imgFull.Width, imgFull.Height, GraphicsUnit.Pixel);
						renderRedact(g, imgFull.Height, imgFull.Width, intFrame, an);
						redacted1bit = new Bitmap(imgFull.Width, imgFull.Height, PixelFormat.Format1bppIndexed);
						reduceTo1Bit(b,redacted1bit);
						redacted1bit.SetResolution(imgFull.HorizontalResolution, imgFull.VerticalResolution);
						first.SaveAdd(redacted1bit, encoderParameters);
						
					}
					else {
						// Unredacted bilevel pages are added straight from the source frame with
						// no redraw.
						first.SaveAdd(imgFull, encoderParameters);

					}
				}
				else {
					r = new Rectangle(0, 0, imgFull.Width, imgFull.Height);
					redacted = new Bitmap(imgFull.Width, imgFull.Height);
					g = Graphics.FromImage(redacted);
					g.DrawImage(imgFull, r, 0, 0, imgFull.Width, imgFull.Height, GraphicsUnit.Pixel);
					renderRedact(g, imgFull.Height, imgFull.Width, intFrame, an);
					// SaveAdd goes to the bitmap that started the multi-frame save, not to the
					// page being added.
					first.SaveAdd(redacted, encoderParameters);
				}
			}
		}
		// close the Image file after the last frame was added
		encoderParameter = new EncoderParameter(encoder, (long)EncoderValue.Flush);
		encoderParameters.Param[0] = encoderParameter;


		first.SaveAdd(encoderParameters);
		imgFull.Dispose();	
		b.Dispose();
		if (redacted1bit != null) {
			redacted1bit.Dispose();
		}
		if (redacted != null) {
			redacted.Dispose();
		}

		fs.Close();
		fl.Close();
		return doc;
	}
	//is there a redact associated with the file
	public bool checkRedact(string an) {
		if (!File.Exists(an)) {

			return false;
		}

		XmlTextReader textReader = new XmlTextReader(an);
		textReader.XmlResolver = null;
		// Read until end of file
		while (textReader.Read()) {
			XmlNodeType nType = textReader.NodeType;
			// if node type is an element
			if (nType == XmlNodeType.Element) {
				// Any jso element whose text starts with "red", on any page, marks the whole
				// document.
				if (textReader.Name == "jso") { //doing sticy/redact on this annotation page
					textReader.Read();
					if (textReader.Value.StartsWith("red")) {
						//return value
						textReader.Close();
						return true;
					}
				}
			}
		}
		textReader.Close();
		return false;

	}
	// draw redact rectangles
	public void doRedact(Graphics g, int Height, int Width, float x1, float y1, float x2, float y2) {
		System.Drawing.SolidBrush solidBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
		float Y = 0;
		float TY = 0;
		float X = 0;
		float TX = 0;
		X = x1 * Width;
		// Annotation y runs bottom-up (0 at the page foot), so it is flipped to GDI+ top-down
		// pixels; with Height 1000 and y1 0.8, the box top lands at row 200.
		Y = (1 - y1) * Height;
		// Width and height come from the flipped corners, so y2 must be below y1 and x2 above x1
		// for a positive size; a reversed pair gives a negative size and nothing is filled.
		TY = ((1 - y2) * Height) - ((1 - y1) * Height);
		TX = (x2 * Width) - (x1 * Width);
		g.FillRectangle(solidBrush, X, Y, TX, TY);
	}
	// parse the redact annototations and render
	public void renderRedact(Graphics g, int Height, int Width, int pageNumber, string an) {
		// Frames are zero-based but the XML page attribute is one-based, so frame 0 matches
		// page="1".
		pageNumber++;
		Boolean render = false;
		string coord = "";
		string[] values;
		if (!File.Exists(an)) {

			return;
		}

		XmlTextReader textReader = new XmlTextReader(an);
		textReader.XmlResolver = null;
		// Read until end of file
		string nodeName;
		while (textReader.Read()) {
			XmlNodeType nType = textReader.NodeType;
			// if node type is an element
			if (nType == XmlNodeType.Element) {
				if (textReader.Name == "annot_page") {
					// Every new annot_page resets the flag, so pdf_params and jso only count while
					// inside the matching page.
					render = false;
					nodeName = textReader.GetAttribute("page");

					//need to make sure this is a match
					if (nodeName == pageNumber.ToString()) {
						render = true;
						// from here an only builds a trace string; the reader already has the file.
						an = an + "\nPage " + nodeName;

					}
				}
				else {
					if (render == true && textReader.Name == "pdf_params") { //doing sticy/redact on this annotation page
						textReader.Read();
						coord = textReader.Value;
					}
					if (render == true && textReader.Name == "jso") { //doing sticy/redact on this annotation page
						textReader.Read();
						// the check matches any text starting with "red", however short the text.
						if (textReader.Value.StartsWith("red")) {
							an = an + "\nRedact " + coord;
							// pdf_params must hold at least four space-separated numbers, x1 y1 x2
							// y2 as fractions of the page; Convert.ToSingle uses the current
							// culture's decimal separator.
							values = coord.Split(' ');
							an = an + "\n" + values[0];
							an = an + "\n" + values[1];
							an = an + "\n" + values[2];
							an = an + "\n" + values[3];
							doRedact(g, Height, Width, Convert.ToSingle(values[0]), Convert.ToSingle(values[1]), Convert.ToSingle(values[2]), Convert.ToSingle(values[3]));
						}
					}


				}
			}
		}
		textReader.Close();
	}
	//is there a redact on the current page
	public bool hasRedact(int pageNumber, string an) {
		pageNumber++;
		string nodeName;
		if (!File.Exists(an)) {

			return false;
		}
		XmlTextReader textReader = new XmlTextReader(an);
		textReader.XmlResolver = null;
		// Read until end of file
		Boolean render = false;
		while (textReader.Read()) {
			XmlNodeType nType = textReader.NodeType;
			// if node type is an element
			if (nType == XmlNodeType.Element) {
				if (textReader.Name == "annot_page") {
					render = false;
					nodeName = textReader.GetAttribute("page");

					//need to make sure this is a match
					if (nodeName == pageNumber.ToString()) {
						render = true;
						an = an + "\nPage " + nodeName;

					}
				}
				else {

					// Any jso on the page counts here, even one that is not a redaction, so a page
					// may be redrawn with no box added.
					if (render == true && textReader.Name == "jso") { //doing sticy/redact on this annotation page
						textReader.Close();
						return true;
					}
				}
			}
		}
		textReader.Close();
		return false;
	}
	private static ImageCodecInfo GetEncoderInfo(string mimeType) {
		int j;
		ImageCodecInfo[] encoders;
		encoders = ImageCodecInfo.GetImageEncoders();
		for (j = 0; j < encoders.Length; j++) {
			if (encoders[j].MimeType == mimeType) {
				return encoders[j];
			}
		}
		return null;
	}
	public void reduceTo1Bit(Bitmap s, Bitmap d) {
		//s is a color bitmap and we are reducing it to 1 bit
		
		BitmapData sbmd = s.LockBits(new Rectangle(0, 0, s.Width, s.Height), ImageLockMode.ReadOnly, s.PixelFormat);
		BitmapData dbmd = d.LockBits(new Rectangle(0, 0, d.Width, d.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);

 
			int x;
			for (int y = 0; y < s.Height; y++) {
				for (x = 0; x < s.Width; x++) {
					// Assumes 4 bytes per pixel with blue, green, red order; the source is a
					// default new Bitmap, 32bpp ARGB, so alpha at offset 3 is skipped. Example:
					// x=10 on row 2 with stride 4000 reads bytes 8040 to 8042.
					int pixelPos = (y * sbmd.Stride) + (x * 4);
					System.Drawing.Color sPixel = System.Drawing.Color.FromArgb(
					System.Runtime.InteropServices.Marshal.ReadByte(sbmd.Scan0, pixelPos + 2),
					System.Runtime.InteropServices.Marshal.ReadByte(sbmd.Scan0, pixelPos + 1), 
					System.Runtime.InteropServices.Marshal.ReadByte(sbmd.Scan0, pixelPos));
					float bright = sPixel.GetBrightness();
					// Only pixels brighter than half become set bits; the rest stay at the cleared
					// default, so black boxes survive the reduction.
					if (bright > .50) {
						SetIndexedPixel(x, y, dbmd, true);
					}
				}
			}
		
		d.UnlockBits(dbmd);
		s.UnlockBits(sbmd);
	}
	protected void SetIndexedPixel(int x, int y, BitmapData bmd, bool pixel) {
		// Each byte packs 8 pixels, most significant bit first; x=13 sits in byte 1 of the row
		// under mask 0x04.
		int index = y * bmd.Stride + (x >> 3);
		byte p = System.Runtime.InteropServices.Marshal.ReadByte(bmd.Scan0, index);
		byte mask = (byte)(0x80 >> (x & 0x7));

		if (pixel)
			p |= mask;
		else
			p &= (byte)(mask ^ 0xff);
		
		System.Runtime.InteropServices.Marshal.WriteByte(bmd.Scan0, index, p);
	}
}
}
