/* Stand-in for Windows CE's ceddk.dll: a plain replacement, not the real library. It holds its own
   16-bit I/O-port space in memory, so a byte written at an address reads back from it.
   Built into libceddk.so, which Mono loads for ceddk.dll. */
static volatile unsigned char ports[65536];

unsigned char READ_PORT_UCHAR(unsigned short address)
{
	return ports[address];
}

void WRITE_PORT_UCHAR(unsigned short address, unsigned char data)
{
	ports[address] = data;
}
