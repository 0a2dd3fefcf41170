/* Stand-in for the native TSCRST32.dll: the real cipher is not known here, so the encrypted text is the
   hexadecimal digits of the plain bytes. With text NULL it returns the plain length; otherwise it writes
   the plain bytes and a closing NUL into text and returns that length. */
#include <stdio.h>

unsigned int TSDecryptText(const char *cryptText, unsigned int lenIn, char *text)
{
    unsigned int len = lenIn / 2, i;
    if (text == NULL)
        return len;
    for (i = 0; i < len; i++)
        sscanf(cryptText + 2 * i, "%2hhx", (unsigned char *)&text[i]);
    text[len] = '\0';
    return len;
}
