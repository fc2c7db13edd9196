/* A stand-in for the Windows functions that ProcLens calls (ntdll, advapi32, kernel32, psapi),
 * used only on Linux, where the tests run. It answers from this machine's own state: /proc for
 * processes and memory, and services.tsv in the current directory as the service database
 * (name, display name, process id or 0 when stopped, description; tab-separated). It fills the
 * memory layouts of 64-bit Windows. The test project builds it into ntdll.dll.so, advapi32.dll.so,
 * kernel32.dll.so and psapi.dll.so; on Windows nothing is built and the real DLLs are used. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define STATUS_INFO_LENGTH_MISMATCH ((int32_t)0xC0000004)
#define STATUS_INVALID_INFO_CLASS ((int32_t)0xC0000003)
#define SPI_SIZE 0x100    /* SYSTEM_PROCESS_INFORMATION */
#define STI_SIZE 0x50     /* SYSTEM_THREAD_INFORMATION */
#define ESSP_SIZE 56      /* ENUM_SERVICE_STATUS_PROCESSW */
#define FILETIME_UNIX_EPOCH 116444736000000000LL

/* ---- helpers ---- */

/* UTF-8 to NUL-terminated UTF-16; returns the length in WCHARs. out may be NULL to measure. */
static size_t to_utf16(const char *s, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n;
}

static void put32(unsigned char *at, uint32_t v) { memcpy(at, &v, 4); }
static void put64(unsigned char *at, uint64_t v) { memcpy(at, &v, 8); }

static int read_file(const char *path, char *buf, size_t size)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = 0;
    return n > 0;
}

/* Fields of a /proc stat file after "(comm)", numbered as proc(5) numbers them (3 = state). */
struct stat_fields { char comm[64]; long long f[53]; };

static int read_stat(const char *path, struct stat_fields *st)
{
    char buf[4096];
    if (!read_file(path, buf, sizeof buf)) return 0;
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close) return 0;
    size_t len = (size_t)(close - open - 1);
    if (len >= sizeof st->comm) len = sizeof st->comm - 1;
    memcpy(st->comm, open + 1, len);
    st->comm[len] = 0;
    memset(st->f, 0, sizeof st->f);
    char *p = close + 2;
    for (int i = 3; i < 53 && *p; i++) {
        if (i == 3) { while (*p && *p != ' ') p++; continue; }
        st->f[i] = strtoll(p, &p, 10);
    }
    return 1;
}

/* 100 ns units from clock ticks. */
static long long ticks_to_100ns(long long ticks) { return ticks * 10000000LL / sysconf(_SC_CLK_TCK); }

static long long boot_time(void)
{
    char buf[16384];
    if (!read_file("/proc/stat", buf, sizeof buf)) return 0;
    char *b = strstr(buf, "\nbtime ");
    return b ? strtoll(b + 7, NULL, 10) : 0;
}

static long long start_filetime(long long boot, long long start_ticks)
{
    return FILETIME_UNIX_EPOCH + boot * 10000000LL + ticks_to_100ns(start_ticks);
}

static long long count_entries(const char *path)
{
    DIR *d = opendir(path);
    if (!d) return 0;
    long long n = 0;
    struct dirent *e;
    while ((e = readdir(d)))
        if (e->d_name[0] != '.') n++;
    closedir(d);
    return n;
}

static long long io_field(const char *text, const char *name)
{
    const char *at = strstr(text, name);
    return at ? strtoll(at + strlen(name), NULL, 10) : 0;
}

/* ---- ntdll ---- */

struct growing { unsigned char *data; size_t size, cap; };

static unsigned char *grow(struct growing *g, size_t add)
{
    if (g->size + add > g->cap) {
        g->cap = (g->size + add) * 2;
        g->data = realloc(g->data, g->cap);
    }
    unsigned char *at = g->data + g->size;
    memset(at, 0, add);
    g->size += add;
    return at;
}

/* One process record and its thread records; returns 0 when the process is gone. */
static int add_process(struct growing *g, int pid, long long boot)
{
    char path[64], io[1024] = "", statm[256];
    struct stat_fields st;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    if (!read_stat(path, &st)) return 0;

    size_t start = g->size;
    grow(g, SPI_SIZE);
    uint32_t threads = 0;
    snprintf(path, sizeof path, "/proc/%d/task", pid);
    DIR *tasks = opendir(path);
    struct dirent *e;
    while (tasks && (e = readdir(tasks))) {
        if (e->d_name[0] == '.') continue;
        struct stat_fields ts;
        char tpath[96];
        snprintf(tpath, sizeof tpath, "/proc/%d/task/%s/stat", pid, e->d_name);
        if (!read_stat(tpath, &ts)) continue;
        unsigned char *t = grow(g, STI_SIZE);
        put64(t + 0x00, ticks_to_100ns(ts.f[15]));          /* KernelTime */
        put64(t + 0x08, ticks_to_100ns(ts.f[14]));          /* UserTime */
        put64(t + 0x10, start_filetime(boot, ts.f[22]));    /* CreateTime */
        put64(t + 0x28, (uint64_t)pid);                     /* ClientId.UniqueProcess */
        put64(t + 0x30, (uint64_t)atoll(e->d_name));        /* ClientId.UniqueThread */
        threads++;
    }
    if (tasks) closedir(tasks);

    size_t name_len = to_utf16(st.comm, NULL);
    size_t name_bytes = ((name_len + 1) * 2 + 7) & ~(size_t)7;
    size_t name_at = g->size;
    to_utf16(st.comm, (WCHAR *)grow(g, name_bytes));

    unsigned char *p = g->data + start;
    put32(p + 0x04, threads);                               /* NumberOfThreads */
    put64(p + 0x20, start_filetime(boot, st.f[22]));        /* CreateTime */
    put64(p + 0x28, ticks_to_100ns(st.f[14]));              /* UserTime */
    put64(p + 0x30, ticks_to_100ns(st.f[15]));              /* KernelTime */
    *(uint16_t *)(p + 0x38) = (uint16_t)(name_len * 2);     /* ImageName.Length */
    *(uint16_t *)(p + 0x3A) = (uint16_t)(name_len * 2 + 2); /* ImageName.MaximumLength */
    put64(p + 0x40, name_at - start);                       /* ImageName.Buffer, made absolute later */
    put64(p + 0x50, (uint64_t)pid);                         /* UniqueProcessId */
    put64(p + 0x58, (uint64_t)st.f[4]);                     /* InheritedFromUniqueProcessId */
    snprintf(path, sizeof path, "/proc/%d/fd", pid);
    put32(p + 0x60, (uint32_t)count_entries(path));         /* HandleCount */
    put32(p + 0x64, (uint32_t)st.f[6]);                     /* SessionId */
    snprintf(path, sizeof path, "/proc/%d/statm", pid);
    long long pages_resident = 0, pages_shared = 0, page = sysconf(_SC_PAGESIZE);
    if (read_file(path, statm, sizeof statm))
        sscanf(statm, "%*s %lld %lld", &pages_resident, &pages_shared);
    put64(p + 0x90, (uint64_t)(pages_resident * page));                  /* WorkingSetSize */
    put64(p + 0xC8, (uint64_t)((pages_resident - pages_shared) * page)); /* PrivatePageCount */
    snprintf(path, sizeof path, "/proc/%d/io", pid);
    read_file(path, io, sizeof io);
    put64(p + 0xE8, (uint64_t)io_field(io, "rchar: "));    /* ReadTransferCount */
    put64(p + 0xF0, (uint64_t)io_field(io, "wchar: "));    /* WriteTransferCount */
    put32(p, (uint32_t)(g->size - start));                  /* NextEntryOffset, cleared on the last */
    return 1;
}

int32_t NtQuerySystemInformation(int32_t info_class, void *buffer, DWORD length, DWORD *return_length)
{
    if (info_class != 5) return STATUS_INVALID_INFO_CLASS; /* SystemProcessInformation only */

    struct growing g = { 0 };
    size_t count = 0, last = 0;
    long long boot = boot_time();
    DIR *proc = opendir("/proc");
    struct dirent *e;
    while (proc && (e = readdir(proc))) {
        int pid = atoi(e->d_name);
        if (pid <= 0) continue;
        size_t start = g.size;
        if (add_process(&g, pid, boot)) { last = start; count++; }
    }
    if (proc) closedir(proc);
    if (count) put32(g.data + last, 0);

    if (return_length) *return_length = (DWORD)g.size;
    if (g.size > length) { free(g.data); return STATUS_INFO_LENGTH_MISMATCH; }

    memcpy(buffer, g.data, g.size);
    /* Each record's ImageName.Buffer points at its text inside the caller's buffer. */
    unsigned char *rec = buffer;
    for (size_t i = 0; i < count; i++) {
        uint64_t offset;
        memcpy(&offset, rec + 0x40, 8);
        put64(rec + 0x40, (uint64_t)(uintptr_t)(rec + offset));
        rec += *(uint32_t *)rec;
    }
    free(g.data);
    return 0;
}

/* ---- advapi32: services.tsv as the service database ---- */

struct service { char name[256], display[256], description[1024]; DWORD pid; };

struct sc_handle { char name[256]; };

#define MAX_SERVICES 1024

/* Reads services.tsv into a list the caller frees; *n is how many services it holds. */
static struct service *read_services(int *n)
{
    struct service *list = calloc(MAX_SERVICES, sizeof *list);
    *n = 0;
    FILE *f = fopen("services.tsv", "r");
    if (!f) return list;
    char line[2048];
    while (*n < MAX_SERVICES && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *fields[4] = { line, "", "0", "" };
        for (int i = 1; i < 4; i++) {
            char *tab = strchr(fields[i - 1], '\t');
            if (!tab) break;
            *tab = 0;
            fields[i] = tab + 1;
        }
        if (!*fields[0]) continue;
        struct service *s = &list[(*n)++];
        snprintf(s->name, sizeof s->name, "%s", fields[0]);
        snprintf(s->display, sizeof s->display, "%s", fields[1]);
        s->pid = (DWORD)strtoul(fields[2], NULL, 10);
        snprintf(s->description, sizeof s->description, "%s", fields[3]);
    }
    fclose(f);
    return list;
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, DWORD access)
{
    return calloc(1, sizeof(struct sc_handle));
}

BOOL EnumServicesStatusExW(void *scm, int32_t info_level, DWORD service_type, DWORD service_state,
    unsigned char *buffer, DWORD buf_size, DWORD *bytes_needed, DWORD *returned, DWORD *resume,
    const WCHAR *group)
{
    if (info_level != 0) return 0; /* SC_ENUM_PROCESS_INFO only */
    int n;
    struct service *list = read_services(&n);
    size_t size = 0;
    DWORD count = 0;
    for (int pass = 0; pass < 2; pass++) {
        size_t strings = (size_t)count * ESSP_SIZE;
        count = 0;
        for (int i = 0; i < n; i++) {
            DWORD state = list[i].pid ? 4 : 1; /* SERVICE_RUNNING : SERVICE_STOPPED */
            if (!(service_state & (state == 4 ? 1 : 2))) continue; /* SERVICE_ACTIVE / SERVICE_INACTIVE */
            if (pass == 0) {
                size += ESSP_SIZE + (to_utf16(list[i].name, NULL) + to_utf16(list[i].display, NULL) + 2) * 2;
                count++;
                continue;
            }
            unsigned char *rec = buffer + (size_t)count++ * ESSP_SIZE;
            memset(rec, 0, ESSP_SIZE);
            put64(rec, (uint64_t)(uintptr_t)(buffer + strings));
            strings += (to_utf16(list[i].name, (WCHAR *)(buffer + strings)) + 1) * 2;
            put64(rec + 8, (uint64_t)(uintptr_t)(buffer + strings));
            strings += (to_utf16(list[i].display, (WCHAR *)(buffer + strings)) + 1) * 2;
            put32(rec + 16, 0x10);            /* dwServiceType: SERVICE_WIN32_OWN_PROCESS */
            put32(rec + 20, state);           /* dwCurrentState */
            put32(rec + 44, list[i].pid);     /* dwProcessId */
        }
        if (pass == 0 && size > buf_size) {
            *bytes_needed = (DWORD)size;
            *returned = 0;
            free(list);
            return 0; /* ERROR_MORE_DATA */
        }
    }
    free(list);
    *bytes_needed = 0;
    *returned = count;
    *resume = 0;
    return 1;
}

static WCHAR lower(WCHAR c) { return c >= 'A' && c <= 'Z' ? c | 0x20 : c; }

void *OpenServiceW(void *scm, const WCHAR *name, DWORD access)
{
    int n;
    struct service *all = read_services(&n);
    struct sc_handle *h = NULL;
    for (int i = 0; i < n && !h; i++) {
        WCHAR known[256];
        to_utf16(all[i].name, known);
        size_t k = 0; /* service names compare without regard to case */
        while (known[k] && lower(known[k]) == lower(name[k])) k++;
        if (!known[k] && !name[k]) {
            h = calloc(1, sizeof *h);
            snprintf(h->name, sizeof h->name, "%s", all[i].name);
        }
    }
    free(all);
    return h;
}

BOOL QueryServiceConfig2W(struct sc_handle *service, DWORD info_level, unsigned char *buffer, DWORD buf_size,
    DWORD *bytes_needed)
{
    if (info_level != 1) return 0; /* SERVICE_CONFIG_DESCRIPTION only */
    int n;
    struct service *all = read_services(&n);
    BOOL ok = 0;
    *bytes_needed = 0;
    for (int i = 0; i < n; i++) {
        if (strcmp(all[i].name, service->name) != 0) continue;
        /* SERVICE_DESCRIPTIONW: the pointer, then its text. */
        size_t size = 8 + (to_utf16(all[i].description, NULL) + 1) * 2;
        *bytes_needed = (DWORD)size;
        if (size <= buf_size) { /* else ERROR_INSUFFICIENT_BUFFER */
            put64(buffer, (uint64_t)(uintptr_t)(buffer + 8));
            to_utf16(all[i].description, (WCHAR *)(buffer + 8));
            ok = 1;
        }
        break;
    }
    free(all);
    return ok;
}

BOOL CloseServiceHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}

/* ---- kernel32 ---- */

struct process_handle { int pid; };

void *OpenProcess(DWORD desired_access, BOOL inherit, DWORD pid)
{
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    if (pid == 0 || access(path, F_OK) != 0) return NULL;
    struct process_handle *h = malloc(sizeof *h);
    h->pid = (int)pid;
    return h;
}

BOOL CloseHandle(void *handle)
{
    free(handle);
    return handle != NULL;
}

BOOL QueryFullProcessImageNameW(struct process_handle *process, DWORD flags, WCHAR *name, DWORD *size)
{
    char path[32], target[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", process->pid);
    ssize_t n = readlink(path, target, sizeof target - 1);
    if (n <= 0) return 0;
    target[n] = 0;
    size_t len = to_utf16(target, NULL);
    if (len + 1 > *size) return 0; /* ERROR_INSUFFICIENT_BUFFER */
    *size = (DWORD)to_utf16(target, name);
    return 1;
}

BOOL GlobalMemoryStatusEx(unsigned char *status)
{
    char buf[8192];
    if (!read_file("/proc/meminfo", buf, sizeof buf)) return 0;
    unsigned long long total = (unsigned long long)io_field(buf, "MemTotal:") * 1024;
    unsigned long long available = (unsigned long long)io_field(buf, "MemAvailable:") * 1024;
    put32(status + 4, total ? (DWORD)(100 * (total - available) / total) : 0); /* dwMemoryLoad */
    put64(status + 8, total);                                                   /* ullTotalPhys */
    put64(status + 16, available);                                              /* ullAvailPhys */
    return 1;
}

/* ---- psapi: a process's modules cannot be read here, as Windows answers for one it will not open ---- */

BOOL EnumProcessModulesEx(void *process, void **modules, DWORD cb, DWORD *needed, DWORD filter)
{
    *needed = 0;
    return 0;
}

BOOL GetModuleInformation(void *process, void *module, void *info, DWORD cb)
{
    return 0;
}

DWORD GetModuleFileNameExW(void *process, void *module, WCHAR *name, DWORD size)
{
    return 0;
}
