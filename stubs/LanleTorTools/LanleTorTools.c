/*
 * Stand-in for the maker's native library LanleTorTools.dll, which hands a terminal's attendance
 * records to the access-control server. It connects to nothing: each call appends one line with
 * the four values, tab-separated, to LanleTorTools_RtLog.txt in the working folder.
 * Build: gcc -shared -fPIC -o libLanleTorTools.so LanleTorTools.c
 */
#include <stdio.h>

/* Returns 1 when the entry was written, 0 when it was not (empty XML, file not writable). */
int Seltalor3_SW5_ZK_PushServer_RtLog(const char *clientIP, const char *readerIP,
                                      const char *readerSerialNumber, const char *xml)
{
    FILE *file;
    int written;

    if (xml == NULL || xml[0] == '\0')
        return 0;

    file = fopen("LanleTorTools_RtLog.txt", "a");
    if (file == NULL)
        return 0;

    written = fprintf(file, "%s\t%s\t%s\t%s\n", clientIP ? clientIP : "", readerIP ? readerIP : "",
                      readerSerialNumber ? readerSerialNumber : "", xml) > 0;
    return (fclose(file) == 0 && written) ? 1 : 0;
}
