/*
 * Sends command buffers to a HID device as feature reports and reads the reply, retrying by a
 * count and waiting with busy-loop delays in microseconds. SetCmdByBufArray and SetCmd copy the
 * retry count, delay, XOR flag and transfer type into fields and then call DevOpenForSet, which
 * opens a stream, sends, reads and judges the reply by its status byte 1. Because those settings
 * live in fields, calls on one instance must not overlap. BufferReadParser turns reply bytes into
 * version, serial or numeric text, and log lines go out through an optional callback.
 */
using System;
using System.Text;
using HidSharp;
using System.Diagnostics;
using log4net.Control;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;


namespace FirmwareUpdate
{
    class CPMXHIDDevice
    {
        /// <summary>
        /// cmdBuf is filled only by InitParams and SetCmd; SetCmdByBufArray sends the caller's
        /// buffer instead.
        /// </summary>
        public byte[] cmdBuf;
        public int bufLen;
        public bool bLastByteXor;
        /// <summary>
        /// Try count and delay in microseconds for the current call; DevOpenForSet adds 100 to
        /// nDelayTime after each failed try, and the next SetCmdByBufArray resets it.
        /// </summary>
        public int nCmdTryTimes;
        public int nDelayTime;

        private string cmdType;
        private string strBuf;
        /// <summary>
        /// Gates the send loop in DevOpenForSet; the only value this class assigns is 0, which lets
        /// each try send the report once.
        /// </summary>
        private int nSetReportStatus;

        public delegate void LogCallbackFn(byte[] buffer, string log);

        public LogCallbackFn scbLogFn;

        public void appendLog(byte[] buffer, string log)
        {
            if (scbLogFn != null)
                scbLogFn(buffer, log);
        }

        /// <summary>
        /// Must run before SetCmd: it allocates cmdBuf of the given length and stores the trimmed
        /// command text SetCmd parses, along with type, tries and delay.
        /// </summary>
        public void InitParams(int lenOfBuf, bool xorLastByte, string type, string sBuf, int tryTimes,int delayTime)
        {
            this.bufLen = lenOfBuf;
            this.bLastByteXor = xorLastByte;
            this.cmdType = type;
            this.nCmdTryTimes = tryTimes;
            this.cmdBuf = new byte[this.bufLen];
            this.nDelayTime = delayTime;

            this.strBuf = sBuf.Trim();
        }


        /// <summary>
        /// Entry point used by the dongle classes: stores the per-call settings in fields and
        /// dispatches on type. A null device is only logged here; for "SetFeature" DevOpenForSet
        /// then fails inside its try block and returns false. Types other than the two listed do
        /// nothing and return false.
        /// </summary>
        public bool SetCmdByBufArray(HidDevice targetDev, byte[] bufferWrite, byte[] bufferRead, string type, int tryTimes, int delayTime, bool bGetFeature = true, bool xor = false)
        {
            this.bufLen = bufferWrite.Length;
            this.bLastByteXor = xor;
            this.cmdType = type;
            this.nCmdTryTimes = tryTimes;
            this.nDelayTime = delayTime;
            bool ret = false;

            if (targetDev == null)
            {
                LogHelper.WriteLog("TargetDev Is NULL");
            }

            switch (cmdType)
            {
                case "SetFeature":
                    ret = DevOpenForSet(targetDev, bufferWrite, bufferRead, bGetFeature);
                    break;
                case "WriteFile":
                    DevOpenForWriteFile(targetDev, bufferWrite, bufferRead);
                    break;
            }

            return ret;
        }



        public bool SetCmd(HidDevice targetDev, byte[] bufferRead, bool bGetFeature)
        {
            bool ret = false;

            if (targetDev == null)
            {
                LogHelper.WriteLog("TargetDev Is NULL");
                ret = false;
                return ret;
            }

            // strBuf has the form positions;values, decimal positions paired by index with hex
            // values: "3,4;01,06" sets cmdBuf[3] to 0x01 and cmdBuf[4] to 0x06. A missing ';',
            // fewer values than positions, or a position past cmdBuf's end throws.
            string[] cmdCharArray = strBuf.Split(';');
            string[] posCharArray = cmdCharArray[0].Split(',');
            string[] valCharArray = cmdCharArray[1].Split(',');

            int nPos = 0;
            int nValue = 0;

            // Clearing first means bytes not named in strBuf are zero on every send.
            Array.Clear(cmdBuf, 0, cmdBuf.Length);

            for (int i = 0; i < posCharArray.Length; i++)
            {
                nPos = Convert.ToInt32(posCharArray[i].Trim(), 10);
                nValue = Convert.ToInt32(valCharArray[i].Trim(), 16);
                cmdBuf[nPos] = (byte)nValue;
            }



            switch (cmdType)
            {
                case "SetFeature":
                    ret = DevOpenForSet(targetDev, cmdBuf, bufferRead, bGetFeature);
                    break;
                case "WriteFile":
                    ret = DevOpenForWriteFile(targetDev, cmdBuf, bufferRead);
                    break;
            }

            return ret;
        }


        /// <summary>
        /// Writes the same buffer nCmdTryTimes times as an output report, then copies it into
        /// bufferRead as the result, so bufferRead must be at least as long. Exceptions close the
        /// stream and return false.
        /// </summary>
        public bool DevOpenForWriteFile(HidDevice targetDev, byte[] cmdBuf, byte[] bufferRead)
        {
            HidStream hidStream = null;

            try
            {
                if (targetDev.TryOpen(out hidStream))
                {
                    for (int i = 0; i < nCmdTryTimes; i++)
                    {
                        hidStream.Write(cmdBuf);
                    }

                    for (int i = 0; i < cmdBuf.Length; i++)
                    {
                        bufferRead[i] = cmdBuf[i];
                    }
                }

                hidStream.Flush();
                hidStream.Close();
            }
            catch (Exception)
            {
                if (hidStream != null)
                {
                    hidStream.Close();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// A simpler send loop than DevOpenForSet: no delays, and a try succeeds on status 0xA1 or
        /// 0x02, or at once when no read is requested. It resets nSetReportStatus and closes the
        /// stream on every path.
        /// </summary>
        public bool DevOpenForSetPlus(HidDevice targetDev, byte[] cmdBuf, byte[] bufferRead, bool bGetFeature)
        {
            bool bCmdStatus = false;
            HidStream hidStream = null;

            try
            {
                if (targetDev.TryOpen(out hidStream))
                {
                    if (bLastByteXor == true)
                    {
                        for (int i = 0; i < (cmdBuf.Length - 2); i++)
                        {
                            cmdBuf[(cmdBuf.Length - 2)] ^= cmdBuf[i];
                        }
                    }

                    for (int i = 0; i < nCmdTryTimes; i++)
                    {
                        hidStream.SetFeature(cmdBuf);

                        if (bGetFeature)
                        {
                            hidStream.GetFeature(bufferRead);
                            appendLog(bufferRead, "Hid Read = ");
                            if (bufferRead[1] == 0xA1 || bufferRead[1] == 0x02)
                            {
                                bCmdStatus = true;
                                break;
                            }
                        }
                        else
                        {
                            bCmdStatus = true;
                            break;
                        }
                    }
                }
                else
                {
                    LogHelper.WriteLog("targetDev.TryOpen Fail");
                }

                if (hidStream != null)
                {
                    hidStream.Flush();
                    hidStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (hidStream != null)
                {
                    hidStream.Flush();
                    hidStream.Close();
                }
                LogHelper.WriteLog("DevOpenForSet Exception" + ex.ToString());
                targetDev = null;
                return false;
            }

            nSetReportStatus = 0;
            return bCmdStatus;
        }
        [DllImport("kernel32.dll")]
        private static extern Int16 QueryPerformanceCounter(ref Int64 x);
        /// <summary>
        /// Start of the current poll in DevOpenForSet, in Environment.TickCount milliseconds; reset
        /// before each poll.
        /// </summary>
        private int startTime=Environment.TickCount; 
        [DllImport("kernel32.dll")]
        private static extern Int16 QueryPerformanceFrequency(ref Int64 x);
        /// <summary>
        /// Busy-waits delay_Time microseconds on the performance counter, holding the CPU. Range
        /// converts to counter ticks: at 10,000,000 per second, 200 µs gives 200 × 10,000,000 /
        /// 1,000,000 = 2000 ticks. A delay of 0 returns at once.
        /// </summary>
        public void USdelay(Int64 delay_Time)
        {
            Int64 Stop = 0;
            Int64 Start = 0;
            Int64 Frequency = 0;
            Int64 ElapsedTicks = 0;
            QueryPerformanceFrequency(ref Frequency);
            Int64 Range = (delay_Time * Frequency) / 1000000; // us
            QueryPerformanceCounter(ref Start);

            while (ElapsedTicks < Range)
            {
                QueryPerformanceCounter(ref Stop);
                ElapsedTicks = Stop - Start;

            }
        }
        /// <summary>
        /// Spins on a Stopwatch until at least time milliseconds pass and returns the measured
        /// total, which is never below the request.
        /// </summary>
        public static double delayMs(double time)
        {
            // Set up a stopwatch
            Stopwatch sw = new Stopwatch();
            sw.Start();
            TimeSpan ts;
            while (true)
            {
                ts = sw.Elapsed;
                if (ts.TotalMilliseconds >= time)
                {
                    break;
                }
            }
            sw.Stop();

            ts = sw.Elapsed;
            return ts.TotalMilliseconds;
        }

        /// <summary>
        /// Core exchange: opens the device, then for each try waits, sends, and unless bGetFeature
        /// is false waits again and reads the reply into bufferRead. Status byte 1 of 2 or 0xA1
        /// ends with success, 1 or 0xA0 is read again up to three more times, and 3 or higher
        /// triggers one resend and read. The stream is closed on every path, and any exception
        /// returns false.
        /// </summary>
        public bool DevOpenForSet(HidDevice targetDev, byte[] cmdBuf, byte[] bufferRead, bool bGetFeature)
        {
            bool bCmdStatus = false;
            HidStream hidStream = null;

            try
            {
                if (targetDev.TryOpen(out hidStream))
                {
                    // When enabled, XORs bytes 0 to Length-3 into byte Length-2 on top of its
                    // current value: for a 65-byte buffer, bytes 0 to 62 fold into byte 63 and the
                    // final byte is untouched. The buffer is changed in place.
                    if (bLastByteXor == true)
                    {
                        for (int i = 0; i < (cmdBuf.Length - 2); i++)
                        {
                            cmdBuf[(cmdBuf.Length - 2)] ^= cmdBuf[i];
                        }
                    }

                    for (int i = 0; i < this.nCmdTryTimes; i++)
                    {
                        if (nDelayTime != 0)
                        {
                           USdelay(nDelayTime);
                        }

                            int j = 0;

                        // With nSetReportStatus at 0 this loop sends once and breaks; a send
                        // exception closes the stream and ends the whole call with false, skipping
                        // the remaining tries.
                        while (j < 5 && (nSetReportStatus == 0 || nSetReportStatus >= 2))
                        {
                            try
                            {
                                hidStream.SetFeature(cmdBuf);
                                break;
                            }
                            catch (Exception ex)
                            {
                                if (hidStream != null)
                                {
                                    hidStream.Flush();
                                    hidStream.Close();
                                }
                                appendLog(cmdBuf, "SetFeature Fail " + ex.Message);
                                     targetDev = null;
                                 return false;
                            }
                        }
                        // Without a read, every try just sends with a delay before and after, and
                        // the method returns false because no success is recorded.
                        if (!bGetFeature)
                        {
                            if (nDelayTime != 0)
                            {
                                USdelay(nDelayTime);
                            }
                            continue;
                        }
                        else
                        {
                            if (nDelayTime != 0)
                            {
                                USdelay(nDelayTime);
                            }
                            int init = 0;
                            
                            // For a command whose bytes 5 to 7 are 0xB0, 0x02 and 0x20, reads
                            // repeat for about 1000 ms until status byte 1 is non-zero, with read
                            // errors ignored. The uint cast keeps the elapsed time right when
                            // TickCount wraps.
                            if (cmdBuf[5] == 0xB0 && cmdBuf[6] == 2 && cmdBuf[7]==0x20)
                            {
                                startTime = Environment.TickCount;
                                uint ElapsedMs;
                                do
                                {
                                    ElapsedMs =(uint) (System.Environment.TickCount - startTime);

                                    try
                                    {
                                        hidStream.GetFeature(bufferRead);


                                    }
                                    catch (Exception)
                                    {

                                    }
                                    if (bufferRead[1] != 0)
                                    {
                                        break;
                                    }
                                } while (ElapsedMs <= 1000);
                            }
                            else
                            {
                                hidStream.GetFeature(bufferRead);
                            }
                           

                            appendLog(bufferRead, "Hid Read = ");

                            while ((bufferRead[1] == 1 || bufferRead[1] == 0xA0) && init<3 )
                            {
                                hidStream.GetFeature(bufferRead);
                                init++;
                            }

                            if (bufferRead[1] == 2 || bufferRead[1] == 0xA1)
                            {
                                bCmdStatus = true;
                                break;
                            }
                            else if (bufferRead[1]>=3 || bufferRead[1]>=0xA2)
                            {
                                // The branch above takes every status of 3 or more, since 0xA2 and
                                // above also pass the first test; the report is resent once and
                                // read again after the current delay.
                                if (bufferRead[1] != 0x02)
                                {
                                    hidStream.SetFeature(cmdBuf);
                                    USdelay(nDelayTime);
                                    hidStream.GetFeature(bufferRead);
                                }
                            }
                            if (bufferRead[1] == 2 || bufferRead[1] == 0xA1)
                            {
                                bCmdStatus = true;
                                break;
                            }
                            // Each failed try lengthens the wait by 100 µs; with 200 µs and 3
                            // tries the waits are 200, 300 and 400 µs.
                            nDelayTime += 100;
                        }

                    }
                }
                else
                {
                    LogHelper.WriteLog("targetDev.TryOpen Fail");
                }

                if (hidStream != null)
                {
                    hidStream.Flush();
                    hidStream.Close();
                }
            }
            catch (Exception ex)
            {
                if (hidStream != null)
                {
                    hidStream.Flush();
                    hidStream.Close();
                }
                LogHelper.WriteLog("DevOpenForSet Exception" + ex.ToString());
                targetDev = null;
                return false;
            }

            nSetReportStatus = 0;
            return bCmdStatus;
        }


        /// <summary>
        /// Picks fixed reply offsets by CMD name; an unknown name returns an empty string, and a
        /// buffer shorter than the offsets throws.
        /// </summary>
        public string BufferReadParser(byte[] buf, string CMD)
        {
            string strOut = string.Empty;
            byte[] sChar = new byte[15];
            int nOut = 0;

            Array.Clear(sChar, 0, sChar.Length);

            switch (CMD)
            {
                case "FW":
                    strOut = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D2}", buf[7], buf[8], buf[9], buf[10]);
                    break;
                case "BLFW":
                    strOut = string.Format("{0:X2}.{1:X2}.{2:X2}.{3:X2}", buf[9], buf[10], buf[11], buf[12]);
                    break;
                case "StickFW":
                    strOut = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D2}", buf[0], buf[1], buf[2], buf[3]);
                    break;
                case "XBoxFW":
                    strOut = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D2}", buf[1], buf[2], buf[3], buf[4]);
                    break;
                case "ReadSN":
                    // Copies 15 bytes from offset 9 and decodes them as ASCII; zero padding stays
                    // in the string as NUL characters.
                    for (int i = 0; i < sChar.Length; i++)
                    {
                        sChar[i] = buf[i + 9];
                    }
                    strOut = System.Text.Encoding.ASCII.GetString(sChar);
                    break;
                case "WriteSN":
                    for (int i = 0; i < sChar.Length; i++)
                    {
                        sChar[i] = buf[i + 9];
                    }
                    strOut = System.Text.Encoding.ASCII.GetString(sChar);
                    break;
                case "GetEditionID":
                    strOut = string.Format("{0:X2}",  buf[10]);
                    break;
                case "SetEditionID":
                    strOut = string.Format("{0:X2}", buf[10]);
                    break;
                case "GetLayout":
                    strOut = string.Format("{0:X2}", buf[9]);
                    break;
                case "SetLayout":
                    strOut = string.Format("{0:X2}", buf[9]);
                    break;
                case "SetDPI":
                    // Big-endian 16-bit value from bytes 10 and 11: 0x03 and 0x20 give 3 × 256 +
                    // 32 = 800.
                    nOut = ((buf[10] << 8) + (buf[11]));
                    strOut = nOut.ToString();
                    break;
                case "GetDPI":
                    nOut = ((buf[10] << 8) + (buf[11]));
                    strOut = nOut.ToString();
                    break;
                case "XBoxReadSN":
                    for (int i = 0; i < sChar.Length; i++)
                    {
                        sChar[i] = buf[i + 1];
                    }
                    strOut = System.Text.Encoding.ASCII.GetString(sChar);
                    break;
                default:
                    break;
            }

            return strOut;
        }
    }
}
