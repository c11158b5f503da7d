/*
 * Runs a firmware update over HID feature reports for a dongle whose command byte 3 is fixed at
 * 0x01. Each operation fills a zeroed buffer of the device's maximum feature report length from
 * offset 3 upward and passes it to one CPMXHIDDevice, which sends it, retries and reads the reply
 * into a second buffer. Delays given to that helper are in microseconds. Delay settings are read
 * from Config.ini in the application's base directory, and Program keeps a call counter that picks
 * between two of them.
 */
using System;
using System.Threading;
using HidSharp;
using INI.Control;

namespace FirmwareUpdate
{
	public class C52810Dongle : CBase
	{
		public delegate void LogCallbackFn(byte[] buffer, string log);

		/// <summary>
		/// Optional log handler; appendLog does nothing while it is null. The constructor points
		/// the helper's log callback at appendLog, so helper messages reach this handler too.
		/// </summary>
		public LogCallbackFn scbLogFn;

		public void appendLog(byte[] buffer, string log)
		{
			if (scbLogFn != null)
				scbLogFn(buffer, log);
		}

		/// <summary>
		/// One helper serves every operation, and each call overwrites its retry count and delay
		/// fields, so operations on one object must not run at the same time.
		/// </summary>
		CPMXHIDDevice devTestMgr = new CPMXHIDDevice();

		/// <summary>
		/// Counts Program calls down from 128; when it is zero the next call uses the 4K delay key
		/// and refills it to 128, so every 129th call gets that delay.
		/// </summary>
		public int nCacheSize = 128;

		public C52810Dongle()
		{
			devTestMgr.scbLogFn = new CPMXHIDDevice.LogCallbackFn(appendLog);
		}


		/// <summary>
		/// Stores the expected IDs in the inherited nVID and nPID fields before comparing, so those
		/// fields hold these values after any call.
		/// </summary>
		public override bool ExistVIDPID(HidDevice targetDev)
		{
			nVID = 0x1024;
			nPID = 0xB000;

			if (targetDev.VendorID == nVID && targetDev.ProductID == nPID)
			{
				return true;
			}
			return false;
		}



		/// <summary>
		/// Sends with up to 3 tries and a 200 µs delay; the version text comes from reply bytes 9
		/// to 12 whether or not the exchange succeeded.
		/// </summary>
		public override bool GetBLFW(HidDevice targetDev, ref string bootloaderFW)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
    
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 200;
			bool returnValue;
			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x06;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x80;
			bufferRead[0] = 0;

			returnValue = devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 3, nTimeOut);
			bootloaderFW = devTestMgr.BufferReadParser(bufferRead, "BLFW");
			return returnValue;
		}

		public override bool GetFW(HidDevice targetDev, ref string fw)
		{
			bool returnValue = false;

			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 200;

			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x03;
			cmdBuf[6] = 0x81;

			bufferRead[0] = 0;

			returnValue = devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 5, nTimeOut);

			// After the first 5-try exchange, up to 5 more 3-try rounds run 500 ms apart until
			// reply bytes 4 and 6 echo the 0x03 and 0x81 that were sent; the returned flag is from
			// the last exchange only.
			for (int i = 0; i < 5; i++)
			{
				if (bufferRead[4] == 0x03 && bufferRead[6] == 0x81 )
				{
					break;
				}

				Thread.Sleep(500);

				returnValue = devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 3, nTimeOut);
			}
			fw = devTestMgr.BufferReadParser(bufferRead, "FW");
            if (returnValue == true)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns reply byte 1, the status byte the helper checks, as two hex digits; a delay of 0
		/// skips the helper's waits, and if nothing is read it stays "00" from the fresh buffer.
		/// </summary>
		public override string GetDeviceMode(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;
			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x01;
			cmdBuf[6] = 0x80;
			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut);


			return bufferRead[1].ToString("X2");
		}

		/// <summary>
		/// Passes false for bGetFeature, so the helper only sends, waiting 200 µs before and after,
		/// and reads nothing; the result is always an empty string.
		/// </summary>
		public override string SetBLDeviceMode(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 200;
			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x01;
			cmdBuf[7] = 0xB0;
			bufferRead[0] = 0;


			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut, false);

			return "";
		}

		/// <summary>
		/// Returns the raw reply rather than a flag, so callers must check its status byte
		/// themselves.
		/// </summary>
		public override byte[] Erase(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 100;

			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x08;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x01;
			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 3, nTimeOut);
			return bufferRead;
		}


		public override byte[] Program(HidDevice targetDev, byte[] dataParams)
		{
			bool ret = false;
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;

			bufferRead[0] = 0;
			// The caller's buffer is changed in place: byte 3 is forced to 0x01 before sending.
			dataParams[3] = 0x01;

			IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");

            // Trace with the counter at 1: it drops to 0 and ProgramDelayTime is used; the next
            // call finds 0, reads ProgramDelayTime4K and resets to 0x80. Both delays are floored
            // at 10 µs and allow 10 tries.
            if (nCacheSize > 0)
			{
				nCacheSize--;
				nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTime", 10);
				if (nTimeOut < 10)
				{
					nTimeOut = 10;
				}

				ret = devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature", 10, nTimeOut);
			}
			else
			{
				nCacheSize = 0x80;
				nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTime4K", 10);
				if (nTimeOut < 10)
				{
					nTimeOut = 10;
				}

				ret = devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature", 10,nTimeOut);
			}

			// A failure is only logged and printed; the reply is returned either way.
			if (ret == false)
			{
				appendLog(bufferRead,"Program Fail!!");
				Console.WriteLine("FAIL");
			}

			

			return bufferRead;
		}


		/// <summary>
		/// Sends the caller's buffer unchanged with one try and no delay.
		/// </summary>
		public override byte[] Verify(HidDevice targetDev, byte[] dataParams)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;

			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature", 1, nTimeOut);

			return bufferRead;
		}


		/// <summary>
		/// Reports success without contacting the device.
		/// </summary>
		public bool ResetDevice(HidDevice targetDev)
		{
			return true;
		}

		/// <summary>
		/// Only the first four address values are used, each cut to its low byte at offsets 8 to
		/// 11; an array shorter than four throws.
		/// </summary>
		public byte[] VerifyByAddress(HidDevice targetDev, int[] address)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 10;
			IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
			nTimeOut = INIFILE.ReadInt("Debug", "VerifyDelayTime", 1);
			string Version = INIFILE.ReadString("FWUpdater", "Type", "");

			// VerifyDelayTime defaults to 1 and is raised to 10 µs only when the FWUpdater Type
			// key is empty or equals the one name listed; other types keep the configured value.
			// The read allows up to 100 tries.
			if (Version == "" || Version == "Sonix")
			{
				if (nTimeOut < 10)
				{
					nTimeOut = 10;
				}
			}


			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x20;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x83;
			cmdBuf[7] = 0x20;
			cmdBuf[8] = (byte)address[0];
			cmdBuf[9] = (byte)address[1];
			cmdBuf[10] = (byte)address[2];
			cmdBuf[11] = (byte)address[3];

			bufferRead[0] = 0;
			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 100, nTimeOut);

			return bufferRead;
		}


		/// <summary>
		/// Sends without reading back, waiting 100 µs before and after; the returned buffer is
		/// never filled, so it is all zeros.
		/// </summary>
		public override byte[] Exit(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 100;

			cmdBuf[3] = 0x01;
			cmdBuf[4] = 0x01;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x04;
			cmdBuf[7] = 0x01;
			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1,nTimeOut,false);

			return bufferRead;
		}
	}
}
