/*
 * Declares the image type enum, whose two members are BMP and JPG.
 */
using System;

namespace MUGPDAIFImportUI
{
	public class clsIFImportUI
	{
		public enum MUGPDAImageType
		{
			MUGPDAImageTypeBMP,
			MUGPDAImageTypeJPG
		}
	}
}
