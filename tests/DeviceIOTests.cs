/*
 * Checks the DeviceIO helpers: one-byte-per-char and UTF-16 conversions, byte slicing, and a
 * CRC-16 taken over an inclusive index range. It also checks that a byte written through
 * clsDirectIO at an address can be read back by a fresh instance.
 */
using System.Collections;
using Dalleno.CE.DeviceIO;
using Xunit;

namespace Dalleno.CE.Tests
{
	public class DeviceIOConversionAndCrcTests
	{
		[Fact]
		public void StringsAndBytesConvertBothWays()
		{
			// Each char becomes one byte, so U+00FF still fits. A length of 0 converts the whole
			// array, and 2 stops after two bytes.
			byte[] arrAscii = Utility.StringToByteArray("AB\u00ff");
			Assert.Equal(new byte[] { 65, 66, 255 }, arrAscii);
			Assert.Equal("AB\u00ff", Utility.ByteArrayToString(arrAscii, 0));
			Assert.Equal("AB", Utility.ByteArrayToString(arrAscii, 2));
			Assert.Equal("AB", Utility.ByteArrayToString(new ArrayList { (byte)65, (byte)66 }, 0));

			byte[] arrUnicode = Utility.UnicodeStringToByteArray("A\u20ac");
			Assert.Equal(new byte[] { 0x41, 0, 0xac, 0x20 }, arrUnicode);
			Assert.Equal("A\u20ac", Utility.ByteArrayToUnicodeString(arrUnicode, 0));

			// U+0100 cannot fit in one byte, so the whole result is empty.
			Assert.Empty(Utility.StringToByteArray("A\u0100"));
		}

		[Fact]
		public void ByteArrayToByteArrayCopiesSliceOrWhole()
		{
			byte[] arrIn = { 1, 2, 3, 4 };
			Assert.Equal(new byte[] { 2, 3 }, Utility.ByteArrayToByteArray(arrIn, 1, 2));
			// Length 0 copies the whole array. Start 3 plus length 2 runs past the four bytes, so
			// the result is null.
			Assert.Equal(arrIn, Utility.ByteArrayToByteArray(arrIn, 0, 0));
			Assert.Null(Utility.ByteArrayToByteArray(arrIn, 3, 2));
		}

		[Fact]
		public void Crc16BytesAgreeWithRangeAndCheck()
		{
			byte[] arrData = Utility.StringToByteArray("CMDRS<12>");
			byte[] arrCRC = Utility.CalcCRC16AsByteArray(arrData);
			// The byte form is high byte first, and the range end is an inclusive index, so Length
			// - 1 covers the whole frame.
			Assert.Equal(arrCRC[0] * 256 + arrCRC[1], Utility.CalcCRC16(arrData, 0, arrData.Length - 1));
			Assert.NotEqual(0, arrCRC[0] * 256 + arrCRC[1]);
			Assert.True(Utility.CheckCRC16(arrData, 0, arrData.Length - 1, arrCRC[0], arrCRC[1]));
			// CRC-16/X-25 (0x1021 reflected, init and final XOR 0xFFFF): check value of "123456789"
			Assert.Equal(new byte[] { 0x90, 0x6E }, Utility.CalcCRC16AsByteArray(Utility.StringToByteArray("123456789")));
			Assert.NotEqual(Utility.CalcCRC16(arrData, 0, 3), Utility.CalcCRC16(arrData, 0, 4));
			arrData[2] ^= 1;
			Assert.False(Utility.CheckCRC16(arrData, 0, arrData.Length - 1, arrCRC[0], arrCRC[1]));
		}
	}

	public class DirectIOTests
	{
		[Fact]
		public void ByteWrittenAtAddressReadsBack()
		{
			// The reads use new instances, so the value stays with the address, and 0x378 and
			// 0x379 keep separate values.
			Assert.True(new clsDirectIO(0x378).WriteByte(0xA5));
			Assert.True(new clsDirectIO(0x379).WriteByte(0x5A));
			Assert.Equal(0xA5, new clsDirectIO(0x378).ReadByte());
			Assert.Equal(0x5A, new clsDirectIO(0x379).ReadByte());
		}
	}
}
