/*
 * Runs the same HID feature-report update sequence as the other dongle class, but writes the
 * inherited deviceID into byte 3 of every command so one object can address whichever unit
 * deviceID selects. deviceID 0 reads the base Config.ini delay keys and any other value reads the
 * MCU2 variants. Delays handed to CPMXHIDDevice are microseconds, so 100000 means 0.1 s. Program
 * keeps a counter across calls that picks a longer delay once every 128 calls.
 */
using System;
using System.Threading;
using HidSharp;
using INI.Control;

namespace FirmwareUpdate
{
	public class C52840Dongle : CBase
	{
		public delegate void LogCallbackFn(byte[] buffer, string log);

		public LogCallbackFn scbLogFn;

		public void appendLog(byte[] buffer, string log)
		{
			if (scbLogFn != null)
				scbLogFn(buffer, log);
		}

		CPMXHIDDevice devTestMgr = new CPMXHIDDevice();

		/// <summary>
		/// Drops by 32 per Program call while above 32: from 4096 it reaches 32 after 127 calls, so
		/// the 128th call takes the 4K delay and refills it to 0x1000.
		/// </summary>
		public int nCacheSize = 4096;

		public C52840Dongle()
		{
			devTestMgr.scbLogFn = new CPMXHIDDevice.LogCallbackFn(appendLog);
		}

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
		/// Uses a 100000 µs (0.1 s) delay and 3 tries; reply bytes 9 to 12 become the version text
		/// even on failure.
		/// </summary>
		public override bool GetBLFW(HidDevice targetDev, ref string bootloaderFW)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 100000;
			bool returnValue;
			cmdBuf[3] = deviceID;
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
			int nTimeOut = 200000;

			cmdBuf[3] = deviceID;
			cmdBuf[4] = 0x03;
			cmdBuf[6] = 0x81;

			bufferRead[0] = 0;

			returnValue = devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 3, nTimeOut);

			// Only byte 6 is checked for the 0x81 echo here; up to 5 further 3-try rounds run 500
			// ms apart, and the returned flag is from the last one.
			for (int i = 0; i < 5; i++)
			{
				if (bufferRead[6] == 0x81)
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
		/// Returns status byte 1 as hex after one try, waiting 0.1 s before sending and again
		/// before reading.
		/// </summary>
		public override string GetDeviceMode(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 100000;
			cmdBuf[3] = deviceID;
			cmdBuf[4] = 0x01;
			cmdBuf[6] = 0x80;
			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut);


			return bufferRead[1].ToString("X2");
		}

		public override string SetBLDeviceMode(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 500000;
			cmdBuf[3] = deviceID;
			cmdBuf[4] = 0x01;
			cmdBuf[7] = 0xB0;
			bufferRead[0] = 0;
			// Sends three times without reading back, each send waiting its delay before and
			// after: deviceID 0 spends about 3 s (3 × 2 × 0.5 s), other IDs about 0.6 s. The
			// result is always "Y".
			if (deviceID == 0)
			{
				for (int i = 0; i < 3; i++)
				{
					devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut, false);
				}
			}
			else
			{
				for (int i = 0; i < 3; i++)
				{
					nTimeOut = 100000;
					devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut, false);
				}
			}
			return "Y";
		}

		/// <summary>
		/// Uses a 50 µs delay and 3 tries; the raw reply is returned for the caller to check.
		/// </summary>
		public override byte[] Erase(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 50;

			cmdBuf[3] = deviceID;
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
			// Overwrites byte 3 of the caller's buffer with deviceID before sending.
			dataParams[3] = deviceID;

			IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");

            if (nCacheSize > 32)
			{
				nCacheSize-=32;

				if (deviceID == 0)
				{
					nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTime", 0);
				}
				else
				{
					nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTimeMCU2", 0);
				}
				// Negative configured delays become 0, which makes the helper skip its waits; the
				// 4K branch floors at 1 µs instead. Both allow 50 tries.
				if (nTimeOut <= 0)
				{
					nTimeOut = 0;
				}
				ret = devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature", 50, nTimeOut);
			}
			else
			{
				nCacheSize = 0x1000;
				if (deviceID == 0)
				{
					nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTime4K", 0);
				}
				else
				{
					nTimeOut = INIFILE.ReadInt("Debug", "ProgramDelayTime4KMCU2", 0);
				}
				if (nTimeOut < 1)
				{
					nTimeOut = 1;
				}
				ret = devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature",50, nTimeOut);
			}

			// A failure is only logged and printed; the reply is returned either way.
			if (ret == false)
			{
				appendLog(bufferRead,"Program Fail!!");
				Console.WriteLine("FAIL");
			}



			return bufferRead;
		}


		public override byte[] Verify(HidDevice targetDev, byte[] dataParams)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;

			bufferRead[0] = 0;
			dataParams[3] = deviceID;
			// Tags the caller's buffer with deviceID and allows 20 tries with no delay; a failure
			// only prints a console line.
			if (!devTestMgr.SetCmdByBufArray(targetDev, dataParams, bufferRead, "SetFeature", 20, nTimeOut))
			{
				Console.WriteLine("123");
			}

			return bufferRead;
		}

		/// <summary>
		/// Uses the first four address values as low bytes at offsets 8 to 11; the configured
		/// verify delay is used with no floor, and up to 200 tries are allowed.
		/// </summary>
		public byte[] VerifyByAddress(HidDevice targetDev, int[] address)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;

			cmdBuf[3] = deviceID;
			cmdBuf[4] = 0x20;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x83;
			cmdBuf[7] = 0x20;
			cmdBuf[8] = (byte)address[0];
			cmdBuf[9] = (byte)address[1];
			cmdBuf[10] = (byte)address[2];
			cmdBuf[11] = (byte)address[3];
			IniFile INIFILE = new IniFile(AppDomain.CurrentDomain.BaseDirectory + "Config.ini");
			if (deviceID == 0)
			{
				nTimeOut = INIFILE.ReadInt("Debug", "VerifyDelayTime", 0);
			}
			else
			{
				nTimeOut = INIFILE.ReadInt("Debug", "VerifyDelayTimeMCU2", 0);
			}
			bufferRead[0] = 0;
			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 200, nTimeOut);

			return bufferRead;
		}


		/// <summary>
		/// Sends the command at bytes 7 and 8 once with no delay and reads a reply, but returns
		/// true whatever happens.
		/// </summary>
		public bool ResetDevice(HidDevice targetDev)
		{
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 0;
 
			cmdBuf[3] = deviceID;
			cmdBuf[7] = 0xC0;
			cmdBuf[8] = 0x02;

			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut);
			return true;
		}

		/// <summary>
		/// Unlike the other dongle this exit reads a reply, with a 200 µs delay, and returns it.
		/// </summary>
		public override byte[] Exit(HidDevice targetDev)
		{
			byte[] cmdBuf = new byte[targetDev.GetMaxFeatureReportLength()];
			byte[] bufferRead = new byte[targetDev.GetMaxFeatureReportLength()];
			int nTimeOut = 200;

			cmdBuf[3] = deviceID;
			cmdBuf[4] = 0x01;
			cmdBuf[5] = 0xB0;
			cmdBuf[6] = 0x04;
			cmdBuf[7] = 0x01;
			bufferRead[0] = 0;

			devTestMgr.SetCmdByBufArray(targetDev, cmdBuf, bufferRead, "SetFeature", 1, nTimeOut);


			return bufferRead;
		}
	}
}
