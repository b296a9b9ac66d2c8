using System;
using System.Collections;
using System.IO;

namespace MUGPDAHuffman
{
	/// <summary>
	/// Huffman coding of a file's bytes. The output is self-contained: the original length (8 bytes,
	/// little-endian), the code length of each of the 256 byte values (256 bytes, 0 for an unused
	/// value), then the canonical codes of the input's bytes, most significant bit first, the last
	/// byte padded with zero bits. Canonical codes are handed out in order of length, then value.
	/// </summary>
	public class clsMUGPDAHuffman
	{
		private string m_sLastError = "";

		public string LastError()
		{
			return m_sLastError;
		}

		public int EncodeFile(string sInputFile, string sOutputFile)
		{
			long[] aCount = new long[256];
			byte[] aLength;
			ulong[] aCode = new ulong[256];
			ulong lCode = 0;
			int iBits = 0;
			int iByte = 0;
			string sFunction = "read";

			try
			{
				byte[] cInput = File.ReadAllBytes(sInputFile);
				foreach (byte b in cInput) { aCount[b]++; }
				sFunction = "code lengths";
				aLength = GetCodeLengths(aCount);
				for (int iLength = 1; iLength < 64; iLength++)
				{
					for (int i = 0; i < 256; i++)
					{
						if (aLength[i] == iLength) { aCode[i] = lCode++; }
					}
					lCode <<= 1;
				}
				sFunction = "write";
				using (BinaryWriter oOutput = new BinaryWriter(File.Create(sOutputFile)))
				{
					oOutput.Write((long)cInput.Length);
					oOutput.Write(aLength);
					foreach (byte b in cInput)
					{
						for (int i = aLength[b] - 1; i >= 0; i--)
						{
							iByte = (iByte << 1) | (int)((aCode[b] >> i) & 1);
							if (++iBits == 8) { oOutput.Write((byte)iByte); iBits = 0; iByte = 0; }
						}
					}
					if (iBits > 0) { oOutput.Write((byte)(iByte << (8 - iBits))); }
				}
			}
			catch (Exception ex)
			{
				m_sLastError = "clsMUGPDAHuffman.EncodeFile (" + sFunction + "): " + ex.Message;
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Builds the Huffman tree by joining the two lightest nodes until one is left; a byte value's
		/// code length is its leaf's depth. A lone byte value still gets a one-bit code.
		/// </summary>
		private byte[] GetCodeLengths(long[] aCount)
		{
			long[] aWeight = new long[512];
			int[] aParent = new int[512];
			ArrayList cOpen = new ArrayList();
			byte[] aLength = new byte[256];
			int iNodes = 256;

			for (int i = 0; i < 256; i++)
			{
				aWeight[i] = aCount[i];
				if (aCount[i] > 0) { cOpen.Add(i); }
			}
			while (cOpen.Count > 1)
			{
				int iFirst = TakeLightest(cOpen, aWeight);
				int iSecond = TakeLightest(cOpen, aWeight);
				aWeight[iNodes] = aWeight[iFirst] + aWeight[iSecond];
				aParent[iFirst] = iNodes;
				aParent[iSecond] = iNodes;
				cOpen.Add(iNodes++);
			}
			for (int i = 0; i < 256; i++)
			{
				if (aCount[i] == 0) { continue; }
				aLength[i] = 1;
				for (int iNode = i; aParent[iNode] != 0 && aParent[aParent[iNode]] != 0; iNode = aParent[iNode]) { aLength[i]++; }
			}
			return aLength;
		}

		private int TakeLightest(ArrayList cOpen, long[] aWeight)
		{
			int iLightest = 0;
			for (int i = 1; i < cOpen.Count; i++)
			{
				if (aWeight[(int)cOpen[i]] < aWeight[(int)cOpen[iLightest]]) { iLightest = i; }
			}
			int iNode = (int)cOpen[iLightest];
			cOpen.RemoveAt(iLightest);
			return iNode;
		}
	}
}
