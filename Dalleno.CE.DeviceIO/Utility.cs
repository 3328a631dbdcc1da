/*
 * Static helpers for a device I/O layer: timestamped appends to error, event and trace log files,
 * conversions between byte arrays and strings (one byte per char, or two bytes per char in
 * BitConverter's byte order), and a table-driven 16-bit checksum. Every checksum method feeds
 * bytes one at a time through update_crc, which builds the shared lookup table on first use. Most
 * helpers catch their own exceptions, report them through LogError and return a fallback value
 * (zero, false, null, an empty array or the partial string) instead of throwing. Each log write
 * ends with a 100 ms sleep, so logging blocks the calling thread.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Threading;
namespace Dalleno.CE.DeviceIO
{
   /// <summary>
   /// general helpers: logging, byte/string conversion and checksums
   /// </summary>
   public class Utility
   {
      //lookup table for checksum calculation
      private static ushort[] crc_table;

      //folders the logs are written to
      public static string MainPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      /// <summary>
      /// Both paths are the folder of the executing assembly, taken from its Location.
      /// </summary>
      public static string LogPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

      /// <summary>
      /// Every member is static, so an instance carries no state.
      /// </summary>
      public Utility()
      {
      }

      public static string GetGlobalString(string pstrName)
      {
         return pstrName;
      }

      /// <summary>
      /// append an error line to the error log
      /// </summary>
      public static void LogError(string pstrWhere, string pstrException)
      {
         // Failures here are swallowed rather than logged, because reporting them through LogError
         // would call back into this same method.
         try
         {
            FileInfo objFile;
            // MainPath is used only when LogPath has been set to an empty string, and that branch
            // writes to a different file name.
            if (LogPath != "")
               objFile = new FileInfo(LogPath + "\\~Dalleno.CE.DeviceIO.error.log");
            else
               objFile = new FileInfo(MainPath + "\\~CEIO.error.log");

            // AppendText creates the file if it is absent, and the using block closes it after
            // each line, so every call reopens the file.
            using (StreamWriter objWriter = objFile.AppendText())
            {
               // Line layout: short date, long time, a tab, the location, a tab, then the message.
               objWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrWhere + ":\t" + pstrException);
            }
         }
         catch
         {
         }
         // The pause runs even when the write failed, so each call costs at least 100 ms on the
         // caller's thread.
         Thread.Sleep(100);
      }

      /// <summary>
      /// append a line to the event log
      /// </summary>
      public static void LogEvent(string pstrMessage)
      {
         try
         {
            FileInfo objFile;
            if (LogPath != "")
               objFile = new FileInfo(LogPath + "\\~Dalleno.CE.DeviceIO.event.log");
            else
               objFile = new FileInfo(MainPath + "\\~Dalleno.CE.DeviceIO.event.log");

            using (StreamWriter objWriter = objFile.AppendText())
            {
               objWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrMessage);
            }
         }
         catch (Exception exc)
         {
            // A failed event write is recorded in the error log instead.
            LogError("utility.LogEvent", exc.Message);
         }
         Thread.Sleep(100);
      }

      /// <summary>
      /// append the passed bytes to the trace log
      /// </summary>
      public static void LogTrace(string pstrDirection, byte[] parrBytes, int pintNumber)
      {
         try
         {
            // A zero or negative count writes nothing; unlike ByteArrayToString, zero here does
            // not mean the whole array.
            if (pintNumber <= 0)
               return;

            FileInfo objFile;
            if (LogPath != "")
               objFile = new FileInfo(LogPath + "\\~Dalleno.CE.DeviceIO.trace.log");
            else
               objFile = new FileInfo(MainPath + "\\~Dalleno.CE.DeviceIO.trace.log");

            using (StreamWriter objWriter = objFile.AppendText())
            {
               // Bytes become chars one for one, so control and non-printable bytes go into the
               // log as they are.
               string strData = ByteArrayToString(parrBytes, pintNumber);
               objWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrDirection + " " + strData);
            }
         }
         catch (Exception exc)
         {
            LogError("utility.LogTrace", exc.Message);
         }
         Thread.Sleep(100);
      }

      /// <summary>
      /// append a single byte to the trace log
      /// </summary>
      public static void LogTrace(string pstrDirection, byte pByte)
      {
         try
         {
            // This overload writes under MainPath and does not consult LogPath.
            FileInfo objFile = new FileInfo(MainPath + "\\~Dalleno.CE.DeviceIO.trace.log");
            using (StreamWriter objWriter = objFile.AppendText())
            {
               // Convert.ToChar gives the char with the same code as the byte, in the range 0 to
               // 255.
               objWriter.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":\t" + pstrDirection + " " + Convert.ToChar(pByte).ToString());
            }
         }
         catch (Exception exc)
         {
            LogError("utility.LogTrace", exc.Message);
         }
         Thread.Sleep(100);
      }

      /// <summary>
      /// calculate the checksum of the passed bytes, returned high byte first
      /// </summary>
      public static byte[] CalcCRC16AsByteArray(byte[] parrBytesIn)
      {
         ushort intCRC = 0;
         byte[] arrResult = new byte[2];
         try
         {
            // A null input returns the two zero bytes the array was created with.
            if (parrBytesIn != null)
            {
               for (int x = 0; x < parrBytesIn.Length; x++)
               {
                  intCRC = update_crc(intCRC, parrBytesIn[x]);
               }
               // Splits the value high byte first: 0x1234 gives arrResult[1] = 0x34, then (0x1234
               // - 0x34) / 256 = 0x12 in arrResult[0]; subtracting the low byte first makes the
               // division exact.
               arrResult[1] = (byte)(intCRC % 256);
               arrResult[0] = (byte)((intCRC - arrResult[1]) / 256);
            }
            return arrResult;
         }
         catch (Exception exc)
         {
            LogError("utility.CalcCRC16AsByteArray", exc.Message);
            return arrResult;
         }
      }

      /// <summary>
      /// calculate the checksum of the passed bytes between the indexes given (inclusive)
      /// </summary>
      public static ushort CalcCRC16(byte[] parrBytesIn, int pintIndexStart, int pintIndexEnd)
      {
         try
         {
            ushort intCRC = 0;
            if (parrBytesIn != null)
            {
               // Both indexes are inclusive, so start 0 and end 3 covers four bytes; an end past
               // the array throws and the catch returns 0.
               for (int x = pintIndexStart; x <= pintIndexEnd; x++)
               {
                  intCRC = update_crc(intCRC, parrBytesIn[x]);
               }
               return intCRC;
            }
            return 0;
         }
         catch (Exception exc)
         {
            LogError("utility.CalcCRC16", exc.Message);
            return 0;
         }
      }

      /// <summary>
      /// check the checksum of the passed bytes against the given high and low bytes
      /// </summary>
      public static bool CheckCRC16(byte[] parrBytesIn, int pintIndexStart, int pintIndexEnd, byte pbytHighCRCByte, byte pbytLowCRCByte)
      {
         try
         {
            ushort intCRC = 0;
            // Rebuilt high byte first, the order CalcCRC16AsByteArray returns: high 0x12 and low
            // 0x34 give 0x1234.
            ushort intExpected = (ushort)(pbytHighCRCByte * 256 + pbytLowCRCByte);
            if (parrBytesIn != null)
            {
               for (int x = pintIndexStart; x <= pintIndexEnd; x++)
               {
                  intCRC = update_crc(intCRC, parrBytesIn[x]);
               }
               return intCRC == intExpected;
            }
            // A null array counts as a failed check, the same result as a mismatch or an
            // exception.
            return false;
         }
         catch (Exception exc)
         {
            LogError("utility.CheckCRC16", exc.Message);
            return false;
         }
      }

      /// <summary>
      /// copy part of a byte array, the rest of it from pintStart when pintNumber is 0
      /// </summary>
      public static byte[] ByteArrayToByteArray(byte[] parrBytesIn, int pintStart, int pintNumber)
      {
         try
         {
            // A count of 0 copies from pintStart to the end; nothing left to copy returns null.
            if (pintNumber == 0)
               pintNumber = parrBytesIn.Length - pintStart;
            if (pintNumber == 0)
               return null;

            // A negative count or a range running past the end throws inside the try and returns
            // null; for example length 10, start 4, count 0 copies bytes 4 through 9.
            byte[] arrResult = new byte[pintNumber];
            for (int x = 0; x < pintNumber; x++)
            {
               arrResult[x] = parrBytesIn[pintStart + x];
            }
            return arrResult;
         }
         catch (Exception exc)
         {
            LogError("utility.ByteArrayToByteArray", exc.Message);
            return null;
         }
      }

      /// <summary>
      /// One byte per char; Convert.ToByte throws for any char above 255, and a null string throws
      /// on ToCharArray, so both end in an empty array rather than a partial one.
      /// </summary>
      public static byte[] StringToByteArray(string pstrStringIn)
      {
         byte[] arrResult;
         try
         {
            char[] arrChars = pstrStringIn.ToCharArray();
            arrResult = new byte[arrChars.Length];
            for (int x = 0; x < arrChars.Length; x++)
            {
               arrResult[x] = Convert.ToByte(arrChars[x]);
            }
            return arrResult;
         }
         catch (Exception exc)
         {
            LogError("utility.StringToByteArray", exc.Message);
            arrResult = new byte[0];
            return arrResult;
         }
      }

      /// <summary>
      /// Two bytes per char from BitConverter.GetBytes, so on a little-endian device "AB" gives 41
      /// 00 42 00; ByteArrayToUnicodeString reverses this.
      /// </summary>
      public static byte[] UnicodeStringToByteArray(string pstrStringIn)
      {
         byte[] arrResult;
         try
         {
            char[] arrChars = pstrStringIn.ToCharArray();
            arrResult = new byte[arrChars.Length * 2];
            int intIndex = 0;
            for (int x = 0; x < arrChars.Length; x++)
            {
               arrResult[intIndex] = BitConverter.GetBytes(arrChars[x])[0];
               intIndex++;
               arrResult[intIndex] = BitConverter.GetBytes(arrChars[x])[1];
               intIndex++;
            }
            return arrResult;
         }
         catch (Exception exc)
         {
            LogError("utility.UnicodeStringToByteArray", exc.Message);
            arrResult = new byte[0];
            return arrResult;
         }
      }

      /// <summary>
      /// A count of 0 means the whole array; a count past the end throws and the characters built
      /// so far are returned, so a short array yields a shorter string, not an error.
      /// </summary>
      public static string ByteArrayToString(byte[] parrBytesIn, int pintNumber)
      {
         string strResult = "";
         try
         {
            if (pintNumber == 0)
               pintNumber = parrBytesIn.Length;

            for (int x = 0; x < pintNumber; x++)
            {
               strResult = strResult + Convert.ToChar(parrBytesIn[x]);
            }
            return strResult;
         }
         catch (Exception exc)
         {
            LogError("utility.ByteArrayToString", exc.Message);
            return strResult;
         }
      }

      /// <summary>
      /// Each element must be a boxed byte; any other element type fails the unboxing cast, and the
      /// string built so far is returned.
      /// </summary>
      public static string ByteArrayToString(ArrayList parrBytesIn, int pintNumber)
      {
         string strResult = "";
         try
         {
            if (pintNumber == 0)
               pintNumber = parrBytesIn.Count;

            for (int x = 0; x < pintNumber; x++)
            {
               strResult = strResult + Convert.ToChar((byte)parrBytesIn[x]);
            }
            return strResult;
         }
         catch (Exception exc)
         {
            LogError("utility.ByteArrayToString", exc.Message);
            return strResult;
         }
      }

      /// <summary>
      /// Reads two bytes per char; with an odd count the last step still reads two bytes, one
      /// beyond the count, and if that runs off the array the partial string is returned.
      /// </summary>
      public static string ByteArrayToUnicodeString(byte[] parrBytesIn, int pintNumber)
      {
         string strResult = "";
         try
         {
            if (pintNumber == 0)
               pintNumber = parrBytesIn.Length;

            for (int x = 0; x < pintNumber; x += 2)
            {
               strResult = strResult + BitConverter.ToChar(parrBytesIn, x);
            }
            return strResult;
         }
         catch (Exception exc)
         {
            LogError("utility.ByteArrayToUnicodeString", exc.Message);
            return strResult;
         }
      }

      /// <summary>
      /// build the checksum lookup table: polynomial 0x1021 reflected (0x8408), which with the
      /// inversions in update_crc gives the standard CRC-16/X-25
      /// </summary>
      private static void init_crc_table()
      {
         try
         {
            // Entry x is x shifted right eight times, XORed with 0x8408 whenever the bit shifted
            // out is 1; for x = 1 the steps run 0x8408, 0x4204, 0x2102, 0x1081, 0x8C48, 0x4624,
            // 0x2312, giving 0x1189.
            crc_table = new ushort[256];
            for (int x = 0; x < 256; x++)
            {
               ushort intValue = (ushort)x;
               for (int y = 0; y < 8; y++)
               {
                  if ((intValue & 1) == 1)
                     intValue = (ushort)(0x8408 ^ (intValue >> 1));
                  else
                     intValue >>= 1;
               }
               crc_table[x] = intValue;
            }
         }
         catch (Exception exc)
         {
            LogError("utility.init_crc_table", exc.Message);
         }
      }

      /// <summary>
      /// add one byte to a running checksum
      /// </summary>
      private static ushort update_crc(ushort crc, byte pbt)
      {
         try
         {
            // Built on the first byte processed, so callers need no setup call before any checksum
            // method.
            if (crc_table == null)
               init_crc_table();

            // XOR with 0xFFFFFFFFUL and a cast to ushort inverts the low 16 bits, so a running
            // value of 0 enters the first step as 0xFFFF.
            ushort intValue = (ushort)(crc ^ 0xFFFFFFFFUL);
            // The low byte of value XOR input selects a table entry, which is XORed with the value
            // shifted right eight bits.
            intValue = (ushort)(crc_table[(intValue ^ pbt) & 0xFF] ^ (intValue >> 8));
            // Inverting again after each byte means the value returned is the finished checksum of
            // the bytes so far, and the next call undoes that inversion.
            return (ushort)(intValue ^ 0xFFFFFFFFUL);
         }
         catch (Exception exc)
         {
            LogError("utility.update_crc", exc.Message);
            // On failure 0 is returned, and callers pass it back in as the next running value.
            return 0;
         }
      }
   }
}
