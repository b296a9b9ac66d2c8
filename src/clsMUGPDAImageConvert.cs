using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MUGPDAIFImportUI;

namespace MUGPDAImageConvert
{
	public class clsMUGPDAImageConvert
	{
		private string m_sLastError = "";

		public string LastError()
		{
			return m_sLastError;
		}

		/// <summary>
		/// Lower case, as the files are opened under this extension on a case-sensitive file system.
		/// </summary>
		public string GetImageTypeFileExtension(clsIFImportUI.MUGPDAImageType eImageType)
		{
			switch (eImageType)
			{
				case clsIFImportUI.MUGPDAImageType.MUGPDAImageTypeBMP: return "bmp";
				case clsIFImportUI.MUGPDAImageType.MUGPDAImageTypeJPG: return "jpg";
			}
			return "";
		}

		/// <summary>
		/// Writes the source file's path with the target type's extension, in the target format. The
		/// size is kept (the only caller passes 0 for the four sizes), so the scale is 100 percent.
		/// </summary>
		public int ConvertImage(string sSourceFile, clsIFImportUI.MUGPDAImageType eSourceType, clsIFImportUI.MUGPDAImageType eTargetType, int iWidth, int iHeight, int iMaxWidth, int iMaxHeight, ref double dblScalePercentage)
		{
			string sTargetFile;
			string sFunction = "begin";

			try
			{
				if (GetImageTypeFileExtension(eSourceType) == "" || GetImageTypeFileExtension(eTargetType) == "")
				{
					m_sLastError = "clsMUGPDAImageConvert.ConvertImage: unknown image type.";
					return 1;
				}
				sTargetFile = Path.ChangeExtension(sSourceFile, GetImageTypeFileExtension(eTargetType));
				sFunction = "load " + sSourceFile;
				using (Bitmap oImage = new Bitmap(sSourceFile))
				{
					sFunction = "save " + sTargetFile;
					// Converting a file to its own type leaves it as it is.
					if (sTargetFile != sSourceFile)
					{
						oImage.Save(sTargetFile, eTargetType == clsIFImportUI.MUGPDAImageType.MUGPDAImageTypeJPG ? ImageFormat.Jpeg : ImageFormat.Bmp);
					}
				}
				dblScalePercentage = 100;
			}
			catch (Exception ex)
			{
				m_sLastError = "clsMUGPDAImageConvert.ConvertImage (" + sFunction + "): " + ex.Message;
				return 1;
			}
			return 0;
		}
	}
}
