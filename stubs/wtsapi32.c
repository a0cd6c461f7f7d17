/* Stand-in for Windows' session API (wtsapi32.dll), built as libwtsapi32.so beside AutoUpdate.exe off Windows.
   Answers the session's user name (field 5) from this process's user and its domain name (field 7) from the
   host name, as a malloc'd UTF-16 string whose byte count includes the terminator. Other fields fail. */
#include <iconv.h>
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int WTSQuerySessionInformationW(void *server, unsigned int session, int field, char **data, unsigned int *bytes) {
    char host[256] = "";
    const char *text = NULL;
    struct passwd *user;
    (void)server; (void)session;
    *data = NULL; *bytes = 0;
    if (field == 5 && (user = getpwuid(geteuid())) != NULL) text = user->pw_name;
    else if (field == 7 && gethostname(host, sizeof host - 1) == 0) text = host;
    if (text == NULL) return 0;
    size_t in = strlen(text), out = 2 * in + 2;
    char *buffer = calloc(1, out), *from = (char *)text, *to = buffer;
    iconv_t utf16 = iconv_open("UTF-16LE", "UTF-8");
    if (buffer == NULL || utf16 == (iconv_t)-1 || iconv(utf16, &from, &in, &to, &out) == (size_t)-1) {
        if (utf16 != (iconv_t)-1) iconv_close(utf16);
        free(buffer);
        return 0;
    }
    iconv_close(utf16);
    *data = buffer;
    *bytes = (unsigned int)(to - buffer) + 2;
    return 1;
}

void WTSFreeMemory(void *data) { free(data); }
