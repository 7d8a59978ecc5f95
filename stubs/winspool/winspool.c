/*
 * STAND-IN for the Windows print spooler (winspool.drv), for machines without Windows.
 * It is not a spooler and prints nothing: it exports only the functions that GPLService's
 * PrinterManager and PrinterInterop call, with their signatures, structures and UTF-16 strings,
 * and keeps its queues as plain files under $WINSPOOL_STUB_DIR (default /var/spool/winspool-stub):
 *
 *   <printer>/            one folder a printer
 *   <printer>/<id>.job    the job: lines User=, Document=, Pages=, Copies= and the Status= that SetJob writes
 *   <printer>/<id>.spl    the job's spool data, returned by ReadPrinter on "<printer>,Job <id>"
 *   <printer>/printed/    where a resumed job goes: it has "printed" and left the queue
 *
 * Jobs are read from the files on every call, so a job whose Pages= grows is seen growing.
 * Errors are reported through errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
typedef uint16_t WORD;
typedef uint32_t DWORD;
typedef int32_t BOOL;

#define ERROR_INSUFFICIENT_BUFFER 122
#define JOB_STATUS_PAUSED 0x00000001
#define JOB_CONTROL_PAUSE 1
#define JOB_CONTROL_RESUME 2
#define JOB_CONTROL_CANCEL 3
#define JOB_CONTROL_DELETE 5
#define DEVMODE_SIZE 220
#define DM_COPIES 0x00000100

typedef struct { WORD wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;

typedef struct { WCHAR *pPrinterName; WCHAR *pServerName; DWORD Attributes; } PRINTER_INFO_4W;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
    DWORD Status, Priority, Position, TotalPages, PagesPrinted;
    SYSTEMTIME Submitted;
} JOB_INFO_1W;

typedef struct {
    DWORD JobId;
    WCHAR *pPrinterName, *pMachineName, *pUserName, *pDocument, *pNotifyName, *pDatatype,
          *pPrintProcessor, *pParameters, *pDriverName;
    void *pDevMode;
    WCHAR *pStatus;
    void *pSecurityDescriptor;
    DWORD Status, Priority, Position, StartTime, UntilTime, TotalPages, Size;
    SYSTEMTIME Submitted;
    DWORD Time, PagesPrinted;
} JOB_INFO_2W;

/* The leading part of DEVMODEW, up to dmCopies; the block handed out is DEVMODE_SIZE bytes. */
typedef struct {
    WCHAR dmDeviceName[32];
    WORD dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    short dmOrientation, dmPaperSize, dmPaperLength, dmPaperWidth, dmScale, dmCopies;
} DEVMODE_HEAD;

typedef struct {
    char printer[512];
    long job;          /* 0 for a printer handle, the job id for "Printer,Job N" */
    FILE *spool;
} STUB_HANDLE;

typedef struct {
    DWORD id;
    char user[256], document[512], status[64];
    DWORD pages;
    short copies;
} STUB_JOB;

static const char *root_dir(void)
{
    const char *dir = getenv("WINSPOOL_STUB_DIR");
    return dir && *dir ? dir : "/var/spool/winspool-stub";
}

/* Converts between UTF-8 and UTF-16LE; the result is malloc'ed and NUL-terminated. */
static char *convert(const char *to, const char *from, const char *in, size_t in_bytes, size_t *out_bytes)
{
    size_t capacity = in_bytes * 4 + 4, left = capacity;
    char *out = calloc(1, capacity), *cursor = out, *source = (char *)in;
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) { free(out); return NULL; }
    iconv(cd, &source, &in_bytes, &cursor, &left);
    iconv_close(cd);
    if (out_bytes) *out_bytes = capacity - left;
    return out;
}

static char *from_utf16(const WCHAR *text)
{
    size_t length = 0;
    while (text[length]) length++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, length * 2, NULL);
}

static size_t utf16_size(const char *text)
{
    size_t bytes;
    free(convert("UTF-16LE", "UTF-8", text, strlen(text), &bytes));
    return bytes + 2;
}

/* Copies text as UTF-16 to *cursor, advances it and returns where the string starts. */
static WCHAR *put_string(char **cursor, const char *text)
{
    size_t bytes;
    char *converted = convert("UTF-16LE", "UTF-8", text, strlen(text), &bytes);
    WCHAR *start = (WCHAR *)*cursor;
    memcpy(*cursor, converted, bytes);
    memset(*cursor + bytes, 0, 2);
    *cursor += bytes + 2;
    free(converted);
    return start;
}

static BOOL too_small(DWORD needed, DWORD size, DWORD *pcbNeeded)
{
    *pcbNeeded = needed;
    if (needed <= size) return 0;
    errno = ERROR_INSUFFICIENT_BUFFER;
    return 1;
}

static void job_path(char *path, size_t size, const char *printer, DWORD id, const char *ext)
{
    snprintf(path, size, "%s/%s/%u.%s", root_dir(), printer, id, ext);
}

static int read_job(const char *printer, DWORD id, STUB_JOB *job)
{
    char path[1024], line[1024];
    job_path(path, sizeof path, printer, id, "job");
    FILE *file = fopen(path, "r");
    if (!file) { errno = ENOENT; return 0; }
    memset(job, 0, sizeof *job);
    job->id = id;
    job->copies = 1;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "User")) snprintf(job->user, sizeof job->user, "%s", value);
        else if (!strcmp(line, "Document")) snprintf(job->document, sizeof job->document, "%s", value);
        else if (!strcmp(line, "Status")) snprintf(job->status, sizeof job->status, "%s", value);
        else if (!strcmp(line, "Pages")) job->pages = (DWORD)strtoul(value, NULL, 10);
        else if (!strcmp(line, "Copies")) job->copies = (short)atoi(value);
    }
    fclose(file);
    return 1;
}

static int compare_ids(const void *a, const void *b)
{
    DWORD x = *(const DWORD *)a, y = *(const DWORD *)b;
    return (x > y) - (x < y);
}

/* The ids of the .job files in a printer folder, in order; the array is malloc'ed. */
static DWORD *list_jobs(const char *printer, DWORD *count)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/%s", root_dir(), printer);
    DIR *dir = opendir(path);
    DWORD *ids = NULL, capacity = 0;
    *count = 0;
    if (!dir) return NULL;
    for (struct dirent *entry; (entry = readdir(dir));) {
        char *end;
        unsigned long id = strtoul(entry->d_name, &end, 10);
        if (end == entry->d_name || strcmp(end, ".job")) continue;
        if (*count == capacity) ids = realloc(ids, (capacity = capacity * 2 + 8) * sizeof *ids);
        ids[(*count)++] = (DWORD)id;
    }
    closedir(dir);
    qsort(ids, *count, sizeof *ids, compare_ids);
    return ids;
}

BOOL EnumPrintersW(DWORD Flags, WCHAR *Name, DWORD Level, char *pPrinterEnum, DWORD cbBuf,
                   DWORD *pcbNeeded, DWORD *pcReturned)
{
    (void)Flags; (void)Name;
    *pcReturned = 0;
    if (Level != 4) { errno = EINVAL; return 0; }
    DIR *dir = opendir(root_dir());
    if (!dir) { *pcbNeeded = 0; return 1; }
    char names[256][256];
    DWORD count = 0, needed = 0;
    for (struct dirent *entry; (entry = readdir(dir)) && count < 256;) {
        char path[1024];
        struct stat info;
        snprintf(path, sizeof path, "%s/%s", root_dir(), entry->d_name);
        if (entry->d_name[0] == '.' || stat(path, &info) || !S_ISDIR(info.st_mode)) continue;
        snprintf(names[count], sizeof names[count], "%s", entry->d_name);
        needed += sizeof(PRINTER_INFO_4W) + utf16_size(names[count++]);
    }
    closedir(dir);
    if (too_small(needed, cbBuf, pcbNeeded)) return 0;
    PRINTER_INFO_4W *info = (PRINTER_INFO_4W *)pPrinterEnum;
    char *cursor = pPrinterEnum + count * sizeof(PRINTER_INFO_4W);
    for (DWORD index = 0; index < count; index++) {
        info[index].pPrinterName = put_string(&cursor, names[index]);
        info[index].pServerName = NULL;
        info[index].Attributes = 0x40; /* PRINTER_ATTRIBUTE_LOCAL */
    }
    *pcReturned = count;
    return 1;
}

/* Opens "Printer" or "Printer,Job N"; the printer must be a folder of the queue root. */
BOOL OpenPrinterW(WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    char *name = from_utf16(pPrinterName), *job = strstr(name, ",Job "), path[1024];
    struct stat info;
    STUB_HANDLE *handle = calloc(1, sizeof *handle);
    if (job) { handle->job = atol(job + 5); *job = 0; }
    snprintf(handle->printer, sizeof handle->printer, "%s", name);
    free(name);
    snprintf(path, sizeof path, "%s/%s", root_dir(), handle->printer);
    if (stat(path, &info) || !S_ISDIR(info.st_mode)) {
        free(handle);
        *phPrinter = NULL;
        errno = 1801; /* ERROR_INVALID_PRINTER_NAME */
        return 0;
    }
    if (handle->job) {
        job_path(path, sizeof path, handle->printer, (DWORD)handle->job, "spl");
        handle->spool = fopen(path, "rb");
        if (!handle->spool) { free(handle); *phPrinter = NULL; errno = ENOENT; return 0; }
    }
    *phPrinter = handle;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    STUB_HANDLE *handle = hPrinter;
    if (!handle) return 0;
    if (handle->spool) fclose(handle->spool);
    free(handle);
    return 1;
}

BOOL EnumJobsW(void *hPrinter, DWORD FirstJob, DWORD NoJobs, DWORD Level, char *pJob, DWORD cbBuf,
               DWORD *pcbNeeded, DWORD *pcReturned)
{
    STUB_HANDLE *handle = hPrinter;
    *pcReturned = 0;
    if (!handle || Level != 1) { errno = EINVAL; return 0; }
    DWORD count, needed = 0, returned = 0;
    DWORD *ids = list_jobs(handle->printer, &count);
    STUB_JOB *jobs = calloc(count + 1, sizeof *jobs);
    for (DWORD index = FirstJob; index < count && returned < NoJobs; index++) {
        if (!read_job(handle->printer, ids[index], &jobs[returned])) continue;
        needed += sizeof(JOB_INFO_1W) + utf16_size(handle->printer)
                + utf16_size(jobs[returned].user) + utf16_size(jobs[returned].document);
        returned++;
    }
    free(ids);
    if (too_small(needed, cbBuf, pcbNeeded)) { free(jobs); return 0; }
    JOB_INFO_1W *info = (JOB_INFO_1W *)pJob;
    char *cursor = pJob + returned * sizeof(JOB_INFO_1W);
    for (DWORD index = 0; index < returned; index++) {
        memset(&info[index], 0, sizeof info[index]);
        info[index].JobId = jobs[index].id;
        info[index].pPrinterName = put_string(&cursor, handle->printer);
        info[index].pUserName = put_string(&cursor, jobs[index].user);
        info[index].pDocument = put_string(&cursor, jobs[index].document);
        info[index].Status = strcmp(jobs[index].status, "Paused") ? 0 : JOB_STATUS_PAUSED;
        info[index].Position = index + 1;
        info[index].TotalPages = jobs[index].pages;
    }
    free(jobs);
    *pcReturned = returned;
    return 1;
}

BOOL GetJobW(void *hPrinter, DWORD JobId, DWORD Level, char *pJob, DWORD cbBuf, DWORD *pcbNeeded)
{
    STUB_HANDLE *handle = hPrinter;
    STUB_JOB job;
    *pcbNeeded = 0;
    if (!handle || Level != 2) { errno = EINVAL; return 0; }
    if (!read_job(handle->printer, JobId, &job)) return 0;
    DWORD needed = sizeof(JOB_INFO_2W) + DEVMODE_SIZE + utf16_size(handle->printer)
                 + utf16_size(job.user) + utf16_size(job.document);
    if (too_small(needed, cbBuf, pcbNeeded)) return 0;
    memset(pJob, 0, needed);
    JOB_INFO_2W *info = (JOB_INFO_2W *)pJob;
    DEVMODE_HEAD *devmode = (DEVMODE_HEAD *)(pJob + sizeof(JOB_INFO_2W));
    char *cursor = pJob + sizeof(JOB_INFO_2W) + DEVMODE_SIZE;
    devmode->dmSize = DEVMODE_SIZE;
    devmode->dmFields = DM_COPIES;
    devmode->dmCopies = job.copies;
    info->JobId = job.id;
    info->pPrinterName = put_string(&cursor, handle->printer);
    info->pUserName = put_string(&cursor, job.user);
    info->pDocument = put_string(&cursor, job.document);
    info->pDevMode = devmode;
    info->Status = strcmp(job.status, "Paused") ? 0 : JOB_STATUS_PAUSED;
    info->TotalPages = job.pages;
    return 1;
}

/* Rewrites the job file with a new Status= line. */
static int write_status(const char *path, const char *status)
{
    char line[1024], *text = NULL;
    size_t length = 0;
    FILE *file = fopen(path, "r");
    if (!file) { errno = ENOENT; return 0; }
    FILE *memory = open_memstream(&text, &length);
    while (fgets(line, sizeof line, file))
        if (strncmp(line, "Status=", 7)) fputs(line, memory);
    fclose(file);
    if (length && text[length - 1] != '\n') fputc('\n', memory);
    fprintf(memory, "Status=%s\n", status);
    fclose(memory);
    file = fopen(path, "w");
    if (file) { fputs(text, file); fclose(file); }
    free(text);
    return file != NULL;
}

BOOL SetJobW(void *hPrinter, DWORD JobId, DWORD Level, void *pJob, DWORD Command)
{
    STUB_HANDLE *handle = hPrinter;
    char job[1024], spool[1024], printed[1024];
    (void)Level; (void)pJob;
    if (!handle) { errno = EINVAL; return 0; }
    job_path(job, sizeof job, handle->printer, JobId, "job");
    job_path(spool, sizeof spool, handle->printer, JobId, "spl");
    switch (Command) {
    case JOB_CONTROL_PAUSE:
        return write_status(job, "Paused");
    case JOB_CONTROL_RESUME:
        if (!write_status(job, "Printed")) return 0;
        snprintf(printed, sizeof printed, "%s/%s/printed", root_dir(), handle->printer);
        mkdir(printed, 0775);
        snprintf(printed, sizeof printed, "%s/%s/printed/%u.spl", root_dir(), handle->printer, JobId);
        rename(spool, printed);
        snprintf(printed, sizeof printed, "%s/%s/printed/%u.job", root_dir(), handle->printer, JobId);
        return rename(job, printed) == 0;
    case JOB_CONTROL_CANCEL:
    case JOB_CONTROL_DELETE:
        remove(spool);
        return remove(job) == 0;
    default:
        errno = EINVAL;
        return 0;
    }
}

BOOL ReadPrinter(void *hPrinter, void *pBuf, DWORD cbBuf, DWORD *pNoBytesRead)
{
    STUB_HANDLE *handle = hPrinter;
    *pNoBytesRead = 0;
    if (!handle || !handle->spool) { errno = EINVAL; return 0; }
    *pNoBytesRead = (DWORD)fread(pBuf, 1, cbBuf, handle->spool);
    return 1;
}
