// Stand-in for the fingerprint quality engine (MUGPDAFPQualityCheck), which no package served here
// provides. Its figures are rough estimates computed from the bitmap's pixels: the score is the
// share (0-100) of 8x8 blocks whose grey levels vary enough to hold ridges, the bad sectors are the
// blocks that don't, and the minutiae count is two ridge ends for each separate dark ridge fragment.
using System;
using System.Collections;
using System.Drawing;

namespace MUGPDAFPQualityCheck
{
	public class clsMUGPDAFPQualityCheck
	{
		private const int m_iBlockSize = 8;
		private const double m_dblMinBlockDeviation = 20;
		private const int m_iMinFragmentPixels = 16;
		private string m_sLastError = "";

		public string LastError()
		{
			return m_sLastError;
		}

		public int QualityCheckFC2(string sFile, ref Int64 lQualityScore, ref Int64 lMinutiaCount, ref Int64 lBadSectors, ref Int64 lAppendixG0020ReturnCodes)
		{
			int[,] aGrey;
			int iWidth, iHeight, iBlocks = 0, iGoodBlocks = 0, iFragments = 0;

			try
			{
				using (Bitmap oImage = new Bitmap(sFile))
				{
					iWidth = oImage.Width;
					iHeight = oImage.Height;
					aGrey = new int[iWidth, iHeight];
					for (int x = 0; x < iWidth; x++)
					{
						for (int y = 0; y < iHeight; y++)
						{
							Color oPixel = oImage.GetPixel(x, y);
							aGrey[x, y] = (oPixel.R + oPixel.G + oPixel.B) / 3;
						}
					}
				}
				for (int bx = 0; bx + m_iBlockSize <= iWidth; bx += m_iBlockSize)
				{
					for (int by = 0; by + m_iBlockSize <= iHeight; by += m_iBlockSize)
					{
						double dblSum = 0, dblSquares = 0, dblCount = m_iBlockSize * m_iBlockSize;
						for (int x = bx; x < bx + m_iBlockSize; x++)
						{
							for (int y = by; y < by + m_iBlockSize; y++)
							{
								dblSum += aGrey[x, y];
								dblSquares += aGrey[x, y] * aGrey[x, y];
							}
						}
						iBlocks++;
						if (Math.Sqrt(dblSquares / dblCount - (dblSum / dblCount) * (dblSum / dblCount)) >= m_dblMinBlockDeviation) { iGoodBlocks++; }
					}
				}
				// Each dark fragment is flood-filled (marked 255) so it is counted once.
				for (int x = 0; x < iWidth; x++)
				{
					for (int y = 0; y < iHeight; y++)
					{
						if (aGrey[x, y] < 128 && FillFragment(aGrey, x, y) >= m_iMinFragmentPixels) { iFragments++; }
					}
				}
				lQualityScore = iBlocks == 0 ? 0 : 100 * iGoodBlocks / iBlocks;
				lBadSectors = iBlocks - iGoodBlocks;
				lMinutiaCount = 2 * iFragments;
				lAppendixG0020ReturnCodes = 0;
			}
			catch (Exception ex)
			{
				m_sLastError = "clsMUGPDAFPQualityCheck.QualityCheckFC2 (" + sFile + "): " + ex.Message;
				return 1;
			}
			return 0;
		}

		private int FillFragment(int[,] aGrey, int iStartX, int iStartY)
		{
			Stack cPixels = new Stack();
			int iPixels = 0;

			cPixels.Push(new Point(iStartX, iStartY));
			while (cPixels.Count > 0)
			{
				Point oPixel = (Point)cPixels.Pop();
				if (oPixel.X < 0 || oPixel.Y < 0 || oPixel.X >= aGrey.GetLength(0) || oPixel.Y >= aGrey.GetLength(1) || aGrey[oPixel.X, oPixel.Y] >= 128) { continue; }
				aGrey[oPixel.X, oPixel.Y] = 255;
				iPixels++;
				cPixels.Push(new Point(oPixel.X + 1, oPixel.Y));
				cPixels.Push(new Point(oPixel.X - 1, oPixel.Y));
				cPixels.Push(new Point(oPixel.X, oPixel.Y + 1));
				cPixels.Push(new Point(oPixel.X, oPixel.Y - 1));
			}
			return iPixels;
		}
	}
}
