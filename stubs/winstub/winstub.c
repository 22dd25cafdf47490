/*
 * A plain stand-in for two Windows functions that the diagnostics library calls (MiniDump.cs), for Linux under Mono;
 * not the Windows implementation. stubs/setup-host.sh builds it into /usr/local/lib/libpassly-winstub.so and maps
 * dbghelp.dll and kernel32.dll's GetCurrentThreadId to it in /etc/mono/config.
 *  - GetCurrentThreadId: the calling thread's id.
 *  - MiniDumpWriteDump: writes only a minidump header (signature "MDMP", version, no streams, time, the dump type as
 *    flags) to the file; Mono passes the file's descriptor as the handle. Returns TRUE when the header is written.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

struct minidump_header {
    uint32_t signature;
    uint32_t version;
    uint32_t number_of_streams;
    uint32_t stream_directory_rva;
    uint32_t check_sum;
    uint32_t time_date_stamp;
    uint64_t flags;
};

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

int MiniDumpWriteDump(void *process, uint32_t process_id, intptr_t file, uint32_t dump_type,
                      void *exception_param, void *user_stream_param, void *callback_param)
{
    struct minidump_header header = {
        0x504D444D, /* "MDMP" read as a little-endian 32-bit value */
        0xA793,     /* MINIDUMP_VERSION */
        0,
        sizeof(struct minidump_header),
        0,
        (uint32_t)time(NULL),
        dump_type
    };
    (void)process; (void)process_id; (void)exception_param; (void)user_stream_param; (void)callback_param;
    return write((int)file, &header, sizeof header) == (ssize_t)sizeof header;
}
