/*
 * Stand-in for the Windows calls of src/Proc.cs (kernel32.dll's process and job object calls, user32.dll's
 * EnumWindows), so that ProcessTree can run the installer under Mono. Built into libwin32.so beside
 * ValriVio.exe; ValriVio.exe.config maps kernel32.dll and user32.dll to it. Only the calls that run are here:
 * a job is the process groups of the processes assigned to it, a process starts suspended until ResumeThread,
 * and there are no windows. Errors are reported through errno, which SetLastError=true reads.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define STILL_ACTIVE 259
enum { JOB = 0x4a4f4231, PROCESS = 0x50524f43, THREAD = 0x54485244 };

typedef struct { int type; pid_t groups[64]; int count; } job_t;
typedef struct { int type; pid_t pid; int gate; int reaped, killed; uint32_t code; } process_t;
typedef struct { int type; process_t *process; } thread_t;
typedef struct { void *process, *thread; int pid, tid; } process_information;

/* Process groups that TerminateJobObject ended, with the exit code their processes read as. */
static struct { pid_t group; uint32_t code; } ended[256];
static int ended_next;

static char *utf8(const uint16_t *text) {
    size_t length = 0, at = 0;
    if (!text) { return NULL; }
    while (text[length]) { length++; }
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) { out[at++] = c; }
        else if (c < 0x800) { out[at++] = 0xC0 | c >> 6; out[at++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[at++] = 0xE0 | c >> 12; out[at++] = 0x80 | (c >> 6 & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
        else { out[at++] = 0xF0 | c >> 18; out[at++] = 0x80 | (c >> 12 & 0x3F); out[at++] = 0x80 | (c >> 6 & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
    }
    out[at] = 0;
    return out;
}

/* The Windows rule as the caller uses it: white space separates words, double quotes group them and are dropped. */
static char **split(const char *line) {
    size_t length = strlen(line);
    char **words = calloc(length / 2 + 3, sizeof(char *));
    char *word = malloc(length + 1);
    int count = 0, quoted = 0, started = 0;
    size_t at = 0;
    for (const char *c = line;; c++) {
        if (*c == 0 || (!quoted && isspace((unsigned char)*c))) {
            if (started) { word[at] = 0; words[count++] = strdup(word); at = 0; started = 0; }
            if (*c == 0) { break; }
        } else if (*c == '"') { quoted = !quoted; started = 1; }
        else { word[at++] = *c; started = 1; }
    }
    free(word);
    return words;
}

static int is_pe(const char *path) {
    char magic[2] = { 0 };
    int file = open(path, O_RDONLY);
    if (file < 0) { return -1; }
    ssize_t got = read(file, magic, 2);
    close(file);
    return got == 2 && magic[0] == 'M' && magic[1] == 'Z';
}

void *CreateJobObject(void *attributes, const char *name) {
    job_t *job = calloc(1, sizeof(job_t));
    job->type = JOB;
    return job;
}

int CreateProcess(const uint16_t *application, uint16_t *command_line, void *process_attributes, void *thread_attributes,
                  int inherit, uint32_t flags, void *environment, const uint16_t *directory, void *startup,
                  process_information *information) {
    char *line = utf8(command_line), *cwd = utf8(directory), **words = split(line ? line : "");
    char *program = application ? utf8(application) : (words[0] ? strdup(words[0]) : NULL);
    int gate[2], pe = 0, error = 0, count = 0, at = 0;
    pid_t pid = -1;
    struct stat folder;
    while (words[count]) { count++; }
    /* A .NET program runs under mono; the words after the first follow the program. */
    char **argv = calloc(count + 3, sizeof(char *));
    if (!program) { error = ENOENT; }
    else if ((pe = is_pe(program)) < 0) { error = errno; }
    else if (!pe && access(program, X_OK) != 0) { error = errno; }
    else if (cwd && stat(cwd, &folder) != 0) { error = errno; }
    else if (cwd && !S_ISDIR(folder.st_mode)) { error = ENOTDIR; }
    else if (pipe2(gate, O_CLOEXEC) != 0) { error = errno; }
    else {
        if (pe) { argv[at++] = "mono"; }
        argv[at++] = program;
        for (int i = 1; i < count; i++) { argv[at++] = words[i]; }
        pid = fork();
        if (pid == 0) {
            /* Suspended: the child waits on the gate that ResumeThread opens, in a process group of its own. */
            char go;
            sigset_t none;
            setpgid(0, 0);
            sigemptyset(&none);
            sigprocmask(SIG_SETMASK, &none, NULL);
            signal(SIGPIPE, SIG_DFL);
            close(gate[1]);
            if (read(gate[0], &go, 1) != 1) { _exit(1); }
            if (cwd && chdir(cwd) != 0) { _exit(127); }
            if (pe) { execvp("mono", argv); } else { execv(program, argv); }
            _exit(127);
        }
        error = errno;
        close(gate[0]);
        if (pid < 0) { close(gate[1]); } else { setpgid(pid, pid); }
    }
    for (int i = 0; i < count; i++) { free(words[i]); }
    free(words); free(argv); free(line); free(cwd); free(program);
    if (pid < 0) { errno = error; return 0; }

    process_t *process = calloc(1, sizeof(process_t));
    thread_t *thread = calloc(1, sizeof(thread_t));
    process->type = PROCESS; process->pid = pid; process->gate = gate[1];
    thread->type = THREAD; thread->process = process;
    information->process = process; information->thread = thread;
    information->pid = pid; information->tid = pid;
    return 1;
}

int AssignProcessToJobObject(job_t *job, process_t *process) {
    if (!job || job->type != JOB || !process || process->type != PROCESS || job->count == 64) { errno = EINVAL; return 0; }
    job->groups[job->count++] = process->pid;
    return 1;
}

uint32_t ResumeThread(thread_t *thread) {
    if (!thread || thread->type != THREAD || !thread->process) { errno = EINVAL; return 0xFFFFFFFF; }
    process_t *process = thread->process;
    if (process->gate < 0) { return 0; }
    ssize_t written = write(process->gate, "", 1);
    close(process->gate);
    process->gate = -1;
    return written == 1 ? 1 : 0xFFFFFFFF;
}

/* Lists the job's running processes into ids; returns their count, and in *mark a sum over them and its zombies. */
static uint32_t scan(job_t *job, uintptr_t *ids, uint32_t capacity, uint64_t *mark) {
    uint32_t count = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    *mark = 0;
    if (!proc) { return 0; }
    while ((entry = readdir(proc)) && count < capacity) {
        char path[300], stat[512], state;
        int pid, group;
        if (!isdigit((unsigned char)entry->d_name[0])) { continue; }
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        FILE *file = fopen(path, "r");
        if (!file) { continue; }
        size_t got = fread(stat, 1, sizeof stat - 1, file);
        fclose(file);
        stat[got] = 0;
        char *end = strrchr(stat, ')');
        if (!end || sscanf(stat, "%d", &pid) != 1 || sscanf(end + 1, " %c %*d %d", &state, &group) != 2) { continue; }
        for (int i = 0; i < job->count; i++) {
            if (job->groups[i] != group) { continue; }
            int dead = state == 'Z' || state == 'X';
            *mark += 2 * (uint64_t)pid + dead + 1;
            if (!dead) { ids[count++] = (uintptr_t)pid; }
            break;
        }
    }
    closedir(proc);
    return count;
}

/*
 * Information class 3, the basic process id list: the job's processes that still run (a zombie has exited).
 * /proc is read entry by entry, so a process that forks and exits while it is read can hide its child: the list is
 * read again until two readings agree.
 */
int QueryInformationJobObject(job_t *job, int type, void *information, uint32_t size, uint32_t *length) {
    if (!job || job->type != JOB || type != 3 || size < 8) { errno = EINVAL; return 0; }
    uint32_t capacity = (size - 8) / sizeof(uintptr_t), count;
    uintptr_t *ids = (uintptr_t *)((char *)information + 8);
    uint64_t mark, before;
    count = scan(job, ids, capacity, &before);
    for (int tries = 0; tries < 50; tries++, before = mark) {
        count = scan(job, ids, capacity, &mark);
        if (mark == before) { break; }
    }
    ((uint32_t *)information)[0] = count;
    ((uint32_t *)information)[1] = count;
    if (length) { *length = 8 + count * sizeof(uintptr_t); }
    return 1;
}

int GetExitCodeProcess(process_t *process, uint32_t *code) {
    int status;
    if (!process || process->type != PROCESS) { errno = EINVAL; return 0; }
    if (!process->reaped) {
        pid_t done = waitpid(process->pid, &status, WNOHANG);
        if (done == 0) { *code = STILL_ACTIVE; return 1; }
        if (done < 0) { return 0; }
        process->reaped = 1;
        if (WIFEXITED(status)) { process->code = WEXITSTATUS(status); }
        else if (!process->killed) {
            process->code = 128 + WTERMSIG(status);
            for (int i = 0; i < 256; i++) {
                if (ended[i].group == process->pid) { process->code = ended[i].code; }
            }
        }
    }
    *code = process->code;
    return 1;
}

int TerminateJobObject(job_t *job, uint32_t code) {
    if (!job || job->type != JOB) { errno = EINVAL; return 0; }
    for (int i = 0; i < job->count; i++) {
        if (kill(-job->groups[i], SIGKILL) != 0 && errno != ESRCH) { return 0; }
        ended[ended_next].group = job->groups[i];
        ended[ended_next].code = code;
        ended_next = (ended_next + 1) % 256;
    }
    return 1;
}

int TerminateProcess(process_t *process, uint32_t code) {
    if (!process || process->type != PROCESS) { errno = EINVAL; return 0; }
    if (process->reaped) { return 1; }
    if (kill(process->pid, SIGKILL) != 0) { return 0; }
    process->killed = 1;
    process->code = code;
    return 1;
}

int CloseHandle(int *handle) {
    if (!handle) { errno = EINVAL; return 0; }
    if (*handle == PROCESS && ((process_t *)handle)->gate >= 0) { close(((process_t *)handle)->gate); }
    if (*handle == THREAD || *handle == PROCESS || *handle == JOB) { *handle = 0; free(handle); return 1; }
    errno = EINVAL;
    return 0;
}

/* No Win32 windows exist here, so the callback is called for none. */
int EnumWindows(void *callback, void *parameter) {
    return 1;
}
