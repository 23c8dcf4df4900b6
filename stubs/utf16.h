/* Part of the stand-ins for Windows' DLLs: text crosses to the program's side as UTF-16. */
#include <iconv.h>
#include <stdint.h>

/* Converts the *len bytes at in into out, which holds size bytes, and returns the bytes written;
   *len is left with the bytes that did not fit. */
static int convert(const char *to, const char *from, char *in, size_t *len, char *out, size_t size)
{
    iconv_t cd = iconv_open(to, from);
    char *end = out;
    iconv(cd, &in, len, &end, &size);
    iconv_close(cd);
    return end - out;
}
