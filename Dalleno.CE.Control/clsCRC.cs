using System;

namespace Dalleno.CE.Control
{

    /// <summary>
    /// Table-driven 16-bit CRC using polynomial 0x1021, processed MSB first, one byte per table
    /// lookup.
    /// </summary>
    public class clsCRC
    {
        private static ushort[] crc_table;

        private static void init_crc_table()
        {
            try
			{

            // The table entry for index q is the CRC of byte q fed through 8 shift steps starting
            // from zero. The table is filled locally and published only once complete.
            ushort[] table = new ushort[256];

            for (ushort q = 0; q <= 255; q++)
            {
                ushort crc = 0;
                ushort data;
                data = (ushort)(q << 8);

                for (int i = 0; i < 8; i++)
                {
                    if (((crc ^ data) & 0x8000) == 0x8000)
                    {
                        crc = (ushort)((crc << 1 ^ 0x1021) & 0xffff);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1 & 0xffff);
                    }
                    data = (ushort)(data << 1 & 0xffff);
                }
                table[q] = crc;
            }
            crc_table = table;
			}
			catch(Exception ex)
			{
				Utility.LogError("clsCRC.init_crc_table", ex.Message);
			}
        }

        public static ushort generate_crc(byte[] parrBytes)
        {
			try
			{

            // The table is built lazily on first use. Two threads making that first call at the
            // same time may both build it, but neither sees it before it is full.
            if (crc_table == null)
                init_crc_table();

            // Non-zero starting value. Results only match peers that use the same seed. An empty
            // array returns 0x08ae.
            ushort crc = 0x08ae;
            ushort tbl_idx;

            for (int i = 0; i < parrBytes.Length; i++)
            {
                tbl_idx = (ushort)((crc >> 8 ^ parrBytes[i]) & 0xff);
                crc = (ushort)((crc << 8 ^ crc_table[tbl_idx]) & 0xffff);
            }
            return (ushort)(crc & 0xffff);
			}
			catch(Exception ex)
			{
    			Utility.LogError("clsCRC.generate_crc", ex.Message);
				// A null array is logged and returns 0, which cannot be told apart from a real CRC
				// of 0.
				return 0;
			}
        }
    }
}
