/*
 * Reads and writes files protected by a single-byte additive cipher. SampleCrypto.DecryptFile adds
 * a fixed key to every byte, and EncryptAnnot subtracts the same key, so each undoes the other
 * modulo 256. GetStream and GetAnnotations decrypt image and annotation files into memory.
 * SaveAnnotations and SaveEditedImages write them back encrypted, and give every page after the
 * first an underscore-numbered file name. writeToTSLog appends to a log file and records the
 * current request URL, so these helpers expect to run inside an HTTP request.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Text;
using System.Web;

namespace SolraTro {
  public class SolraTro {
    public SolraTro() {
    }
    public static MemoryStream GetStream(string TIFFFilePath) {
      SampleCrypto objSampleCrypto = new  SampleCrypto();

      // An empty password selects the key-adding decryption. The returned stream is positioned at
      // its end, so a reader must seek to 0 first.
      return objSampleCrypto.DecryptFile(TIFFFilePath, "");
    }
    public static string GetAnnotations(string AnFilePath)
    {
		// A null path and a missing file both return an empty annotation element instead of
		// raising an error.
		if (AnFilePath == null)
			return "<nots_annot></nots_annot>";

		FileInfo Fil;

		Fil = new FileInfo(AnFilePath);

		if (Fil.Exists) 
		{
			SampleCrypto objSampleCrypto;	
			MemoryStream objMemoryStream;
			Encoding windows1252;
	
			objSampleCrypto = new SampleCrypto();
		
			objMemoryStream = objSampleCrypto.DecryptFile(AnFilePath, "");

			windows1252 = Encoding.GetEncoding("windows-1252");

			// GetBuffer can be longer than the written data, so only Length bytes are decoded.
			string x = windows1252.GetString(objMemoryStream.GetBuffer(), 0, (int) objMemoryStream.Length);

			objMemoryStream.Close();

			return x;
		}
		return "<ts_annot></ts_annot>";
    }
    public static bool SaveAnnotations(string FilePath, string Annotations)
    {
      try 
	  {
        SolraTro.writeToTSLog(Annotations + ":-:" + FilePath);

		// An empty annotation string means the file is deleted. This counts as success even when
		// no file existed.
		if (Annotations == "")
		{
			FileInfo Fil;
			Fil = new FileInfo(FilePath);
			if(Fil.Exists) 
				Fil.Delete();
			return true;
		}

	    SampleCrypto objSampleCrypto = new SampleCrypto();
        FileStream objFileStream;
        StreamWriter objStreamWriter;
        Encoding windows1252 = Encoding.GetEncoding("windows-1252");
        
        objFileStream = new FileStream(FilePath, FileMode.Create, FileAccess.Write);
        objStreamWriter = new StreamWriter(objFileStream,windows1252);
        // Worked example: 'A' (0x41) is stored as 0x0C, and DecryptFile adds the key back to
        // restore 0x41.
        Annotations = windows1252.GetString(objSampleCrypto.EncryptAnnot(Annotations));
        objStreamWriter.Write(Annotations);
        objStreamWriter.Close();
        objFileStream.Close();
		return true;
      } catch(Exception exp) {	  
		// Failures are logged and written into the current HTTP response, which is then ended.
		// False is returned only if execution continues past that point.
		SolraTro.writeToTSLog(exp.ToString());
	    HttpContext.Current.Response.Write(exp.ToString());
	    HttpContext.Current.Response.End();
	  }
	  return false;
    }
	
	public static bool SetZonedImage(string sFilePath, MemoryStream msImageSection)
	{
		System.Drawing.Bitmap imgTemp = new System.Drawing.Bitmap(msImageSection);
		// Decodes the stream as any image format Bitmap supports and saves it as TIFF to a fixed
		// path. It always returns true.
		imgTemp.Save("c:/temp/y.tif", ImageFormat.Tiff);
		return true;	
	}

	public static void writeToTSLog(string s)
	{
		string filePath = "d:/dev/ts206/logs/tslog.txt";
		// Each entry is a timestamp with the request URL, then the message, then a blank line. Any
		// failure, including having no current request, is silently dropped.
		try 
		{
			StreamWriter sw = new StreamWriter(filePath, true); 
			if (sw!=null)
			{
				sw.WriteLine(System.DateTime.Now + ":" + HttpContext.Current.Request.RawUrl); 
				sw.WriteLine(s);
				sw.WriteLine(""); //Add an empty line
				sw.Flush();  
				sw.Close(); 
			}
		} 
		catch (Exception) 
			{
			// open fails
		}
	}

	public static string ContentType(string ext) {
		// Matching ignores case and expects the leading dot. Unknown extensions fall back to
		// text/html.
		switch (ext.ToLower()) {
		   case ".pdf":
				return "application/pdf";
			case ".ppt":
			  return "application/ms-powerpoint";
			case ".doc":
			  return "application/msword";
			case ".xls":
			  return "application/vnd.ms-excel";
		   default:
			  return "text/html";
		}
	}
	
	public static bool Lock(String TIFFFileName)
	{
		// The fixed file is overwritten on every call, so it holds only the most recent name.
		StreamWriter sw = new StreamWriter("d:/a.txt");
		sw.WriteLine(TIFFFileName);
		sw.Close();
		return true;
	}
	
	public static void UnLock(string TIFFFileName)
	{
		StreamWriter sw = new StreamWriter("d:/unlock.txt");
		sw.WriteLine(TIFFFileName);
		sw.Close();
	}
	
	public static void SaveEditedImages(string TIFFFileName,System.IO.MemoryStream[] TIFFStreams,string AnnotationFileName,string[] AnnotationStrings)
	{
		// Page 0 uses the given names. Page 2, for example, turns scan.tif into scan_2.tif and
		// doc_ann.xml into doc_2_ann.xml. So the names need a dot and an underscore, and
		// AnnotationStrings needs one entry per stream.
		for(int i=0;i<TIFFStreams.Length;i++)
		{
			System.IO.FileStream FileStr;
			if (i==0)
				FileStr = System.IO.File.Create(TIFFFileName);
			else
				FileStr = System.IO.File.Create(TIFFFileName.Substring(0, (TIFFFileName.LastIndexOf(".")))+ "_" + i + ".tif");
			// Save TIFFStreams[i] to FileStr
			System.IO.BinaryWriter Writer = new System.IO.BinaryWriter(FileStr);
			int Length = (int) TIFFStreams[i].Length;
			Byte[] buffer = TIFFStreams[i].GetBuffer();
			Byte key= 0x35;
			// The key is subtracted in place across the whole buffer, which changes the caller's
			// stream contents. Only Length bytes are then written.
			for (int j=0;j<buffer.Length;j++)
				buffer[j] = (Byte) (buffer[j]-key);
			Writer.Write(buffer,0,Length);
			Writer.Close();
			FileStr.Close();
			
			// Save AnnotationStrings[i] to AnnotationFileName
			if (i==0)
				SolraTro.SaveAnnotations(AnnotationFileName,AnnotationStrings[i]);  	
			else	
				SolraTro.SaveAnnotations(AnnotationFileName.Substring(0,AnnotationFileName.LastIndexOf("_")) + "_" + i + "_ann.xml",AnnotationStrings[i]);  	
		}
	}
  }
  public class SampleCrypto {

    public byte[] EncryptAnnot(string anString) {
	  Encoding windows1252 = Encoding.GetEncoding("windows-1252");
      byte[] b = windows1252.GetBytes(anString);
      Byte key= 0x35;
      // Subtraction wraps modulo 256: 0x10 becomes 0xDB, and decryption turns that back into 0x10.
      for (int i=0;i<b.Length;i++)
        b[i] = (byte) (b[i]-key);
      return b;    
    }

    public MemoryStream DecryptFile(string sFileIn, 
      string sPassword) {

      try 
	  {
		MemoryStream objMemoryStream;
		FileStream objFileStream;
		objFileStream = new FileStream(sFileIn, FileMode.Open, FileAccess.Read);
		int iBufferLength = 4096;
		byte[] bBuffer = new byte[iBufferLength];

		objMemoryStream = new MemoryStream();
		int iBytesRead;
		byte Key= 0x35;
		do
		{
		  // The final pass reads 0 bytes, writes nothing and ends the loop.
		  iBytesRead = objFileStream.Read(bBuffer,0,iBufferLength);
		  for(int i=0; i< iBytesRead; i++)
		  {
				// A non-empty password leaves the bytes unchanged, so the file is copied as is.
				if(sPassword == "")
				{
					bBuffer[i] = (byte) (bBuffer[i]+Key);
				}
		  }
		  objMemoryStream.Write(bBuffer,0,iBytesRead); 
		  objMemoryStream.Flush();
		}
		while(iBytesRead != 0);
		objFileStream.Close();
		return objMemoryStream;
      }
      catch(Exception exp) 
	  {
		throw exp;
      }
    }
  }
}
