/*
 * STAND-IN for the Windows print spooler (winspool.drv). Not the spooler: a small native library
 * exporting only the calls the worker's cUsbRawPrinterPort imports, with the same struct layouts
 * and UTF-16 strings. It lists one printer (WINSPOOL_STUB_PRINTER, default "ESCPOS-StandIn"),
 * writes each RAW job's bytes to WINSPOOL_STUB_DIR/job-<pid>-<id>.bin (default /tmp/winspool-jobs) and
 * reports the printer status written in WINSPOOL_STUB_DIR/status (hex; missing = ready).
 * Errors are reported through errno, which .NET reads as the last Win32 error on Linux.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_PRINTER_NAME 1801
#define JOB_STATUS_DELETED 0x100
#define JOB_STATUS_PRINTED 0x80
#define MAX_JOBS 4096

typedef struct { wchar16 *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1;
typedef struct { uint16_t y, mo, dow, d, h, mi, s, ms; } SYSTEMTIME;
typedef struct {
    uint32_t JobId;
    wchar16 *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    uint32_t Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1;
typedef struct {
    wchar16 *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    wchar16 *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

typedef struct { FILE *job; int jobId; } HANDLE_DATA;

static uint32_t job_status[MAX_JOBS];
static int next_job = 1;

static const char *env_or(const char *name, const char *def) {
    const char *v = getenv(name);
    return v && *v ? v : def;
}
static const char *printer_name(void) { return env_or("WINSPOOL_STUB_PRINTER", "ESCPOS-StandIn"); }
static const char *job_dir(void) { return env_or("WINSPOOL_STUB_DIR", "/tmp/winspool-jobs"); }

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* Compares a UTF-16 name with an ASCII/UTF-8 name (printer names here are ASCII). */
static int wequals(const wchar16 *w, const char *a) {
    size_t n = strlen(a);
    if (wlen(w) != n) return 0;
    for (size_t i = 0; i < n; i++) if (w[i] != (unsigned char)a[i]) return 0;
    return 1;
}

/* Copies an ASCII string as UTF-16 at *cursor and returns its address. */
static wchar16 *put(char **cursor, const char *s) {
    wchar16 *w = (wchar16 *)*cursor;
    size_t n = strlen(s);
    for (size_t i = 0; i < n; i++) w[i] = (unsigned char)s[i];
    w[n] = 0;
    *cursor += (n + 1) * sizeof(wchar16);
    return w;
}

static uint32_t printer_status(void) {
    char path[1024];
    snprintf(path, sizeof path, "%s/status", job_dir());
    FILE *f = fopen(path, "r");
    unsigned int st = 0;
    if (f) { if (fscanf(f, "%x", &st) != 1) st = 0; fclose(f); }
    return st;
}

static const char *PORT = "USB001", *DRIVER = "Stand-in ESC/POS driver";

static int info2_size(void) {
    return (int)(sizeof(PRINTER_INFO_2) + (strlen(printer_name()) + strlen(PORT) + strlen(DRIVER) + 3) * sizeof(wchar16));
}

static void fill_info2(void *buf) {
    PRINTER_INFO_2 *p = (PRINTER_INFO_2 *)buf;
    memset(p, 0, sizeof *p);
    char *cursor = (char *)buf + sizeof *p;
    p->pPrinterName = put(&cursor, printer_name());
    p->pPortName = put(&cursor, PORT);
    p->pDriverName = put(&cursor, DRIVER);
    p->Status = printer_status();
}

int OpenPrinterW(const wchar16 *name, void **handle, void *defaults) {
    (void)defaults;
    if (!handle || !wequals(name, printer_name())) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    *handle = calloc(1, sizeof(HANDLE_DATA));
    return *handle != NULL;
}

int ClosePrinter(void *h) {
    HANDLE_DATA *d = h;
    if (!d) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (d->job) fclose(d->job);
    free(d);
    return 1;
}

int StartDocPrinterW(void *h, int level, DOC_INFO_1 *doc) {
    HANDLE_DATA *d = h;
    (void)doc;
    if (!d || level != 1 || next_job >= MAX_JOBS) { errno = ERROR_INVALID_PARAMETER; return 0; }
    mkdir(job_dir(), 0777);
    char path[1024];
    int id = next_job++;
    snprintf(path, sizeof path, "%s/job-%d-%d.bin", job_dir(), (int)getpid(), id);
    d->job = fopen(path, "wb");
    if (!d->job) return 0; /* errno set by fopen */
    d->jobId = id;
    job_status[id] = 0;
    return id;
}

int StartPagePrinter(void *h) { return h != NULL; }
int EndPagePrinter(void *h) { return h != NULL; }

int WritePrinter(void *h, const void *bytes, int count, int *written) {
    HANDLE_DATA *d = h;
    if (!d || !d->job || count < 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    size_t n = fwrite(bytes, 1, (size_t)count, d->job);
    if (written) *written = (int)n;
    return n == (size_t)count;
}

int EndDocPrinter(void *h) {
    HANDLE_DATA *d = h;
    if (!d || !d->job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    fclose(d->job);
    d->job = NULL;
    job_status[d->jobId] = JOB_STATUS_PRINTED;
    return 1;
}

int GetPrinterW(void *h, int level, void *buf, int cbBuf, int *needed) {
    if (!h || level != 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int need = info2_size();
    if (needed) *needed = need;
    if (!buf || cbBuf < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    fill_info2(buf);
    return 1;
}

int EnumPrintersW(int flags, const wchar16 *name, int level, void *buf, int cbBuf, int *needed, int *returned) {
    (void)flags; (void)name;
    if (level != 2) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int need = info2_size();
    if (needed) *needed = need;
    if (returned) *returned = 0;
    if (!buf || cbBuf < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    fill_info2(buf);
    if (returned) *returned = 1;
    return 1;
}

int GetJobW(void *h, int jobId, int level, void *buf, int cbBuf, int *needed) {
    if (!h || level != 1 || jobId <= 0 || jobId >= next_job || (job_status[jobId] & JOB_STATUS_DELETED)) {
        if (needed) *needed = 0;
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (needed) *needed = (int)sizeof(JOB_INFO_1);
    if (!buf || cbBuf < (int)sizeof(JOB_INFO_1)) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    JOB_INFO_1 *j = buf;
    memset(j, 0, sizeof *j);
    j->JobId = (uint32_t)jobId;
    j->Status = job_status[jobId];
    return 1;
}

int SetJobW(void *h, int jobId, int level, void *job, int command) {
    (void)level; (void)job;
    if (!h || jobId <= 0 || jobId >= next_job) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (command == 5 /* JOB_CONTROL_DELETE */) job_status[jobId] |= JOB_STATUS_DELETED;
    return 1;
}
