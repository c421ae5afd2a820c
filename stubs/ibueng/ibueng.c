/* Stand-in for the native backup engine library IBuEng.dll and for the online storage server
 * behind it, neither of which can be had here. Built as a Linux shared library under the same
 * file name, it exports the 18 calls that the host's service class loads and does their work on
 * local files:
 *   - rules live in the ICL file, one rule a line: "<type> <path>", type 0 includes a file or a
 *     folder with all below it, type 1 excludes;
 *   - the store is a folder per machine ID and backup set under the `path` argument, holding
 *     catalog.txt (one line a revision: file ID, revision, backup time, modification time, size,
 *     deleted flag, original path) and data/<file ID>.<revision> with each revision's content.
 * Calls are cdecl, strings UTF-16, BOOL 4 bytes. Arrays the host hands in are its buffers, their
 * capacity in the count passed by reference, which comes back as the count written. String
 * arrays handed back are malloc'd (the host frees them with Marshal.FreeCoTaskMem). Passkey, SSL
 * and redirector address are not used. Every call answers 0 or one of the codes below. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <utime.h>
#include "../utf16.h"

typedef int32_t BOOL;
typedef uint32_t (*ScanFunc)(int32_t reason, const wchar16 *directory, const wchar16 *file,
                             uint64_t byte_count, int64_t delta_byte_count);
typedef uint32_t (*TransferFunc)(int32_t phase, uint64_t bytes_to_transfer, uint64_t bytes_completed);
typedef uint32_t (*CancelCheckFunc)(void);
typedef uint32_t (*FailedFileFunc)(const wchar16 *path, uint32_t error_code);

/* reasons given to the scan callback */
#define SCAN_INCLUDED 0  /* counted by BuEngGetIncludedStat */
#define SCAN_CHANGED 1   /* backup: new or changed, stored as a new revision */
#define SCAN_UNCHANGED 2 /* backup: same size and modification time as stored */
#define SCAN_DELETED 3   /* backup: stored, no longer found, marked deleted */
#define SCAN_RESTORED 4  /* restore: written */

/* phases given to the transfer callback */
#define PHASE_BACKUP 1
#define PHASE_RESTORE 2

/* the overwrite choices, as the host's OverwriteStatus enum */
#define OVERWRITE_NEVER 0
#define OVERWRITE_NOPROMPT 1
#define OVERWRITE_PROMPT 2
#define OVERWRITE_RENAME 3

#define BUENG_OK 0u
#define BUENG_E_INVALID_ARG 0xB0E00001u
#define BUENG_E_RULE_FILE 0xB0E00002u
#define BUENG_E_NO_RULE 0xB0E00003u
#define BUENG_E_STORE 0xB0E00004u
#define BUENG_E_NO_BACKUP_SET 0xB0E00005u
#define BUENG_E_FILE_NOT_FOUND 0xB0E00006u
#define BUENG_E_REVISION_NOT_FOUND 0xB0E00007u
#define BUENG_E_CANCELLED 0xB0E00008u
#define BUENG_E_READ 0xB0E00009u
#define BUENG_E_WRITE 0xB0E0000Au
#define BUENG_E_EXISTS 0xB0E0000Bu
#define BUENG_E_NOT_SUBSCRIBED 0xB0E0000Cu
#define BUENG_E_NO_SHADOW_COPY 0xB0E0000Du

static const struct {
    uint32_t code;
    const char *text;
} kErrors[] = {
    {BUENG_OK, "The operation completed successfully."},
    {BUENG_E_INVALID_ARG, "A required argument is missing or empty."},
    {BUENG_E_RULE_FILE, "The rule file can't be read or written."},
    {BUENG_E_NO_RULE, "The rule file has no such rule."},
    {BUENG_E_STORE, "The backup store can't be read or written."},
    {BUENG_E_NO_BACKUP_SET, "The backup set does not exist."},
    {BUENG_E_FILE_NOT_FOUND, "The file is not in the backup set."},
    {BUENG_E_REVISION_NOT_FOUND, "The backup set has no revision of the file from that backup."},
    {BUENG_E_CANCELLED, "The operation was cancelled."},
    {BUENG_E_READ, "The file can't be read."},
    {BUENG_E_WRITE, "The file can't be written."},
    {BUENG_E_EXISTS, "The file already exists and was left as it is."},
    {BUENG_E_NOT_SUBSCRIBED, "This machine has no subscription to the backup service."},
    {BUENG_E_NO_SHADOW_COPY, "The shadow copy service is not available."},
};

/* ---------------------------------------------------------------------------------------------
 * small helpers */

typedef struct {
    char **v;
    size_t n, cap;
} StrList;

static void list_push(StrList *l, char *s)
{
    if (l->n == l->cap) {
        l->cap = l->cap ? l->cap * 2 : 16;
        l->v = realloc(l->v, l->cap * sizeof *l->v);
    }
    l->v[l->n++] = s;
}

static int list_has(const StrList *l, const char *s)
{
    for (size_t i = 0; i < l->n; i++)
        if (strcmp(l->v[i], s) == 0)
            return 1;
    return 0;
}

static void list_free(StrList *l)
{
    for (size_t i = 0; i < l->n; i++)
        free(l->v[i]);
    free(l->v);
    memset(l, 0, sizeof *l);
}

static char *join(const char *dir, const char *name)
{
    size_t n = strlen(dir);
    char *out = malloc(n + strlen(name) + 2);
    sprintf(out, (n && dir[n - 1] == '/') ? "%s%s" : "%s/%s", dir, name);
    return out;
}

static const char *base_name(const char *path)
{
    const char *slash = strrchr(path, '/');
    return slash ? slash + 1 : path;
}

static char *dir_name(const char *path)
{
    const char *slash = strrchr(path, '/');
    size_t n = slash ? (size_t)(slash - path) : 0;
    char *out = malloc(n + 2);
    if (slash && n == 0)
        strcpy(out, "/");
    else {
        memcpy(out, path, n);
        out[n] = 0;
    }
    return out;
}

static int make_dirs(const char *path)
{
    char *p = strdup(path);
    for (char *s = p + 1; *s; s++) {
        if (*s == '/') {
            *s = 0;
            mkdir(p, 0755);
            *s = '/';
        }
    }
    int rc = (mkdir(p, 0755) == 0 || errno == EEXIST) ? 0 : -1;
    free(p);
    return rc;
}

static int copy_file(const char *from, const char *to)
{
    char buf[65536];
    ssize_t got;
    int rc = 0, in = open(from, O_RDONLY), out = -1;
    if (in < 0 || (out = open(to, O_WRONLY | O_CREAT | O_TRUNC, 0644)) < 0)
        rc = -1;
    while (rc == 0 && (got = read(in, buf, sizeof buf)) != 0)
        if (got < 0 || write(out, buf, (size_t)got) != got)
            rc = -1;
    if (in >= 0)
        close(in);
    if (out >= 0 && close(out) != 0)
        rc = -1;
    return rc;
}

/* the callbacks, each optional */
static void report_scan(ScanFunc scan, int32_t reason, const char *path, uint64_t bytes, int64_t delta)
{
    if (scan) {
        char *dir = dir_name(path);
        wchar16 *wdir = utf8_to_utf16_dup(dir), *wfile = utf8_to_utf16_dup(base_name(path));
        scan(reason, wdir, wfile, bytes, delta);
        free(wdir);
        free(wfile);
        free(dir);
    }
}

static void report_failed(FailedFileFunc failed, const char *path, uint32_t code)
{
    if (failed) {
        wchar16 *wpath = utf8_to_utf16_dup(path);
        failed(wpath, code);
        free(wpath);
    }
}

static int cancelled(CancelCheckFunc cancel)
{
    return cancel && cancel() != 0;
}

/* ---------------------------------------------------------------------------------------------
 * rules */

typedef struct {
    int *type;
    StrList path;
} RuleSet;

static void rules_free(RuleSet *r)
{
    free(r->type);
    list_free(&r->path);
    r->type = NULL;
}

static void rules_push(RuleSet *r, int type, char *path)
{
    r->type = realloc(r->type, (r->path.n + 1) * sizeof *r->type);
    r->type[r->path.n] = type;
    list_push(&r->path, path);
}

/* A missing file is an error only where it must exist. */
static uint32_t rules_load(const char *icl, int must_exist, RuleSet *r)
{
    char *line = NULL;
    size_t cap = 0;
    ssize_t len;
    int type, at;
    FILE *f = fopen(icl, "r");
    memset(r, 0, sizeof *r);
    if (!f)
        return (must_exist || errno != ENOENT) ? BUENG_E_RULE_FILE : BUENG_OK;
    while ((len = getline(&line, &cap, f)) > 0) {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
            line[--len] = 0;
        if (sscanf(line, "%d %n", &type, &at) == 1 && line[at])
            rules_push(r, type, strdup(line + at));
    }
    free(line);
    fclose(f);
    return BUENG_OK;
}

static uint32_t rules_save(const char *icl, const RuleSet *r)
{
    FILE *f = fopen(icl, "w");
    if (!f)
        return BUENG_E_RULE_FILE;
    for (size_t i = 0; i < r->path.n; i++)
        fprintf(f, "%d %s\n", r->type[i], r->path.v[i]);
    return fclose(f) == 0 ? BUENG_OK : BUENG_E_RULE_FILE;
}

static long rules_find(const RuleSet *r, const char *path)
{
    for (size_t i = 0; i < r->path.n; i++)
        if (strcmp(r->path.v[i], path) == 0)
            return (long)i;
    return -1;
}

/* A rule's path covers itself and everything below it. */
static int rule_covers(const char *rule, const char *path)
{
    size_t n = strlen(rule);
    while (n > 1 && rule[n - 1] == '/')
        n--;
    return strncmp(rule, path, n) == 0 && (path[n] == 0 || path[n] == '/');
}

static int rules_match(const RuleSet *r, const char *path, int type)
{
    for (size_t i = 0; i < r->path.n; i++)
        if (r->type[i] == type && rule_covers(r->path.v[i], path))
            return 1;
    return 0;
}

/* included by a type 0 rule and not excluded by a type 1 rule */
static int rules_include(const RuleSet *r, const char *path)
{
    return rules_match(r, path, 0) && !rules_match(r, path, 1);
}

static void walk(const RuleSet *r, const char *path, StrList *files)
{
    struct stat st;
    struct dirent **entries;
    int n;
    if (stat(path, &st) != 0 || rules_match(r, path, 1))
        return;
    if (S_ISREG(st.st_mode)) {
        if (!list_has(files, path))
            list_push(files, strdup(path));
    } else if (S_ISDIR(st.st_mode) && (n = scandir(path, &entries, NULL, alphasort)) >= 0) {
        for (int i = 0; i < n; i++) {
            if (strcmp(entries[i]->d_name, ".") != 0 && strcmp(entries[i]->d_name, "..") != 0) {
                char *child = join(path, entries[i]->d_name);
                walk(r, child, files);
                free(child);
            }
            free(entries[i]);
        }
        free(entries);
    }
}

/* The files that the rules include, in rule order. */
static void collect(const RuleSet *r, StrList *files)
{
    for (size_t i = 0; i < r->path.n; i++)
        if (r->type[i] == 0)
            walk(r, r->path.v[i], files);
}

/* ---------------------------------------------------------------------------------------------
 * the store */

typedef struct {
    uint64_t id;
    uint32_t rev;
    int64_t backup_time, mod_time;
    uint64_t size;
    int deleted;
    char *path;
} Revision;

typedef struct {
    char *dir;
    Revision *v;
    size_t n, cap;
} Catalog;

static void catalog_free(Catalog *c)
{
    for (size_t i = 0; i < c->n; i++)
        free(c->v[i].path);
    free(c->v);
    free(c->dir);
    memset(c, 0, sizeof *c);
}

static void catalog_push(Catalog *c, Revision rev)
{
    if (c->n == c->cap) {
        c->cap = c->cap ? c->cap * 2 : 16;
        c->v = realloc(c->v, c->cap * sizeof *c->v);
    }
    c->v[c->n++] = rev;
}

static char *content_path(const Catalog *c, const Revision *rev)
{
    char name[64];
    snprintf(name, sizeof name, "data/%llu.%u", (unsigned long long)rev->id, rev->rev);
    return join(c->dir, name);
}

/* Opens the catalogue of one backup set; with create, the set is made when missing. */
static uint32_t catalog_open(const wchar16 *wpath, const wchar16 *wmachine, const wchar16 *wset,
                             int create, Catalog *c)
{
    char *path = utf16_to_utf8(wpath), *machine = utf16_to_utf8(wmachine), *set = utf16_to_utf8(wset);
    char *line = NULL, *file, *data;
    size_t cap = 0;
    ssize_t len;
    struct stat st;
    uint32_t rc = BUENG_OK;
    FILE *f;
    memset(c, 0, sizeof *c);
    if (!path || !*path || !machine || !*machine || !set || !*set) {
        rc = BUENG_E_INVALID_ARG;
        goto done;
    }
    data = join(path, machine);
    c->dir = join(data, set);
    free(data);
    data = join(c->dir, "data");
    if (create && make_dirs(data) != 0)
        rc = BUENG_E_STORE;
    else if (stat(data, &st) != 0)
        rc = BUENG_E_NO_BACKUP_SET;
    free(data);
    if (rc != BUENG_OK)
        goto done;
    file = join(c->dir, "catalog.txt");
    f = fopen(file, "r");
    free(file);
    if (!f)
        goto done;
    while ((len = getline(&line, &cap, f)) > 0) {
        unsigned long long id, size;
        long long backup_time, mod_time;
        unsigned rev;
        int deleted, at = 0;
        if (line[len - 1] == '\n')
            line[--len] = 0;
        if (sscanf(line, "%llu %u %lld %lld %llu %d %n", &id, &rev, &backup_time, &mod_time, &size,
                   &deleted, &at) == 6 && at > 0) {
            Revision r = {id, rev, backup_time, mod_time, size, deleted, strdup(line + at)};
            catalog_push(c, r);
        }
    }
    free(line);
    fclose(f);
done:
    if (rc != BUENG_OK)
        catalog_free(c);
    free(path);
    free(machine);
    free(set);
    return rc;
}

static uint32_t catalog_save(const Catalog *c)
{
    char *file = join(c->dir, "catalog.txt"), *temp = join(c->dir, "catalog.tmp");
    uint32_t rc = BUENG_E_STORE;
    FILE *f = fopen(temp, "w");
    if (f) {
        for (size_t i = 0; i < c->n; i++)
            fprintf(f, "%llu %u %lld %lld %llu %d %s\n", (unsigned long long)c->v[i].id, c->v[i].rev,
                    (long long)c->v[i].backup_time, (long long)c->v[i].mod_time,
                    (unsigned long long)c->v[i].size, c->v[i].deleted, c->v[i].path);
        if (fclose(f) == 0 && rename(temp, file) == 0)
            rc = BUENG_OK;
    }
    free(file);
    free(temp);
    return rc;
}

/* The index of the newest revision of a file, by path; -1 when the set has none. */
static long catalog_newest(const Catalog *c, const char *path)
{
    long found = -1;
    for (size_t i = 0; i < c->n; i++)
        if (strcmp(c->v[i].path, path) == 0 && (found < 0 || c->v[i].rev > c->v[found].rev))
            found = (long)i;
    return found;
}

/* Whether revision i is the newest of its file: one row a file in the backup list. */
static int catalog_is_newest(const Catalog *c, size_t i)
{
    for (size_t j = 0; j < c->n; j++)
        if (c->v[j].id == c->v[i].id && c->v[j].rev > c->v[i].rev)
            return 0;
    return 1;
}

/* The newest revision with content of a file whose newest revision is i: i itself, or the one
 * before it when i marks the file deleted; -1 when a deleted file isn't wanted or has none. */
static long catalog_content(const Catalog *c, long i, BOOL include_deleted)
{
    long found = -1;
    if (i < 0 || !c->v[i].deleted)
        return i;
    if (!include_deleted)
        return -1;
    for (size_t j = 0; j < c->n; j++)
        if (c->v[j].id == c->v[i].id && !c->v[j].deleted && (found < 0 || c->v[j].rev > c->v[found].rev))
            found = (long)j;
    return found;
}

/* Writes a stored revision to its place: into location under its own name, or to its original
 * path when location is empty, as the overwrite choice says. Answers whether it was written. */
static int restore_revision(const Catalog *c, const Revision *rev, const char *location, int32_t overwrite,
                            FailedFileFunc failed, ScanFunc scan)
{
    char *target = (location && *location) ? join(location, base_name(rev->path)) : strdup(rev->path);
    char *dir = dir_name(target), *content = content_path(c, rev);
    struct stat st;
    struct utimbuf times = {(time_t)rev->mod_time, (time_t)rev->mod_time};
    int written = 0;
    if (stat(target, &st) == 0) {
        if (overwrite == OVERWRITE_RENAME) {
            const char *name = base_name(target), *dot = strrchr(name, '.');
            size_t stem = (dot && dot != name) ? (size_t)(dot - name) : strlen(name);
            char *renamed = malloc(strlen(dir) + strlen(name) + 32);
            for (unsigned n = 1;; n++) {
                sprintf(renamed, "%s/%.*s (%u)%s", strcmp(dir, "/") ? dir : "", (int)stem, name, n, name + stem);
                if (stat(renamed, &st) != 0)
                    break;
            }
            free(target);
            target = renamed;
        } else if (overwrite != OVERWRITE_NOPROMPT) {
            report_failed(failed, target, BUENG_E_EXISTS);
            goto done;
        }
    }
    make_dirs(dir);
    if (copy_file(content, target) != 0) {
        report_failed(failed, target, BUENG_E_WRITE);
        goto done;
    }
    utime(target, &times);
    report_scan(scan, SCAN_RESTORED, target, rev->size, 0);
    written = 1;
done:
    free(target);
    free(dir);
    free(content);
    return written;
}

/* Restores the revisions found (-1 where none was) in turn, with a cancel check between files;
 * answers the code, and in restored how many were written. */
static uint32_t restore_all(const Catalog *c, const long *found, size_t n, const char *location, int32_t overwrite,
                            ScanFunc scan, TransferFunc transfer, CancelCheckFunc cancel, FailedFileFunc failed,
                            int32_t *restored)
{
    uint64_t total = 0, done = 0;
    *restored = 0;
    for (size_t i = 0; i < n; i++)
        if (found[i] >= 0)
            total += c->v[found[i]].size;
    for (size_t i = 0; i < n; i++) {
        if (found[i] < 0)
            continue;
        if (cancelled(cancel))
            return BUENG_E_CANCELLED;
        *restored += restore_revision(c, &c->v[found[i]], location, overwrite, failed, scan);
        done += c->v[found[i]].size;
        if (transfer)
            transfer(PHASE_RESTORE, total, done);
    }
    return BUENG_OK;
}

/* ---------------------------------------------------------------------------------------------
 * rules */

uint32_t RuleAdd(const int32_t *type, const wchar16 **rule_path, const wchar16 *icl_file_name, int32_t count)
{
    char *icl = utf16_to_utf8(icl_file_name);
    RuleSet r;
    uint32_t rc;
    if (!icl || !*icl || !type || !rule_path || count <= 0) {
        free(icl);
        return BUENG_E_INVALID_ARG;
    }
    rc = rules_load(icl, 0, &r);
    for (int32_t i = 0; i < count && rc == BUENG_OK; i++) {
        char *path = utf16_to_utf8(rule_path[i]);
        long found;
        if (!path || !*path) {
            free(path);
            rc = BUENG_E_INVALID_ARG;
        } else if ((found = rules_find(&r, path)) >= 0) {
            r.type[found] = type[i];
            free(path);
        } else {
            rules_push(&r, type[i], path);
        }
    }
    if (rc == BUENG_OK)
        rc = rules_save(icl, &r);
    rules_free(&r);
    free(icl);
    return rc;
}

uint32_t BuEngRuleRemove(const wchar16 *file_path, const wchar16 *icl_file_name)
{
    char *icl = utf16_to_utf8(icl_file_name), *path = utf16_to_utf8(file_path);
    RuleSet r;
    long found;
    uint32_t rc = BUENG_E_INVALID_ARG;
    if (icl && *icl && path) {
        rc = rules_load(icl, 1, &r);
        if (rc == BUENG_OK) {
            if ((found = rules_find(&r, path)) < 0) {
                rc = BUENG_E_NO_RULE;
            } else {
                free(r.path.v[found]);
                memmove(r.path.v + found, r.path.v + found + 1, (r.path.n - found - 1) * sizeof *r.path.v);
                memmove(r.type + found, r.type + found + 1, (r.path.n - found - 1) * sizeof *r.type);
                r.path.n--;
                rc = rules_save(icl, &r);
            }
        }
        rules_free(&r);
    }
    free(icl);
    free(path);
    return rc;
}

uint32_t BuEngDeleteAllRules(const wchar16 *icl_file_name)
{
    char *icl = utf16_to_utf8(icl_file_name);
    RuleSet none = {0};
    uint32_t rc = (icl && *icl) ? rules_save(icl, &none) : BUENG_E_INVALID_ARG;
    free(icl);
    return rc;
}

/* The number of rules, and one more for the ICL file itself; 0 when there is no rule file. */
uint32_t BuEngGetRuleStat(const wchar16 *icl_file_name)
{
    char *icl = utf16_to_utf8(icl_file_name);
    RuleSet r;
    uint32_t count = 0;
    if (icl && rules_load(icl, 1, &r) == BUENG_OK) {
        count = (uint32_t)r.path.n + 1;
        rules_free(&r);
    }
    free(icl);
    return count;
}

/* The path of rule n; the one after the last rule is the ICL file itself. */
uint32_t BuEngGetRule(const wchar16 *icl_file_name, int32_t rule_index, wchar16 **file_name)
{
    char *icl = utf16_to_utf8(icl_file_name);
    RuleSet r;
    uint32_t rc = (icl && file_name && rule_index >= 0) ? rules_load(icl, 1, &r) : BUENG_E_INVALID_ARG;
    if (rc == BUENG_OK) {
        if ((size_t)rule_index < r.path.n)
            *file_name = utf8_to_utf16_dup(r.path.v[rule_index]);
        else if ((size_t)rule_index == r.path.n)
            *file_name = utf8_to_utf16_dup(icl);
        else
            rc = BUENG_E_NO_RULE;
        rules_free(&r);
    }
    free(icl);
    return rc;
}

uint32_t BuEngGetIncludedStat(const wchar16 *icl_file_name, uint64_t *file_count, uint64_t *byte_count, ScanFunc scan)
{
    char *icl = utf16_to_utf8(icl_file_name);
    StrList files = {0};
    RuleSet r;
    struct stat st;
    uint64_t count = 0, bytes = 0;
    uint32_t rc = icl ? rules_load(icl, 1, &r) : BUENG_E_INVALID_ARG;
    if (rc == BUENG_OK) {
        collect(&r, &files);
        for (size_t i = 0; i < files.n; i++) {
            if (stat(files.v[i], &st) == 0) {
                count++;
                bytes += (uint64_t)st.st_size;
                report_scan(scan, SCAN_INCLUDED, files.v[i], (uint64_t)st.st_size, 0);
            }
        }
        rules_free(&r);
        list_free(&files);
    }
    if (file_count)
        *file_count = count;
    if (byte_count)
        *byte_count = bytes;
    free(icl);
    return rc;
}

/* ---------------------------------------------------------------------------------------------
 * backup and restore */

uint32_t RunBackup(BOOL use_vss, BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                   const wchar16 *redirector_ip, int32_t redirector_port, const wchar16 *backup_set_name,
                   const wchar16 *icl_file, const wchar16 *path, const wchar16 *work_folder,
                   const wchar16 *temp_folder, ScanFunc scan, TransferFunc transfer, CancelCheckFunc cancel,
                   FailedFileFunc failed)
{
    char *icl = utf16_to_utf8(icl_file);
    StrList files = {0};
    RuleSet r = {0};
    Catalog c;
    struct stat st;
    uint64_t total = 0, done = 0, next_id = 1;
    int64_t backup_time = (int64_t)time(NULL);
    uint32_t rc;
    (void)use_vss, (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port;
    (void)work_folder, (void)temp_folder;

    rc = (icl && *icl) ? rules_load(icl, 1, &r) : BUENG_E_INVALID_ARG;
    if (rc == BUENG_OK)
        rc = catalog_open(path, machine_id, backup_set_name, 1, &c);
    if (rc != BUENG_OK) {
        rules_free(&r);
        free(icl);
        return rc;
    }
    collect(&r, &files);
    if (!list_has(&files, icl))
        list_push(&files, strdup(icl));
    for (size_t i = 0; i < files.n; i++)
        if (stat(files.v[i], &st) == 0)
            total += (uint64_t)st.st_size;
    /* each backup gets its own time, later than every one before it */
    for (size_t i = 0; i < c.n; i++) {
        if (c.v[i].backup_time >= backup_time)
            backup_time = c.v[i].backup_time + 1;
        if (c.v[i].id >= next_id)
            next_id = c.v[i].id + 1;
    }
    for (size_t i = 0; i < files.n && rc == BUENG_OK; i++) {
        const char *file = files.v[i];
        long newest;
        if (cancelled(cancel)) {
            rc = BUENG_E_CANCELLED;
            break;
        }
        if (stat(file, &st) != 0) {
            report_failed(failed, file, BUENG_E_READ);
            continue;
        }
        newest = catalog_newest(&c, file);
        if (newest >= 0 && !c.v[newest].deleted && c.v[newest].size == (uint64_t)st.st_size &&
            c.v[newest].mod_time == (int64_t)st.st_mtime) {
            report_scan(scan, SCAN_UNCHANGED, file, (uint64_t)st.st_size, 0);
        } else {
            Revision rev = {newest >= 0 ? c.v[newest].id : next_id++, newest >= 0 ? c.v[newest].rev + 1 : 1,
                            backup_time, (int64_t)st.st_mtime, (uint64_t)st.st_size, 0, NULL};
            int64_t before = (newest >= 0 && !c.v[newest].deleted) ? (int64_t)c.v[newest].size : 0;
            char *content = content_path(&c, &rev);
            if (copy_file(file, content) != 0) {
                unlink(content);
                report_failed(failed, file, BUENG_E_READ);
            } else {
                rev.path = strdup(file);
                catalog_push(&c, rev);
                report_scan(scan, SCAN_CHANGED, file, rev.size, (int64_t)rev.size - before);
            }
            free(content);
        }
        done += (uint64_t)st.st_size;
        if (transfer)
            transfer(PHASE_BACKUP, total, done);
    }
    /* files of the set that the rules include but that weren't found any more */
    for (size_t i = 0, n = c.n; i < n && rc == BUENG_OK; i++) {
        if (!c.v[i].deleted && catalog_is_newest(&c, i) && rules_include(&r, c.v[i].path) &&
            !list_has(&files, c.v[i].path)) {
            Revision rev = c.v[i];
            rev.rev++;
            rev.backup_time = backup_time;
            rev.deleted = 1;
            rev.path = strdup(rev.path);
            catalog_push(&c, rev);
            report_scan(scan, SCAN_DELETED, rev.path, 0, -(int64_t)rev.size);
        }
    }
    if (c.n > 0) {
        uint32_t saved = catalog_save(&c);
        if (rc == BUENG_OK)
            rc = saved;
    }
    rules_free(&r);
    list_free(&files);
    catalog_free(&c);
    free(icl);
    return rc;
}

uint32_t RunRestore(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey, const wchar16 *redirector_ip,
                    int32_t redirector_port, const wchar16 *backup_set_name, const wchar16 *path,
                    const wchar16 *work_folder, const wchar16 *temp_folder, const wchar16 **restore_file_list,
                    int32_t *restore_file_list_size, const wchar16 *file_list_buffer_path,
                    const wchar16 *location_to_restore_files, BOOL include_deleted, int32_t overwrite_status,
                    ScanFunc scan, TransferFunc transfer, CancelCheckFunc cancel, FailedFileFunc failed)
{
    char *location = utf16_to_utf8(location_to_restore_files);
    StrList wanted = {0};
    Catalog c;
    long *found;
    int32_t restored = 0;
    uint32_t rc;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder;

    if (restore_file_list && restore_file_list_size && *restore_file_list_size > 0) {
        for (int32_t i = 0; i < *restore_file_list_size; i++)
            if (restore_file_list[i] && restore_file_list[i][0])
                list_push(&wanted, utf16_to_utf8(restore_file_list[i]));
    } else if (file_list_buffer_path && file_list_buffer_path[0]) {
        char *list_file = utf16_to_utf8(file_list_buffer_path), *line = NULL;
        size_t cap = 0;
        ssize_t len;
        FILE *f = fopen(list_file, "r");
        while (f && (len = getline(&line, &cap, f)) > 0) {
            while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
                line[--len] = 0;
            if (len > 0)
                list_push(&wanted, strdup(line));
        }
        if (f)
            fclose(f);
        free(line);
        free(list_file);
    }
    rc = wanted.n ? catalog_open(path, machine_id, backup_set_name, 0, &c) : BUENG_E_INVALID_ARG;
    if (rc != BUENG_OK) {
        list_free(&wanted);
        free(location);
        return rc;
    }
    found = malloc(wanted.n * sizeof *found);
    for (size_t i = 0; i < wanted.n; i++) {
        found[i] = catalog_content(&c, catalog_newest(&c, wanted.v[i]), include_deleted);
        if (found[i] < 0)
            report_failed(failed, wanted.v[i], BUENG_E_FILE_NOT_FOUND);
    }
    rc = restore_all(&c, found, wanted.n, location, overwrite_status, scan, transfer, cancel, failed, &restored);
    if (restore_file_list_size)
        *restore_file_list_size = restored;
    free(found);
    list_free(&wanted);
    catalog_free(&c);
    free(location);
    return rc;
}

uint32_t BuEngRestoreEarlierRevisionByBackupTime(
    BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey, const wchar16 *redirector_ip,
    int32_t redirector_port, const wchar16 *backup_set_name, const wchar16 *path, const wchar16 *work_folder,
    const wchar16 *temp_folder, const wchar16 **restore_file_list, const wchar16 **restore_file_dir_list,
    int64_t *backup_times, uint64_t *backup_ids, int64_t *backup_versions, int32_t restore_file_size,
    const wchar16 *location_to_restore_files, BOOL include_deleted, int32_t overwrite_status, ScanFunc scan,
    TransferFunc transfer, CancelCheckFunc cancel, FailedFileFunc failed)
{
    char *location;
    Catalog c;
    int32_t restored;
    uint32_t rc;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder;

    if (!restore_file_list || !restore_file_dir_list || !backup_times || restore_file_size <= 0)
        return BUENG_E_INVALID_ARG;
    rc = catalog_open(path, machine_id, backup_set_name, 0, &c);
    if (rc != BUENG_OK)
        return rc;
    location = utf16_to_utf8(location_to_restore_files);
    long *found = malloc((size_t)restore_file_size * sizeof *found);
    for (int32_t i = 0; i < restore_file_size; i++) {
        char *dir = utf16_to_utf8(restore_file_dir_list[i]), *name = utf16_to_utf8(restore_file_list[i]);
        char *file = join(dir ? dir : "", name ? name : "");
        long newest = catalog_newest(&c, file);
        found[i] = -1;
        for (size_t j = 0; j < c.n && newest >= 0 && (include_deleted || !c.v[newest].deleted); j++)
            if (c.v[j].id == c.v[newest].id && !c.v[j].deleted && c.v[j].backup_time == backup_times[i])
                found[i] = (long)j;
        if (found[i] < 0)
            report_failed(failed, file, BUENG_E_REVISION_NOT_FOUND);
        if (backup_ids)
            backup_ids[i] = found[i] < 0 ? 0 : c.v[found[i]].id;
        if (backup_versions)
            backup_versions[i] = found[i] < 0 ? 0 : c.v[found[i]].rev;
        free(dir);
        free(name);
        free(file);
    }
    rc = restore_all(&c, found, (size_t)restore_file_size, location, overwrite_status, scan, transfer, cancel, failed,
                     &restored);
    free(found);
    free(location);
    catalog_free(&c);
    return rc;
}

/* ---------------------------------------------------------------------------------------------
 * what the store holds */

uint32_t BuEngGetBackupListFileCount(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                                     const wchar16 *redirector_ip, int32_t redirector_port,
                                     const wchar16 *backup_set_name, const wchar16 *path,
                                     const wchar16 *work_folder, const wchar16 *temp_folder,
                                     BOOL include_deleted, int32_t *backup_file_count, CancelCheckFunc cancel)
{
    Catalog c;
    int32_t count = 0;
    uint32_t rc = catalog_open(path, machine_id, backup_set_name, 0, &c);
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder, (void)cancel;
    for (size_t i = 0; i < c.n; i++)
        if (catalog_is_newest(&c, i) && (include_deleted || !c.v[i].deleted))
            count++;
    if (backup_file_count)
        *backup_file_count = count;
    catalog_free(&c);
    return rc;
}

uint32_t BuEngGetBackupList(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                            const wchar16 *redirector_ip, int32_t redirector_port, const wchar16 *backup_set_name,
                            const wchar16 *path, const wchar16 *work_folder, const wchar16 *temp_folder,
                            wchar16 ***filenames, wchar16 ***file_paths, int64_t *create_times, uint64_t *file_ids,
                            uint8_t *file_is_deleted_flags, int64_t *mod_times, uint64_t *size_in_bytes,
                            BOOL include_deleted, int32_t *backup_count, CancelCheckFunc cancel)
{
    Catalog c;
    int32_t capacity = backup_count ? *backup_count : 0, n = 0;
    wchar16 **names = NULL, **dirs = NULL;
    uint32_t rc = (filenames && file_paths) ? catalog_open(path, machine_id, backup_set_name, 0, &c)
                                            : BUENG_E_INVALID_ARG;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder;
    if (rc != BUENG_OK)
        return rc;
    if (capacity > 0) {
        names = calloc((size_t)capacity, sizeof *names);
        dirs = calloc((size_t)capacity, sizeof *dirs);
    }
    for (size_t i = 0; i < c.n && n < capacity; i++) {
        const Revision *rev = &c.v[i];
        if (!catalog_is_newest(&c, i) || (rev->deleted && !include_deleted))
            continue;
        if (cancelled(cancel)) {
            rc = BUENG_E_CANCELLED;
            break;
        }
        char *dir = dir_name(rev->path);
        names[n] = utf8_to_utf16_dup(base_name(rev->path));
        dirs[n] = utf8_to_utf16_dup(dir);
        free(dir);
        if (create_times)
            create_times[n] = rev->backup_time;
        if (file_ids)
            file_ids[n] = rev->id;
        if (file_is_deleted_flags)
            file_is_deleted_flags[n] = (uint8_t)rev->deleted;
        if (mod_times)
            mod_times[n] = rev->mod_time;
        if (size_in_bytes)
            size_in_bytes[n] = rev->size;
        n++;
    }
    *filenames = names;
    *file_paths = dirs;
    *backup_count = n;
    catalog_free(&c);
    return rc;
}

uint32_t BuEngGetFileRevisionInfo(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                                  const wchar16 *redirector_ip, int32_t redirector_port,
                                  const wchar16 *backup_set_name, const wchar16 *path, const wchar16 *work_folder,
                                  const wchar16 *temp_folder, const wchar16 *target_file_name,
                                  const wchar16 *target_file_path, int64_t *create_times, uint32_t *rev_nums,
                                  int64_t *mod_times, uint64_t *size_in_bytes, BOOL include_deleted,
                                  int32_t *revision_count, CancelCheckFunc cancel)
{
    char *name = utf16_to_utf8(target_file_name), *dir = utf16_to_utf8(target_file_path), *file;
    int32_t capacity = revision_count ? *revision_count : 0, n = 0;
    Catalog c;
    long newest;
    uint32_t rc = (name && *name && dir) ? catalog_open(path, machine_id, backup_set_name, 0, &c)
                                         : BUENG_E_INVALID_ARG;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder, (void)cancel;
    if (rc != BUENG_OK) {
        free(name);
        free(dir);
        return rc;
    }
    file = join(dir, name);
    newest = catalog_newest(&c, file);
    if (newest < 0)
        rc = BUENG_E_FILE_NOT_FOUND;
    /* revisions are kept in the order they were made */
    for (size_t i = 0; i < c.n && newest >= 0 && n < capacity; i++) {
        const Revision *rev = &c.v[i];
        if (rev->id != c.v[newest].id || (rev->deleted && !include_deleted))
            continue;
        if (create_times)
            create_times[n] = rev->backup_time;
        if (rev_nums)
            rev_nums[n] = rev->rev;
        if (mod_times)
            mod_times[n] = rev->mod_time;
        if (size_in_bytes)
            size_in_bytes[n] = rev->size;
        n++;
    }
    if (revision_count)
        *revision_count = n;
    catalog_free(&c);
    free(file);
    free(name);
    free(dir);
    return rc;
}

/* The backup sets stored for the machine. The array handed in is the caller's co-task memory;
 * it is freed and replaced by one that holds every set. */
uint32_t BuEngGetListOfBackupSets(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                                  const wchar16 *redirector_ip, int32_t redirector_port, const wchar16 *path,
                                  const wchar16 *work_folder, const wchar16 *temp_folder,
                                  wchar16 ***backup_set_names, int32_t *backup_set_count)
{
    char *root = utf16_to_utf8(path), *machine = utf16_to_utf8(machine_id), *dir;
    struct dirent **entries;
    struct stat st;
    wchar16 **names = NULL;
    int n, count = 0;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder;
    if (!root || !*root || !machine || !*machine || !backup_set_names || !backup_set_count) {
        free(root);
        free(machine);
        return BUENG_E_INVALID_ARG;
    }
    if (*backup_set_names) {
        for (int32_t i = 0; i < *backup_set_count; i++)
            free((*backup_set_names)[i]);
        free(*backup_set_names);
    }
    dir = join(root, machine);
    n = scandir(dir, &entries, NULL, alphasort);
    if (n > 0)
        names = malloc((size_t)n * sizeof *names);
    for (int i = 0; i < n; i++) {
        char *set = join(dir, entries[i]->d_name), *catalog = join(set, "catalog.txt");
        if (entries[i]->d_name[0] != '.' && stat(catalog, &st) == 0)
            names[count++] = utf8_to_utf16_dup(entries[i]->d_name);
        free(catalog);
        free(set);
        free(entries[i]);
    }
    if (n >= 0)
        free(entries);
    *backup_set_names = names;
    *backup_set_count = count;
    free(dir);
    free(root);
    free(machine);
    return BUENG_OK;
}

uint32_t BuEngPurgeBackedUpFiles(BOOL enable_ssl, const wchar16 *machine_id, const wchar16 *passkey,
                                 const wchar16 *redirector_ip, int32_t redirector_port,
                                 const wchar16 *backup_set_name, const wchar16 *path, const wchar16 *work_folder,
                                 const wchar16 *temp_folder, const uint64_t *file_ids, int32_t num_file_ids,
                                 CancelCheckFunc cancel)
{
    Catalog c;
    uint32_t rc, saved;
    (void)enable_ssl, (void)passkey, (void)redirector_ip, (void)redirector_port, (void)work_folder;
    (void)temp_folder;
    if (!file_ids || num_file_ids <= 0)
        return BUENG_E_INVALID_ARG;
    rc = catalog_open(path, machine_id, backup_set_name, 0, &c);
    if (rc != BUENG_OK)
        return rc;
    for (int32_t i = 0; i < num_file_ids; i++) {
        size_t kept = 0, before = c.n;
        if (cancelled(cancel)) {
            rc = BUENG_E_CANCELLED;
            break;
        }
        for (size_t j = 0; j < c.n; j++) {
            if (c.v[j].id == file_ids[i]) {
                char *content = content_path(&c, &c.v[j]);
                unlink(content);
                free(content);
                free(c.v[j].path);
            } else {
                c.v[kept++] = c.v[j];
            }
        }
        c.n = kept;
        if (kept == before)
            rc = BUENG_E_FILE_NOT_FOUND;
    }
    saved = catalog_save(&c);
    catalog_free(&c);
    return rc != BUENG_OK ? rc : saved;
}

/* ---------------------------------------------------------------------------------------------
 * the rest */

void BuEngGetErrorString(uint32_t code, wchar16 *error_string, uint32_t cch_string, uint32_t *amt)
{
    char unknown[64];
    const char *text = NULL;
    size_t written;
    for (size_t i = 0; i < sizeof kErrors / sizeof kErrors[0]; i++)
        if (kErrors[i].code == code)
            text = kErrors[i].text;
    if (!text) {
        snprintf(unknown, sizeof unknown, "Unknown error code 0x%08X.", code);
        text = unknown;
    }
    written = (error_string && cch_string) ? utf8_to_utf16(text, error_string, cch_string)
                                           : utf8_to_utf16(text, NULL, 0);
    if (amt)
        *amt = (uint32_t)written;
}

/* the subscription check: this stand-in has no subscription service, so it always refuses */
uint32_t Legacy_IsSubscribed(void)
{
    return BUENG_E_NOT_SUBSCRIBED;
}

/* the OS shadow-copy service is not here */
uint32_t PrepareShadowCopy(const wchar16 *icl_file_name)
{
    (void)icl_file_name;
    return BUENG_E_NO_SHADOW_COPY;
}

uint32_t CleanShadowCopy(void)
{
    return BUENG_E_NO_SHADOW_COPY;
}
