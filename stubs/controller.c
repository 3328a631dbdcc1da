/* Stand-in for the controller at the far end of the clsInterProcIO line: a plain replacement, not
   the real device. It reads CMD frames ("CMD", the command, '<', the params, '>') on stdin and
   answers each on stdout with "RSP", the code byte 128 and the frame's params between '<' and '>'.
   socat runs it on the far end of a null-modem pair:
   socat pty,raw,echo=0,link=/tmp/com3 EXEC:controller */
#include <unistd.h>

int main(void)
{
	unsigned char c, answer[4096] = {'R', 'S', 'P', 128, '<'};
	size_t length = 5;
	int matched = 0, depth = 0; /* letters of "CMD" matched; '<' still open in the params */
	while (read(0, &c, 1) == 1) {
		if (depth > 0) {
			depth += c == '<' ? 1 : c == '>' ? -1 : 0;
			if (length < sizeof answer - 1 && depth > 0)
				answer[length++] = c;
			if (depth == 0) {
				answer[length++] = '>';
				if (write(1, answer, length) != (ssize_t)length)
					return 1;
				length = 5;
				matched = 0;
			}
		} else if (matched == 3)
			depth = c == '<';
		else
			matched = c == "CMD"[matched] ? matched + 1 : c == 'C';
	}
	return 0;
}
