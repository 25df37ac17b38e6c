/*
 * Stand-in for the parts of Windows that DralaVik calls through P/Invoke: the Cloud Files API
 * (cldapi.dll) and a few kernel32.dll functions. Built for Linux so the program's own code runs
 * under Mono; Mono finds these as libcldapi.dll.so and libkernel32.dll.so beside the assembly.
 * This header is what the two libraries share: UTF-16 conversion, handles, and the one table of
 * placeholder state (kept in libcldapi.dll.so), keyed by a file's device and inode so that it
 * follows renames.
 */
#ifndef WINSTUB_H
#define WINSTUB_H

#include <stdint.h>
#include <sys/types.h>

/* How the two libraries encode placeholder state: kernel32 reports it, cldapi reads it back. */
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS 0x400000u
#define IO_REPARSE_TAG_CLOUD 0x9000001Au
#define CF_PIN_STATE_PINNED 1
#define CF_PIN_STATE_UNPINNED 2

typedef int32_t HRESULT;
typedef uint16_t WCHAR;

/* A handle from CfOpenFileWithOplock or CreateFileW: an open descriptor on the file. */
typedef struct stub_handle {
    int fd;
    char *path;
    dev_t dev;
    ino_t ino;
} stub_handle;

/* What the table knows of one file or folder. */
typedef struct stub_state {
    int placeholder;
    int on_disk;
    int in_sync;
    int pin;
} stub_state;

char *stub_utf8(const WCHAR *text);              /* malloc'd UTF-8 copy, NULL for NULL */
stub_handle *stub_open(const char *path);        /* NULL when the path does not exist */
void stub_close(stub_handle *handle);
stub_state stub_get_state(dev_t dev, ino_t ino); /* all zero for a file the table does not know */

#endif
