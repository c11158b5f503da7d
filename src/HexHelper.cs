/*
 * Parses an Intel HEX text file into one flat program byte array, rebuilds it as contiguous
 * 16-byte blocks, and then packs pairs of those blocks into 65-byte write packets. ReadHexFile
 * fills szBin, szLen and szAdd. GetAddress reads those fields, so it must run after a successful
 * ReadHexFile. GetAddress keeps each packet row in gProgramBuf and gLen, clears listProgramData,
 * and then appends the finished packets, whose data bytes are XOR-masked. ConvertIntToByteArray
 * splits an address into bytes for the packet header.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;




namespace FirmwareUpdate
{
	public class HexHelper
	{
		/// <summary>
		/// Holds the upper 16 address bits from each type 04 record, in file order; it starts with
		/// room for 10 and ReadHexFile grows it by 10 at a time.
		/// </summary>
		public int[] szAddHeader = new int[10];
		public byte[] szBinVerify;
		//HEX檔的Address區段
		public int[] szAdd;

		//HEX檔的Length區段
		public byte[] szLen;

		//HEX檔的Bin程式區段
		public byte[] szBin;

		//一次寫入裝置的Header+Data的總資料量 65 Byte
		public byte[] dataParams = new byte[65];

		//編排好Address+Length+Data(11~ +data)的資料格式 ，Data為指定長度的Program(0xB0)
		public int[,] gProgramBuf;

		//gProgramBuf的Row
		public int gLen;

		/// <summary>
		/// Each entry is one 65-byte packet built by GetAddress; the list is cleared at the start
		/// of every GetAddress call.
		/// </summary>
		public List<byte[]> listProgramData = new List<byte[]>();

		public HexHelper()
		{
		}

		public bool FormatHex(string fileName)
		{
			return false;
		}

		/// <summary>
		/// 讀取HEX檔的Address + Length + Program
		/// </summary>
		/// <param name="fileName">HEX檔的路徑</param>
		/// <returns></returns>
		public bool ReadHexFile(string fileName)
		{
			if (fileName == null || fileName.Trim() == "")
			{
				return false;
			}

			if (!File.Exists(fileName))
			{
				return false;
			}

			using (FileStream fileHex = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				StreamReader srHex = new StreamReader(fileHex);


				string sHex = "";
				string sAddress = "";
				string sProgram = "";
				string sDataLen = "";
				int k = 0;
				while (true)
				{
					sHex = srHex.ReadLine();

					if (sHex == null)
						break;

					// Type 04 records give the upper 16 address bits, and only the first one is
					// used. The array grows when an image has more of them. A line shorter than 9
					// characters makes Substring throw.
					if (sHex.Substring(7, 2) == "04")
					{
						if (k == szAddHeader.Length)
							Array.Resize(ref szAddHeader, k + 10);
						szAddHeader[k] = int.Parse(sHex.Substring(9, 4), System.Globalization.NumberStyles.HexNumber);
						k++;
					}

					if (sHex.Substring(0, 1) == ":")
					{
						// Matches the end-of-file record :00000001FF; reading stops there, so any
						// later lines are ignored.
						if (sHex.Substring(1, 8) == "00000001")  //End of file
							break;

						// Index 8 is the second digit of the record type, so data (00) records
						// pass while type 02, 04 and 05 records are skipped.
						if (sHex.Substring(8, 1) == "0" || sHex.Substring(8, 1) == "1")
						{
							// Drops the 9-character header and the 2-character checksum, so only
							// data bytes are appended; record addresses and counts go into
							// parallel strings but are replaced below.
							sProgram += sHex.Substring(9, sHex.Length - 11);
							sAddress += sHex.Substring(3, 4);
							sDataLen += sHex.Substring(1, 2);
						}
						else
							continue;
					}
				}

				int i = 0;

				//尋找Hex檔的Program區段長度為何,Hex檔陣列為每2個字元為一個陣列元素,所以長度要把長度除以2
				int length = sProgram.Length;

				byte[] szProgram = new byte[length / 2];
				for (i = 0; i < length; i += 2)
				{
					szProgram[i / 2] = (byte)short.Parse(sProgram.Substring(i, 2), NumberStyles.HexNumber);
				}


				//尋找Hex檔的Address區段長度為何,Hex檔陣列為每4個字元為一個陣列元素,所以長度要把長度除以4
				i = 0;
				length = sAddress.Length;
				int[] szAddress = new int[length / 4];
				for (i = 0; i < length; i += 4)
				{
					szAddress[i / 4] = int.Parse(sAddress.Substring(i, 4), System.Globalization.NumberStyles.HexNumber);
				}

				//尋找Hex檔的Length為何,Hex檔陣列為每2個字元為一個陣列元素,所以長度要把長度除以2
				i = 0;
				length = sDataLen.Length;
				byte[] szLength = new byte[length / 2];
				for (i = 0; i < length; i += 2)
				{
					szLength[i / 2] = (byte)int.Parse(sDataLen.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
				}

				szAdd = szAddress;
				szBin = szProgram;
				szLen = szLength;
			}

			//設定第1個Address
			int address = szAdd[0] + (szAddHeader[0] << 16);

			int Length = 0;

			// Per-record addresses are discarded and the data is treated as one contiguous run cut
			// into 16-byte blocks; e.g. 40 bytes gives szLen {16,16,8} and szAdd {A, A+16, A+32},
			// where A is the first record address plus the first type 04 value shifted left 16
			// bits.
			if (szBin.Length % 16 == 0)
			{
				Length = szBin.Length / 16;
			}
			else
			{
				Length = szBin.Length / 16 + 1;
			}

			//設定Address個數
			szLen = new byte[Length];
			for (int i = 0; i < szLen.Length - 1; i++)
			{
				szLen[i] = 16;
			}

			if (szBin.Length % 16 == 0)
			{
				szLen[szLen.Length - 1] = 16;
			}
			else
			{
				szLen[szLen.Length - 1] = (byte)(szBin.Length % 16);
			}

			//以 16byte 切割
			szAdd = new int[Length];
			for (int i = 0; i < szLen.Length; i++)
			{
				szAdd[i] = address;
				address += 16;
			}
			return true;
		}

		public bool ConvertIntToByteArray(int m, ref byte[] arry)
		{
			if (arry == null)
			{
				return false;
			}

			if (arry.Length < 4)
			{
				return false;
			}

			// Little-endian: m = 0x12345678 gives {0x78,0x56,0x34,0x12}; the top byte is masked
			// after the shift so a negative m still yields one byte.
			arry[0] = (byte)(m & 0xFF);
			arry[1] = (byte)((m & 0xFF00) >> 8);
			arry[2] = (byte)((m & 0xFF0000) >> 16);
			arry[3] = (byte)((m >> 24) & 0xFF);

			return true;
		}

		public bool GetAddressTwoRow()
		{
			return true;
		}



		/// <summary>
		/// 設定Header的Protocol及Address
		/// </summary>
		public bool GetAddress()
		{
			listProgramData.Clear();

			//只支援INTEL
			int i = 0, j = 0, z = 0, Length = 0;

			int DataLength = 32;
			bool bEvenRow = true;

			// Each row joins two 16-byte blocks, so rows = ceil(blocks / 2); with an odd count the
			// last row holds only the final block.
			if (szLen.Length % 2 == 0)
			{
				Length = szLen.Length / 2;
				bEvenRow = true;
			}
			else
			{
				Length = szLen.Length / 2 + 1;
				bEvenRow = false;
			}

			//寫入Program的2維陣列
			int[,] szProgramBuf = new int[Length, DataLength + 5 + 6];

			// AddressEndIndex stays 0, so header fields sit at fixed columns 2..10, columns 0 and
			// 1 stay zero, and data starts at column 11.
			int AddressEndIndex = 0; //Address結束Index
			int ProgramEndIndex = 0; //Program結束Index


			for (j = 0; j < Length; j++)
			{
				if (bEvenRow || j < Length - 1)
				{
					//Reserved
					szProgramBuf[j, AddressEndIndex + 2] = 0;

					//Byte Count
					DataLength = szLen[j * 2] + szLen[(j * 2) + 1];
					szProgramBuf[j, AddressEndIndex + 3] = DataLength + 5;

					//Program Type-編程是0xB0，刪除為0xA0
					szProgramBuf[j, AddressEndIndex + 4] = 176;

					//Program Len Type
					szProgramBuf[j, AddressEndIndex + 5] = 2;

					//Program Len
					szProgramBuf[j, AddressEndIndex + 6] = DataLength;

					byte[] arry = new byte[4];
					ConvertIntToByteArray(szAdd[z], ref arry);

					// z points to the first szAdd block of the next row; for a pair of blocks both
					// branches advance it by two (32 gives 32/16 = 2, a 16+8 pair gives 2).
					if (DataLength % 16 == 0)
					{
						z = z + DataLength / 16;
					}
					else
					{
						z = z + 2;
					}

					// The address is stored big-endian, the reverse of ConvertIntToByteArray's
					// byte order.
					szProgramBuf[j, AddressEndIndex + 7] = arry[3];
					szProgramBuf[j, AddressEndIndex + 8] = arry[2];
					szProgramBuf[j, AddressEndIndex + 9] = arry[1];
					szProgramBuf[j, AddressEndIndex + 10] = arry[0];
				}
				else
				{
					//Reserved
					szProgramBuf[j, AddressEndIndex + 2] = 0;

					//Byte Count
					DataLength = szLen[szLen.Length - 1];
					szProgramBuf[j, AddressEndIndex + 3] = DataLength + 5;

					//Program Type-編程是0xB0，刪除為0xA0
					szProgramBuf[j, AddressEndIndex + 4] = 176;

					//Program Len Type
					szProgramBuf[j, AddressEndIndex + 5] = 2;


					//Program Len
					szProgramBuf[j, AddressEndIndex + 6] = DataLength;

					byte[] arry = new byte[4];
					ConvertIntToByteArray(szAdd[z], ref arry);

					szProgramBuf[j, AddressEndIndex + 7] = arry[3];
					szProgramBuf[j, AddressEndIndex + 8] = arry[2];
					szProgramBuf[j, AddressEndIndex + 9] = arry[1];
					szProgramBuf[j, AddressEndIndex + 10] = arry[0];
				}


				//寫入Program資料
				for (i = 0; i < szProgramBuf[j, AddressEndIndex + 6]; i++)
				{
					if ((ProgramEndIndex + i) < szBin.Length)
					{
						szProgramBuf[j, AddressEndIndex + 11 + i] = szBin[ProgramEndIndex + i];
					}
				}
				// ProgramEndIndex walks szBin by each row's data length, so consecutive rows carry
				// consecutive bytes.
				ProgramEndIndex = ProgramEndIndex + (szProgramBuf[j, AddressEndIndex + 6]);
			}


			gProgramBuf = szProgramBuf;
			gLen = Length;


			//建立64個字元的資料格式， Row為筆數 
			for (int Lp = 0; Lp < Length; Lp++)
			{
				byte[] szWriteData = new byte[65];
				Array.Clear(szWriteData, 0, szWriteData.Length);

				// Column 6 holds the row's data length, so header plus data spans i + 11 columns.
				i = szProgramBuf[Lp, 6];
				for (int Lx = 0; Lx < (i + 11); Lx++)
				{
					// Shifted by one so packet byte 0 stays zero; a full 32-byte row fills bytes
					// 1..43 and leaves 44..64 zero.
					szWriteData[Lx + 1] = (byte)szProgramBuf[Lp, Lx];
				}

				for (int a = 0; a < szWriteData.Length; a++)
				{
					Console.Write(szWriteData[a].ToString("X2"));
				}
				Console.WriteLine();

				// Byte 12 holds row column 11, the first data byte; it and every later byte, zero
				// padding included (which becomes 0x55), are XORed with 0x55, while the header
				// stays plain and the console dump above shows the unmasked packet.
				for (int Lx = 12; Lx < szWriteData.Length; Lx++)
				{
					szWriteData[Lx] = (byte)(szWriteData[Lx] ^ 0X55);
				}


				listProgramData.Add(szWriteData);
			}

			return true;


		}

	}
}
